// Stand-in for the maker's Dalrazo.Mvc service and controller extensions (not served by any registry).
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Servicios;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Dalrazo.Mvc.Extensiones
{
    /// <summary>
    /// Ejecución de servicios con tratamiento de excepciones.
    /// </summary>
    public static class ExtensionesServicios
    {
        /// <summary>Ejecuta <paramref name="accion"/> y lanza lo que <paramref name="tratar"/> devuelva si falla.</summary>
        public static T TryCatch<T>(this ILoggable servicio, Func<T> accion, Func<Exception, Exception> tratar)
        {
            try
            {
                return accion();
            }
            catch (Exception e)
            {
                throw tratar(e);
            }
        }

        /// <summary>Versión asíncrona de <see cref="TryCatch{T}"/>.</summary>
        public static async Task<T> TryCatchAsync<T>(this ILoggable servicio, Func<Task<T>> accion, Func<Exception, Exception> tratar)
        {
            try
            {
                return await accion().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw tratar(e);
            }
        }

        /// <summary>Versión asíncrona sin resultado.</summary>
        public static async Task TryCatchAsync(this ILoggable servicio, Func<Task> accion, Func<Exception, Exception> tratar)
        {
            try
            {
                await accion().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw tratar(e);
            }
        }

        public static ExcepcionDeValidacion CreaYRegistraExcepcionDeValidacion<TServicio>(this TServicio servicio, Exception causa)
            where TServicio : ILoggable
            => Registra(servicio, new ExcepcionDeValidacion(causa), LogLevel.Warning);

        public static ExcepcionDeServicio CreaYRegistraExcepcionDeServicio<TServicio>(this TServicio servicio, Exception causa)
            where TServicio : ILoggable
            => Registra(servicio, new ExcepcionDeServicio(causa), LogLevel.Error);

        public static ExcepcionDeDependencia CreaYRegistraExcepcionDeDependencia<TServicio>(this TServicio servicio, Exception causa)
            where TServicio : ILoggable
            => Registra(servicio, new ExcepcionDeDependencia(causa), LogLevel.Error);

        public static void RegistraAdvertencia(this ILoggable servicio, string mensaje)
            => servicio.Logs.LogWarning("{Mensaje}", mensaje);

        private static TExcepcion Registra<TExcepcion>(ILoggable servicio, TExcepcion excepcion, LogLevel nivel)
            where TExcepcion : Exception
        {
            servicio.Logs.Log(nivel, excepcion.InnerException, "{Servicio}: {Mensaje}", servicio.GetType().Name, excepcion.InnerException?.Message);
            return excepcion;
        }
    }

    /// <summary>
    /// Extensiones de controladores.
    /// </summary>
    public static class ExtensionesControladores
    {
        /// <summary>Lanza <see cref="ExcepcionModeloNoValido"/> cuando el ModelState no es válido.</summary>
        public static void ValidaModelState(this ControllerBase controlador)
        {
            if (!controlador.ModelState.IsValid)
            {
                throw new ExcepcionModeloNoValido(controlador.ModelState);
            }
        }
    }
}
