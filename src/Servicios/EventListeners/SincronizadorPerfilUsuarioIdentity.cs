using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Externos;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;

namespace Dalrazo.Identity.Servicios.EventListeners;

/// <summary>
/// Escucha <see cref="EventoDalrazoUserProfileUpdated"/> externo (publicado por
/// PlataformaIdentity) y actualiza el <see cref="UserProfile{TUser}"/> local
/// con los datos recibidos.
/// </summary>
public class SincronizadorPerfilUsuarioIdentity<TUser>(
    IBrokerEventosExternos brokerEventos,
    IServiceProvider servicios,
    Mvc.Servicios.Logs.IServicioLogs logs,
    IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos
) : BaseEventListener<EventoDalrazoUserProfileUpdated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>
{
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos = opcionesEventos;

    protected override async Task ExecuteAsync(EventoRecibido<EventoDalrazoUserProfileUpdated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var @event = eventoRecibido.Contenido;
        var perfiles = serviceProvider.GetRequiredService<IServicioUserProfiles<TUser>>();
        var usuarios = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();

        // Resolver el UserId local:
        // - En PlataformaIdentity: el DalrazoIdentityUserId ES el UserId local (mismo GUID)
        // - En microservicios: buscar por LoginProvider="dalrazo" + ProviderKey
        string? userId;
        if (_opcionesEventos.Value.EsDalrazoIdentity)
        {
            userId = @event.DalrazoIdentityUserId;
        }
        else
        {
            // This is the reverse of the publisher's lookup. It matches a user by a "dalrazo"
            // login whose ProviderKey equals the platform id. If several users match, the first
            // one returned wins.
            userId = await usuarios.GetUsers()
                .Where(u => u.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == @event.DalrazoIdentityUserId))
                .Select(u => u.Id)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // Events for users this service does not know are ignored without error, since not every
        // platform user has a local account.
        if (userId is null)
        {
            return;
        }

        var perfil = await perfiles.GetUserProfiles()
            .Where(p => p.UserId == userId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // A known user without a profile row is treated as an error. It is thrown rather than
        // skipped, so the base listener's failure handling applies.
        if (perfil is null)
        {
            throw new InvalidOperationException($"No se encontró el perfil de usuario para el usuario con Id '{userId}'");
        }

        // Every field is overwritten, nulls included. A null in the event therefore clears the
        // local value instead of leaving it unchanged.
        perfil.PublicProfile = @event.PublicProfile;
        perfil.Email = @event.Email;
        perfil.PhoneNumber = @event.PhoneNumber;
        perfil.TimeZone = @event.TimeZone;
        perfil.Culture = @event.Culture;
        perfil.Name = @event.Name;
        perfil.Surname = @event.Surname;
        perfil.Gender = @event.Gender;
        perfil.Avatar = @event.Avatar;
        perfil.Organization = @event.Organization;
        perfil.JobTitle = @event.JobTitle;

        // Persistence goes through the profile service, which receives the same tracked instance
        // loaded above.
        await perfiles.UpdateUserProfileAsync(perfil, cancellationToken).ConfigureAwait(false);
    }
}
