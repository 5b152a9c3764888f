// Stand-in for the maker's Dalrazo.Eventos libraries (not served by any registry). The external bus
// between services is a server that cannot be had here, so both brokers are in-process: each
// published event is handed to every listener subscribed to its type, one DI scope per event.
// What a listener publishes on the external broker goes to the other services (here: plain
// subscribers), not back to this application's own external listeners.
using System.Collections.Concurrent;
using Dalrazo.Mvc.Servicios.Logs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dalrazo.Eventos
{
    /// <summary>Broker de eventos.</summary>
    public interface IBrokerEventos
    {
        /// <summary>Publica un evento y espera a que sus suscriptores lo procesen.</summary>
        Task PublishAsync<TEvento>(TEvento evento);

        /// <summary>Suscribe un manejador a los eventos de tipo <typeparamref name="TEvento"/>.</summary>
        IDisposable Suscribe<TEvento>(Func<EventoRecibido<TEvento>, Task> manejador);
    }

    /// <summary>Broker de los eventos internos de la aplicación.</summary>
    public interface IBrokerEventosInternos : IBrokerEventos;

    /// <summary>Broker de los eventos entre servicios.</summary>
    public interface IBrokerEventosExternos : IBrokerEventos;

    /// <summary>Evento recibido por un listener.</summary>
    public class EventoRecibido<TEvento>(TEvento contenido)
    {
        public TEvento Contenido { get; } = contenido;
    }

    /// <summary>Broker en proceso.</summary>
    public class BrokerEventosEnProceso(IServicioLogs logs) : IBrokerEventosInternos, IBrokerEventosExternos
    {
        private readonly ConcurrentDictionary<Type, ImmutableHandlers> _manejadores = new();

        /// <summary>Marca el flujo en el que un listener procesa un evento.</summary>
        internal static AsyncLocal<bool> EnListener { get; } = new();

        public async Task PublishAsync<TEvento>(TEvento evento)
        {
            if (!_manejadores.TryGetValue(typeof(TEvento), out var manejadores))
            {
                return;
            }
            foreach (var manejador in manejadores.Lista)
            {
                try
                {
                    await ((Func<EventoRecibido<TEvento>, Task>)manejador)(new EventoRecibido<TEvento>(evento)).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    logs.LogError(e, "Error al procesar el evento {Evento}", typeof(TEvento).Name);
                }
            }
        }

        public IDisposable Suscribe<TEvento>(Func<EventoRecibido<TEvento>, Task> manejador)
        {
            _manejadores.AddOrUpdate(typeof(TEvento), _ => new([manejador]), (_, h) => new([.. h.Lista, manejador]));
            return new Suscripcion(() => _manejadores.AddOrUpdate(typeof(TEvento), _ => new([]),
                (_, h) => new([.. h.Lista.Where(m => !ReferenceEquals(m, manejador))])));
        }

        private record ImmutableHandlers(Delegate[] Lista);

        private class Suscripcion(Action quitar) : IDisposable
        {
            public void Dispose() => quitar();
        }
    }

    /// <summary>
    /// Listener de eventos: se suscribe al arrancar y procesa cada evento en un scope propio.
    /// </summary>
    public abstract class BaseEventListenerDeBroker<TEvento>(IBrokerEventos broker, IServiceProvider servicios, IServicioLogs logs) : IHostedService
    {
        private IDisposable? _suscripcion;

        /// <summary>Si ignora los eventos que publica la propia aplicación desde sus listeners.</summary>
        protected virtual bool IgnoraEventosPropios => false;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _suscripcion = broker.Suscribe<TEvento>(async evento =>
            {
                if (IgnoraEventosPropios && BrokerEventosEnProceso.EnListener.Value)
                {
                    return;
                }
                BrokerEventosEnProceso.EnListener.Value = true;
                using var scope = servicios.CreateScope();
                try
                {
                    await ExecuteAsync(evento, scope.ServiceProvider, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    logs.LogError(e, "Error en {Listener} al procesar {Evento}", GetType().Name, typeof(TEvento).Name);
                }
            });
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _suscripcion?.Dispose();
            return Task.CompletedTask;
        }

        protected abstract Task ExecuteAsync(EventoRecibido<TEvento> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken);
    }
}

namespace Dalrazo.Eventos.Servicios.EventListeners.Externos
{
    /// <summary>Listener de eventos del broker externo.</summary>
    public abstract class BaseEventListener<TEvento>(IBrokerEventosExternos broker, IServiceProvider servicios, IServicioLogs logs)
        : BaseEventListenerDeBroker<TEvento>(broker, servicios, logs)
    {
        protected override bool IgnoraEventosPropios => true;
    }
}

namespace Dalrazo.Eventos.Servicios.EventListeners.Internos
{
    /// <summary>Listener de eventos del broker interno.</summary>
    public abstract class BaseEventListener<TEvento>(IBrokerEventosInternos broker, IServiceProvider servicios, IServicioLogs logs)
        : BaseEventListenerDeBroker<TEvento>(broker, servicios, logs);
}
