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

namespace Dalrazo.Identity.Servicios.EventListeners;

/// <summary>
/// Escucha <see cref="EventoUserProfileUpdated"/> de la BD local y publica un
/// <see cref="EventoDalrazoUserProfileUpdated"/> externo hacia PlataformaIdentity
/// con los datos del perfil actualizado.
/// </summary>
public class PublicadorPerfilUsuarioIdentity<TUser>(
    IBrokerEventosInternos brokerEventos,
    IServiceProvider servicios,
    Mvc.Servicios.Logs.IServicioLogs logs,
    IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos
) : BaseEventListener<EventoUserProfileUpdated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>
{
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos = opcionesEventos;

    /// <summary>
    /// Runs once per local profile-change event, with a service provider supplied by the base
    /// listener, from which the external broker and user service are resolved.
    /// </summary>
    protected override async Task ExecuteAsync(EventoRecibido<EventoUserProfileUpdated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var @event = eventoRecibido.Contenido;
        var brokerExterno = serviceProvider.GetRequiredService<IBrokerEventosExternos>();
        var usuarios = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();

        // Resolver el DalrazoIdentityUserId (GUID del User en PlataformaIdentity):
        // - En PlataformaIdentity: usa el UserId directamente (es el mismo GUID)
        // - En microservicios: busca por la tabla UserLogins (LoginProvider="dalrazo")
        string? dalrazoUserId;
        // The option decides how ids map: the platform's own user id is the shared id, while other
        // services must translate through their login table.
        if (_opcionesEventos.Value.EsDalrazoIdentity)
        {
            dalrazoUserId = @event.UserId;
        }
        else
        {
            // Only the ProviderKey of a login whose provider is "dalrazo" counts as the platform
            // id. If the user has several such logins, whichever row the query returns first is
            // used, with no explicit ordering.
            dalrazoUserId = await usuarios.GetUsers()
                .Where(u => u.Id == @event.UserId)
                .SelectMany(x => x.Logins)
                .Where(l => l.LoginProvider == "dalrazo")
                .Select(l => l.ProviderKey)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // In platform mode this is null only when the event itself carries no UserId. Otherwise it
        // means the local user has no "dalrazo" login, and nothing is published.
        if (dalrazoUserId is null)
        {
            // No hay UserLogin vinculado: el microservicio no tenía a PlataformaIdentity como proveedor.
            return;
        }

        // Every profile field is copied as-is, nulls included, so the receiving side sees the full
        // current profile rather than a partial change. The cancellation token is not passed to
        // the publish call.
        await brokerExterno.PublishAsync(new EventoDalrazoUserProfileUpdated
        {
            DalrazoIdentityUserId = dalrazoUserId,
            PublicProfile = @event.PublicProfile,
            Email = @event.Email,
            PhoneNumber = @event.PhoneNumber,
            TimeZone = @event.TimeZone,
            Culture = @event.Culture,
            Name = @event.Name,
            Surname = @event.Surname,
            Gender = @event.Gender,
            Avatar = @event.Avatar,
            JobTitle = @event.JobTitle,
            Organization = @event.Organization
        }).ConfigureAwait(false);
    }
}
