// Stand-in for the maker's Dalrazo.Mvc layer (not served by any registry): maps its exceptions to
// HTTP answers (validation 400, not found 404, already exists 409, others 500) and registers the
// services the maker's libraries give a host (logs, event brokers, e-mail sending).
using Dalrazo.Emails.Servicios;
using Dalrazo.Eventos;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Servicios.Logs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalrazo.Mvc
{
    /// <summary>
    /// Convierte las excepciones de los servicios en respuestas HTTP.
    /// </summary>
    public class FiltroExcepciones : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is not (ExcepcionDeValidacion or ExcepcionDeModelo))
            {
                return;
            }
            Exception? causa = context.Exception;
            while (causa is not null and not ExcepcionDeModelo)
            {
                causa = causa.InnerException;
            }
            context.Result = causa switch
            {
                ExcepcionModeloNoExiste => new NotFoundResult(),
                ExcepcionModeloYaExiste => new ConflictResult(),
                ExcepcionModeloNoValido e => new BadRequestObjectResult(new ValidationProblemDetails(e.Errores)),
                _ => new BadRequestObjectResult(new ValidationProblemDetails(new ModelStateDictionary())
                {
                    Detail = context.Exception.InnerException?.Message ?? context.Exception.Message
                }),
            };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>
    /// Registro de los servicios de las librerías Dalrazo en el host.
    /// </summary>
    public static class ConfiguracionesDalrazo
    {
        /// <summary>
        /// Registra logs, brokers de eventos, envío de emails y el filtro de excepciones.
        /// </summary>
        public static IHostApplicationBuilder ConfiguraServiciosDalrazo(this IHostApplicationBuilder builder)
        {
            builder.Services.AddSingleton<IServicioLogs, ServicioLogs>();
            builder.Services.AddSingleton<IBrokerEventosInternos>(sp => new BrokerEventosEnProceso(sp.GetRequiredService<IServicioLogs>()));
            builder.Services.AddSingleton<IBrokerEventosExternos>(sp => new BrokerEventosEnProceso(sp.GetRequiredService<IServicioLogs>()));
            builder.Services.AddSingleton<IBrokerEventos>(sp => sp.GetRequiredService<IBrokerEventosInternos>());
            builder.Services.AddSingleton<IEnvioDeEmails>(new EnvioDeEmailsAArchivos(
                builder.Configuration["EnvioDeEmails:Carpeta"] ?? Path.Combine(Path.GetTempPath(), "emails")));
            builder.Services.Configure<MvcOptions>(o => o.Filters.Add<FiltroExcepciones>());
            return builder;
        }
    }
}
