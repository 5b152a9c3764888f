// Stand-in for the maker's Dalrazo.Mvc logging service (not served by any registry):
// IServicioLogs is an ILogger that writes through the host's logging.
using Microsoft.Extensions.Logging;

namespace Dalrazo.Mvc.Servicios.Logs
{
    /// <summary>
    /// Servicio de logs de la aplicación.
    /// </summary>
    public interface IServicioLogs : ILogger
    {
    }

    /// <summary>
    /// Servicio de logs sobre <see cref="ILogger"/>.
    /// </summary>
    public class ServicioLogs(ILogger<ServicioLogs> logger) : IServicioLogs
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => logger.Log(logLevel, eventId, state, exception, formatter);
    }
}

namespace Dalrazo.Mvc.Servicios
{
    using Dalrazo.Mvc.Servicios.Logs;

    /// <summary>
    /// Clase que registra sus errores en un <see cref="IServicioLogs"/>.
    /// </summary>
    public interface ILoggable
    {
        IServicioLogs Logs { get; }
    }
}
