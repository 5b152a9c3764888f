/*
 * Listener for internal user-updated events that drops the cached data of the user whose Id the
 * event carries.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Internos;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Servicios.Cache;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.EventListeners.Internos;

/// <summary>
/// Drops the cached payloads of a user when that user changes.
/// </summary>
public class ListenerInvalidarCacheUsuario(IBrokerEventosInternos brokerEventos, IServiceProvider servicios, IServicioLogs logs)
    : BaseEventListener<EventoUserUpdated>(brokerEventos, servicios, logs)
{
    protected override Task ExecuteAsync(EventoRecibido<EventoUserUpdated> eventoRecibido,
        IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        // The cache service comes from the provider handed in for each event, not from the
        // constructor, and GetRequiredService throws when it is not registered.
        return serviceProvider.GetRequiredService<IServicioCacheUsuarios>()
            .InvalidarUsuarioAsync(eventoRecibido.Contenido.Id, cancellationToken);
    }
}
