/*
 * Forwards local profile updates to the external broker as EventoDalrazoUserProfileUpdated,
 * addressed by a target id. With EsDalrazoIdentity true the target is the local user id. Otherwise
 * it is the provider key of the user's "dalrazo" login, and a user without that login is not
 * published. Profile values come from the internal event, not from a database read.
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

public class PublicadorDeDalrazoUserProfileUpdated<TUser>
    : BaseEventListener<EventoUserProfileUpdated>
    where TUser : User<TUser>
{
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos;

    public PublicadorDeDalrazoUserProfileUpdated(IBrokerEventosInternos brokerEventos
        , IServiceProvider servicios
        , IServicioLogs logs
        , IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos)
        : base(brokerEventos, servicios, logs)
    {
        _opcionesEventos = opcionesEventos;
    }

    protected override async Task ExecuteAsync(EventoRecibido<EventoUserProfileUpdated> eventoRecibido,
        IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var evento = eventoRecibido.Contenido;
        var busEventos = serviceProvider.GetRequiredService<IBrokerEventosExternos>();
        var servicioUsers = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();

        string? userDestinoId;

        // Unlike the created and updated publishers, this one publishes when EsDalrazoIdentity is
        // true as well.
        if (_opcionesEventos.Value.EsDalrazoIdentity)
        {
            userDestinoId = evento.UserId;
        }
        else
        {
            // Outside the central provider, the target id is the provider key of the user's
            // "dalrazo" external login; FirstOrDefaultAsync yields null when the user has no such
            // login or does not exist.
            userDestinoId = await servicioUsers.GetUsers()
                .Where(u => u.Id == evento.UserId)
                .SelectMany(u => u.Logins)
                .Where(l => l.LoginProvider == "dalrazo")
                .Select(l => l.ProviderKey)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        
        // A null target means no external identity to address, for example a user created here
        // that never got a "dalrazo" login, so nothing is sent.
        if (userDestinoId != null)
        {
            // The eleven values are copied field by field from the internal event.
            await busEventos.PublishAsync(new EventoDalrazoUserProfileUpdated
                {
                    DalrazoIdentityUserId = userDestinoId,
                    PublicProfile = evento.PublicProfile,
                    Email = evento.Email,
                    PhoneNumber = evento.PhoneNumber,
                    TimeZone = evento.TimeZone,
                    Culture = evento.Culture,
                    Name = evento.Name,
                    Surname = evento.Surname,
                    Gender = evento.Gender,
                    Avatar = evento.Avatar,
                    JobTitle = evento.JobTitle,
                    Organization = evento.Organization
                })
                .ConfigureAwait(false);
        }
    }
}
