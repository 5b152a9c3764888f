/*
 * Copies an external profile-updated event onto the local profile of the matching user. The local
 * user id is the event id when EsDalrazoIdentity is true. Otherwise it is the id of the user whose
 * "dalrazo" login key equals the event id. No matching user ends the handler silently and a user
 * without a profile throws; otherwise the eleven fields are written and saved only when at least
 * one differs.
 */
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Externos;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Servicios.Logs;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Servicios.EventListeners.Externos
{
    public class SincronizadorDeDalrazoUserProfileUpdated<TUser> : BaseEventListener<EventoDalrazoUserProfileUpdated>
        where TUser : User<TUser>
    {
        private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos;

        public SincronizadorDeDalrazoUserProfileUpdated(
            IBrokerEventosExternos brokerEventos,
            IServiceProvider servicios,
            IServicioLogs logs,
            IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos
        )
        : base(brokerEventos, servicios, logs)
        {
            _opcionesEventos = opcionesEventos;
        }

        protected override async Task ExecuteAsync(EventoRecibido<EventoDalrazoUserProfileUpdated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            // This event carries the profile fields without the Profile prefix used by the created
            // event.
            var evento = eventoRecibido.Contenido;

            var servicioUserProfiles = serviceProvider.GetRequiredService<IServicioUserProfiles<TUser>>();

            //
            // Obtengo el userId correspondiente al user profile del evento, buscando el Login vinculado al usuario del evento
            //
            var servicioUsers = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();
            // When EsDalrazoIdentity is set, the event's user id is already a local user id.
            // Otherwise it is resolved through the external login whose provider is "dalrazo" and
            // whose provider key equals that id.
            var userId = _opcionesEventos.Value.EsDalrazoIdentity
                ? evento.DalrazoIdentityUserId
                : await servicioUsers
                    .GetUsers()
                    .Where(u => u.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == evento.DalrazoIdentityUserId))
                    .Select(u => u.Id)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

            // Null covers both a null event id with EsDalrazoIdentity and no user linked by login.
            // There is no e-mail fallback here, so a user without the login is never updated.
            if (userId != null)
            {
                //
                // Obtengo el user profile
                //
                var userProfile = await servicioUserProfiles
                        .GetUserProfiles()
                        .Where(p => p.UserId == userId)
                        .FirstOrDefaultAsync(cancellationToken)
                        .ConfigureAwait(false);

                // A user matched by login but with no profile row is treated as an error rather
                // than skipped.
                if (userProfile == null)
                {
                    throw new InvalidOperationException($"No se encontró el perfil de usuario para el usuario con Id '{userId}'");
                }

                // For example, an event whose eleven values all equal the stored ones makes no
                // update call.
                if (userProfile.PublicProfile != evento.PublicProfile
                || userProfile.Email != evento.Email
                || userProfile.PhoneNumber != evento.PhoneNumber
                || userProfile.TimeZone != evento.TimeZone
                || userProfile.Culture != evento.Culture
                || userProfile.Name != evento.Name
                || userProfile.Surname != evento.Surname
                || userProfile.Gender != evento.Gender
                || userProfile.Avatar != evento.Avatar
                || userProfile.Organization != evento.Organization
                || userProfile.JobTitle != evento.JobTitle)
                {
                    //
                    // Actualizo el user profile.
                    //
                    userProfile.PublicProfile = evento.PublicProfile;
                    // All eleven fields are overwritten together, so a null in the event clears
                    // the stored value.
                    userProfile.Email = evento.Email;
                    userProfile.PhoneNumber = evento.PhoneNumber;
                    userProfile.TimeZone = evento.TimeZone;
                    userProfile.Culture = evento.Culture;
                    userProfile.Name = evento.Name;
                    userProfile.Surname = evento.Surname;
                    userProfile.Gender = evento.Gender;
                    userProfile.Avatar = evento.Avatar;
                    userProfile.Organization = evento.Organization;
                    userProfile.JobTitle = evento.JobTitle;
                    // The returned profile replaces the local variable and is not read afterwards.
                    userProfile = await servicioUserProfiles.UpdateUserProfileAsync(userProfile, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
