/*
 * Re-publishes each local user-created event on the external broker as EventoDalrazoUserCreated,
 * with the account fields and eleven profile fields, only when EsDalrazoIdentity is false. The
 * user is re-read with profile and logins by the event's Id.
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
/// Listener que publica el evento DalrazoUserCreated para que sea consumido (escuchado) por aplicaciones externas a Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class PublicadorDeDalrazoUserCreated<TUser> : BaseEventListener<EventoUserCreated>
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Re-publishes local user creation as the DalrazoUserCreated event, only when this instance
    /// is not the directory itself.
    /// </summary>
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;

    public PublicadorDeDalrazoUserCreated(IBrokerEventosInternos brokerEventos
        , IServiceProvider servicios
        , IServicioLogs logs
        , IOptions<OpcionesDeEventosDalrazoIdentity> p_opcionesIdentity)
        : base(brokerEventos, servicios, logs)
    {
        _opciones = p_opcionesIdentity;
    }

    /// <summary>
    /// Reloading by Id means the payload reflects the stored state when the event is handled.
    /// </summary>
    protected override async Task ExecuteAsync(EventoRecibido<EventoUserCreated> eventoRecibido,
        IServiceProvider serviceProvider, CancellationToken stoppingToken)
    {
        // Value is read per event; with EsDalrazoIdentity true the event is consumed and nothing
        // is published.
        if (!_opciones.Value.EsDalrazoIdentity)
        {
            // FirstAsync throws InvalidOperationException if the user no longer exists. Profile is
            // included because the payload dereferences it with the null-forgiving operator, so a
            // user without a profile throws NullReferenceException before publishing.
            var user = await serviceProvider.GetRequiredService<IServicioUsers<TUser>>().GetUsers()
                .Include(u => u.Profile)
                .Include(u => u.Logins)
                .FirstAsync(u => u.Id == eventoRecibido.Contenido.Id, stoppingToken)
                .ConfigureAwait(false);
            // A user created here has no "dalrazo" login yet, so the provider matches it by e-mail.
            await serviceProvider.GetRequiredService<IBrokerEventosExternos>().PublishAsync(new EventoDalrazoUserCreated
                {
                    DalrazoIdentityUserId = user.Logins?.FirstOrDefault(l => l.LoginProvider == "dalrazo")?.ProviderKey,
                    Email = user.Email,
                    EmailConfirmed = user.EmailConfirmed,
                    UserName = user.UserName,
                    PhoneNumber = user.PhoneNumber,
                    PhoneNumberConfirmed = user.PhoneNumberConfirmed,
                    LockoutEnabled = user.LockoutEnabled,
                    ProfilePublicProfile = user.Profile!.PublicProfile,
                    ProfileEmail = user.Profile.Email,
                    ProfilePhoneNumber = user.Profile.PhoneNumber,
                    ProfileTimeZone = user.Profile.TimeZone,
                    ProfileCulture = user.Profile.Culture,
                    ProfileName = user.Profile.Name,
                    ProfileSurname = user.Profile.Surname,
                    ProfileAvatar = user.Profile.Avatar,
                    ProfileGender = user.Profile.Gender,
                    ProfileJobTitle = user.Profile.JobTitle,
                    ProfileOrganization = user.Profile.Organization
                })
                .ConfigureAwait(false);
        }
    }
}
