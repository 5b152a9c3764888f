/*
 * Applies an external user-updated event to the local account. The lookup follows the created
 * handler: local id or e-mail when EsDalrazoIdentity is true, otherwise the "dalrazo" login and
 * then e-mail. A missing user is created from the event, with the login when EsDalrazoIdentity is
 * false but with no profile. A found user gets the login if missing, and its six account fields
 * are overwritten and saved on every event.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Externos;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.EventListeners.Externos
{
    public class SincronizadorDeDalrazoUserUpdated<TUser> : BaseEventListener<EventoDalrazoUserUpdated> where TUser : User<TUser>, new()
    {
        private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos;

        public SincronizadorDeDalrazoUserUpdated(IBrokerEventosExternos brokerEventos, IServiceProvider servicios, IServicioLogs logs, IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos)
            : base(brokerEventos, servicios, logs)
        {
            _opcionesEventos = opcionesEventos;
        }

        protected async override Task ExecuteAsync(EventoRecibido<EventoDalrazoUserUpdated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            // Both e-mail lookups upper-case evento.Email without a null check, so those paths
            // need a non-null e-mail.
            var evento = eventoRecibido.Contenido;
            // Outside the central service, the external id is the only key for the "dalrazo"
            // login, so an event without it is ignored.
            if(evento.DalrazoIdentityUserId == null && _opcionesEventos.Value.EsDalrazoIdentity == false)
            {
                return;
            }
            var servicioUsers = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();
            TUser? user = null;
            if(_opcionesEventos.Value.EsDalrazoIdentity)
            {
                // With EsDalrazoIdentity, a null event id switches to an e-mail match against
                // NormalizedEmail.
                user = evento.DalrazoIdentityUserId == null ? await servicioUsers.GetUsers().FirstOrDefaultAsync(u => u.NormalizedEmail == evento.Email.ToUpper(), cancellationToken).ConfigureAwait(false) : await servicioUsers.GetUserAsync(evento.DalrazoIdentityUserId).ConfigureAwait(false);
            } else
            {
                // Logins are loaded so the check below can see whether the "dalrazo" link already
                // exists without another query.
                user = await servicioUsers.GetUsers().Include(u => u.Logins).FirstOrDefaultAsync(u => u.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == evento.DalrazoIdentityUserId), cancellationToken).ConfigureAwait(false);
                // A match by login is preferred; the e-mail query runs only when no user has that
                // login key.
                if(user == null)
                {
                    user = await servicioUsers.GetUsers().Include(u => u.Logins).FirstOrDefaultAsync(u => u.NormalizedEmail == evento.Email.ToUpper(), cancellationToken).ConfigureAwait(false);
                }
            }
            if (user == null)
            {
                // No profile is attached here, unlike in the created handler, so a later
                // profile-updated event for this user stops at the missing-profile check.
                user = new TUser()
                {
                    Email = evento.Email,
                    EmailConfirmed = evento.EmailConfirmed,
                    UserName = evento.UserName,
                    PhoneNumber = evento.PhoneNumber,
                    PhoneNumberConfirmed = evento.PhoneNumberConfirmed,
                    LockoutEnabled = evento.LockoutEnabled,

                };
                if(_opcionesEventos.Value.EsDalrazoIdentity == false)
                {
                    var login = new UserLogin<TUser>
                    {
                        LoginProvider = "dalrazo",
                        ProviderKey = evento.DalrazoIdentityUserId,
                        ProviderDisplayName = "Dalrazo Identity",
                        UserId = user.Id,
                        User = user
                    };
                    // The login is attached through user.Logins before CreateUserAsync.
                    user.Logins = new List<UserLogin<TUser>>() { login };
                }
                user = await servicioUsers.CreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            } else
            {
                // When the user was found by e-mail rather than by login, it has no "dalrazo"
                // login yet, so one is created here; otherwise a later event for the same user
                // could not be matched by login.
                if (_opcionesEventos.Value.EsDalrazoIdentity == false && user.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == evento.DalrazoIdentityUserId) == false)
                {
                    // Passes default instead of cancellationToken, so the listener's token does
                    // not cancel this call.
                    await serviceProvider.GetRequiredService<IServicioUserLogins<TUser>>().CreateUserLoginAsync(new UserLogin<TUser>
                    {
                        UserId = user.Id,
                        LoginProvider = "dalrazo",
                        ProviderKey = evento.DalrazoIdentityUserId,
                        ProviderDisplayName = "Dalrazo Identity",
                    }, default).ConfigureAwait(false);
                }
                // Nothing is compared first, so every found user is rewritten and UpdateUserAsync
                // runs on each event.
                user.Email = evento.Email;
                user.EmailConfirmed = evento.EmailConfirmed;
                user.UserName = evento.UserName;
                user.PhoneNumber = evento.PhoneNumber;
                user.PhoneNumberConfirmed = evento.PhoneNumberConfirmed;
                user.LockoutEnabled = evento.LockoutEnabled;
                user = await servicioUsers.UpdateUserAsync(user, cancellationToken).ConfigureAwait(false);

            }
        }
    }
}
