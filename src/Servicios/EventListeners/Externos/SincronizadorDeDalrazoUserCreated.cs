/*
 * Applies an external user-created event to the local store. When EsDalrazoIdentity is false, the
 * user is looked up by its "dalrazo" login and then by e-mail; when true, by the event's local id
 * or by e-mail. A user not found is created with its profile, and with the login when
 * EsDalrazoIdentity is false, and the method returns. A found user gets the login if missing, then
 * has its account fields and its profile overwritten from the event, each saved only when some
 * field differs.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalrazo.Eventos;
using Dalrazo.Eventos.Servicios.EventListeners.Externos;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.EventListeners.Externos;

/// <summary>
/// Keeps the local user, its profile and its "dalrazo" login in step with each user-created event.
/// TUser needs a parameterless constructor because a missing user is built here.
/// </summary>
public class SincronizadorDeDalrazoUserCreated<TUser>(IBrokerEventosExternos brokerEventos, IServiceProvider servicios, IServicioLogs logs, IOptions<OpcionesDeEventosDalrazoIdentity> opcionesEventos) : BaseEventListener<EventoDalrazoUserCreated>(brokerEventos, servicios, logs)
    where TUser : User<TUser>, new()
{
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opcionesEventos = opcionesEventos;

    /// <summary>
    /// Services come from the provider passed with each event, not from the constructor.
    /// </summary>
    protected override async Task ExecuteAsync(EventoRecibido<EventoDalrazoUserCreated> eventoRecibido, IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var evento = eventoRecibido.Contenido;
        // An event with no DalrazoIdentityUserId is dropped unless EsDalrazoIdentity is true,
        // because otherwise that id is the only key for the "dalrazo" login.
        if (evento.DalrazoIdentityUserId == null && !_opcionesEventos.Value.EsDalrazoIdentity)
        {
            return;
        }
        var servicioUsers = serviceProvider.GetRequiredService<IServicioUsers<TUser>>();
        TUser? user = null;
        // With EsDalrazoIdentity the event id is a local user id read through GetUserAsync. Logins
        // are not loaded on this path, and the login checks below run only when EsDalrazoIdentity
        // is false.
        if (_opcionesEventos.Value.EsDalrazoIdentity)
        {
            if (evento.DalrazoIdentityUserId != null)
            {
                user = await servicioUsers.GetUserAsync(evento.DalrazoIdentityUserId).ConfigureAwait(false);
            }
            else
            {
                // Matches on NormalizedEmail by upper-casing the event e-mail. Evento.Email is
                // assumed non-null here, as it is in the e-mail fallback below.
                user = await servicioUsers.GetUsers()
                    .FirstOrDefaultAsync(u => u.NormalizedEmail == evento.Email!.ToUpper(), cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            // Logins are included because the check below reads them in memory to decide whether the link
            // already exists.
            user = await servicioUsers.GetUsers()
                .Include(u => u.Logins)
                .FirstOrDefaultAsync(u => u.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == evento.DalrazoIdentityUserId), cancellationToken).ConfigureAwait(false);
            // The e-mail fallback finds a local user that has no "dalrazo" login yet, comparing
            // NormalizedEmail with the event e-mail upper-cased.
            user ??= await servicioUsers.GetUsers()
                .Include(u => u.Logins)
                .FirstOrDefaultAsync(u => u.NormalizedEmail == evento.Email!.ToUpper(), cancellationToken).ConfigureAwait(false);
        }
        if (user == null)
        {
            // A new user takes only the event's account fields; the profile and login copy the Id
            // it has right after construction.
            user = new()
            {
                Email = evento.Email,
                EmailConfirmed = evento.EmailConfirmed,
                UserName = evento.UserName,
                PhoneNumber = evento.PhoneNumber,
                PhoneNumberConfirmed = evento.PhoneNumberConfirmed,
                LockoutEnabled = evento.LockoutEnabled
            };
            // The profile is attached before CreateUserAsync, and the early return means the
            // profile sync further down runs only for users that already existed.
            user.Profile = new UserProfile<TUser>
            {
                UserId = user.Id,
                User = user,
                PublicProfile = evento.ProfilePublicProfile,
                Email = evento.ProfileEmail,
                PhoneNumber = evento.ProfilePhoneNumber,
                TimeZone = evento.ProfileTimeZone,
                Culture = evento.ProfileCulture,
                Name = evento.ProfileName,
                Surname = evento.ProfileSurname,
                Avatar = evento.ProfileAvatar,
                Gender = evento.ProfileGender,
                JobTitle = evento.ProfileJobTitle,
                Organization = evento.ProfileOrganization,
            };
            if (! _opcionesEventos.Value.EsDalrazoIdentity)
            {
                // ProviderKey uses the null-forgiving operator because the guard above lets a null
                // id through only when EsDalrazoIdentity is true, and this branch needs it false.
                var login = new UserLogin<TUser>
                {
                    LoginProvider = "dalrazo",
                    ProviderKey = evento.DalrazoIdentityUserId!,
                    ProviderDisplayName = "Dalrazo Identity",
                    UserId = user.Id,
                    User = user
                };
                user.Logins = [login];
            }
            user = await servicioUsers.CreateUserAsync(user, cancellationToken).ConfigureAwait(false);
            return;
        }
        else
        {
            // A user found by e-mail may lack the login. It is created through the login service
            // rather than by adding to user.Logins, so it is saved even if no account field
            // differs below.
            if (! _opcionesEventos.Value.EsDalrazoIdentity && ! user.Logins.Any(l => l.LoginProvider == "dalrazo" && l.ProviderKey == evento.DalrazoIdentityUserId))
            {
                var servicioUserLogins = serviceProvider.GetRequiredService<IServicioUserLogins<TUser>>();
                await servicioUserLogins.CreateUserLoginAsync(new UserLogin<TUser>
                {
                    UserId = user.Id,
                    LoginProvider = "dalrazo",
                    ProviderKey = evento.DalrazoIdentityUserId!,
                    ProviderDisplayName = "Dalrazo Identity"
                }).ConfigureAwait(false);
            }
            // Fields are compared first so an unchanged user is not updated; for example, only
            // PhoneNumber differing still rewrites all six fields in one UpdateUserAsync call.
            if (user.Email != evento.Email ||
                user.EmailConfirmed != evento.EmailConfirmed ||
                user.UserName != evento.UserName ||
                user.PhoneNumber != evento.PhoneNumber ||
                user.PhoneNumberConfirmed != evento.PhoneNumberConfirmed ||
                user.LockoutEnabled != evento.LockoutEnabled)
            {
                user.Email = evento.Email;
                user.EmailConfirmed = evento.EmailConfirmed;
                user.UserName = evento.UserName;
                user.PhoneNumber = evento.PhoneNumber;
                user.PhoneNumberConfirmed = evento.PhoneNumberConfirmed;
                user.LockoutEnabled = evento.LockoutEnabled;
                // The returned user replaces the local one, and its Id drives the profile lookup.
                user = await servicioUsers.UpdateUserAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
        // The profile is fetched by a separate query on UserId, since no lookup above includes
        // user.Profile.
        var servicioUserProfiles = serviceProvider.GetRequiredService<IServicioUserProfiles<TUser>>();
        var userProfile = await servicioUserProfiles.GetUserProfiles()
            .FirstOrDefaultAsync(p => p.UserId == user.Id, cancellationToken).ConfigureAwait(false);
        if (userProfile == null)
        {
            // A found user without a profile stops the handler with InvalidOperationException,
            // after any login and account updates were already saved.
            throw new InvalidOperationException($"No se encontró el perfil de usuario para el usuario con Id '{user.Id}'");
        }
        else
        {
            // The same compare-then-write pattern for the eleven profile fields, saved with one
            // UpdateUserProfileAsync call.
            if (userProfile.PublicProfile != evento.ProfilePublicProfile ||
                userProfile.Email != evento.ProfileEmail ||
                userProfile.PhoneNumber != evento.ProfilePhoneNumber ||
                userProfile.TimeZone != evento.ProfileTimeZone ||
                userProfile.Culture != evento.ProfileCulture ||
                userProfile.Name != evento.ProfileName ||
                userProfile.Surname != evento.ProfileSurname ||
                userProfile.Avatar != evento.ProfileAvatar ||
                userProfile.Gender != evento.ProfileGender ||
                userProfile.JobTitle != evento.ProfileJobTitle ||
                userProfile.Organization != evento.ProfileOrganization)
            {
                userProfile.PublicProfile = evento.ProfilePublicProfile;
                userProfile.Email = evento.ProfileEmail;
                userProfile.PhoneNumber = evento.ProfilePhoneNumber;
                userProfile.TimeZone = evento.ProfileTimeZone;
                userProfile.Culture = evento.ProfileCulture;
                userProfile.Name = evento.ProfileName;
                userProfile.Surname = evento.ProfileSurname;
                userProfile.Avatar = evento.ProfileAvatar;
                userProfile.Gender = evento.ProfileGender;
                userProfile.JobTitle = evento.ProfileJobTitle;
                userProfile.Organization = evento.ProfileOrganization;
                userProfile = await servicioUserProfiles.UpdateUserProfileAsync(userProfile, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
