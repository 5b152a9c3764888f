// Stand-in for the maker's Dalrazo.OData and Dalrazo.Configuraciones libraries (not served by any
// registry): builds the EDM model from the convention builder, serves it through AddOData with the
// registered conventions and entity filters, and registers AutoMapper with the given profiles.
using AutoMapper;
using AutoMapper.AspNet.OData.Filters;
using Dalrazo.OData.Configuraciones;
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.ModelBuilder;

namespace Dalrazo.Configuraciones
{
    /// <summary>Configuración del api OData.</summary>
    public static class ConfiguracionesOdata
    {
        /// <summary>Constructor del modelo por convenciones, al que cada módulo añade sus tipos.</summary>
        public class OpcionesODataConventionModel
        {
            public ODataConventionModelBuilder Builder { get; } = new();
        }

        /// <summary>Modelo EDM servido; se construye desde <see cref="OpcionesODataConventionModel"/>.</summary>
        public class OpcionesModeloEdm
        {
            public IEdmModel? Modelo { get; set; }
        }

        /// <summary>
        /// Registra OData sobre los controladores con el modelo de <see cref="OpcionesModeloEdm"/>;
        /// <paramref name="filtros"/> registra los <see cref="IEntityFilter"/>.
        /// </summary>
        public static IHostApplicationBuilder ConfiguraServiciosOData(this IHostApplicationBuilder builder, Action<IServiceCollection>? filtros = null)
        {
            builder.Services.AddSingleton<IConfigureOptions<OpcionesModeloEdm>, ConfiguradorModeloEdm>();
            builder.Services.AddControllers().AddOData((opciones, servicios) =>
            {
                var modelo = servicios.GetRequiredService<IOptions<OpcionesModeloEdm>>().Value.Modelo;
                opciones.EnableQueryFeatures().AddRouteComponents(string.Empty, modelo);
            });
            filtros?.Invoke(builder.Services);
            return builder;
        }
    }

    /// <summary>Añade una convención registrada en DI a las opciones de OData.</summary>
    public class ConfiguradorODataOptionsConvention<TConvencion>(TConvencion convencion) : IConfigureOptions<ODataOptions>
        where TConvencion : IODataControllerActionConvention
    {
        public void Configure(ODataOptions options) => options.Conventions.Add(convencion);
    }

    /// <summary>Registro de los perfiles de AutoMapper.</summary>
    public static class ConfiguracionesAutoMapper
    {
        public static IServiceCollection ConfiguraPerfilesAutoMapper(IServiceCollection servicios, IEnumerable<Profile> perfiles)
            => servicios.AddAutoMapper(cfg => cfg.AddProfiles(perfiles));
    }
}

namespace Dalrazo.OData.Configuraciones
{
    using static Dalrazo.Configuraciones.ConfiguracionesOdata;

    /// <summary>Construye el modelo EDM desde el constructor por convenciones.</summary>
    public class ConfiguradorModeloEdm(IOptions<OpcionesODataConventionModel> convenciones) : IConfigureOptions<OpcionesModeloEdm>
    {
        public void Configure(OpcionesModeloEdm options) => options.Modelo = convenciones.Value.Builder.GetEdmModel();
    }
}
