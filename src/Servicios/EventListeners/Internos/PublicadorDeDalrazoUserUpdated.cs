/*
 * Re-publishes local user-updated events on the external broker as EventoDalrazoUserUpdated when
 * EsDalrazoIdentity is false. The payload has the six account fields and the "dalrazo" login key
 * read from the stored user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Internos;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Servicios.Logs;


namespace Dalrazo.Identity.Servicios.EventListeners.Internos;

/// <summary>
/// Listener que publica el evento DalrazoUserUpdated para que sea consumido (escuchado) por aplicaciones externas a Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class PublicadorDeDalrazoUserUpdated<TUser> : BaseEventListener<EventoUserUpdated>
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Same pattern as the created publisher, for DalrazoUserUpdated.
    /// </summary>
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;

    public PublicadorDeDalrazoUserUpdated(IBrokerEventosInternos brokerEventos
        , IServiceProvider servicios
        , IServicioLogs logs
        , IOptions<OpcionesDeEventosDalrazoIdentity> p_opcionesIdentity)
        : base(brokerEventos, servicios, logs)
    {
        _opciones = p_opcionesIdentity;
    }

    protected override async Task ExecuteAsync(EventoRecibido<EventoUserUpdated> eventoRecibido,
        IServiceProvider serviceProvider, CancellationToken stoppingToken)
    {
        // Value is read per event; nothing is published when EsDalrazoIdentity is true.
        if (!_opciones.Value.EsDalrazoIdentity)
        {
            // Only Logins is included, as no profile data goes into this event; FirstAsync throws
            // if the user is gone.
            var user = await serviceProvider.GetRequiredService<IServicioUsers<TUser>>().GetUsers()
                .Include(u => u.Logins)
                .FirstAsync(u => u.Id == eventoRecibido.Contenido.Id, stoppingToken)
                .ConfigureAwait(false);
            // DalrazoIdentityUserId is null for a user without a "dalrazo" login. The updated
            // synchronizer then matches by e-mail when it runs with EsDalrazoIdentity true and
            // ignores the event otherwise.
            await serviceProvider.GetRequiredService<IBrokerEventosExternos>().PublishAsync(new EventoDalrazoUserUpdated
                {
                    DalrazoIdentityUserId = user.Logins?.FirstOrDefault(l => l.LoginProvider == "dalrazo")?.ProviderKey,
                    Email = user.Email!,
                    EmailConfirmed = user.EmailConfirmed,
                    UserName = user.UserName,
                    PhoneNumber = user.PhoneNumber,
                    PhoneNumberConfirmed = user.PhoneNumberConfirmed,
                    LockoutEnabled = user.LockoutEnabled
                })
                .ConfigureAwait(false);
        }
    }
}
