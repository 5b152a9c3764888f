/*
 * Background service that keeps the local user profile in step with profile-update events, each
 * carrying a role and a profile, of which only the profile is read. For each event it looks up the
 * stored profile by the payload's IdUsuario, copies four fields onto it and saves it, all inside
 * the broker's GestionarEntidad delegate. The outcome goes back to the sender through the event
 * context: null on success, or the first error description in brackets. EsDalrazoIdentity picks
 * which callback is registered, and both run the same steps; a failure while subscribing is logged
 * and rethrown.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos.EventArgs;
using Dalrazo.OData.Eventos;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dtos;
using ErrorOr;


namespace Dalrazo.Identity.Servicios.EventListeners.Externos;

/// <summary>
/// Listener que sincroniza el evento proveniente de DalrazoUserProfileUpdated (Identity externo)
/// y actualiza el perfil de un usuario en el Identity propio de Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class SincronizadorDeDalrazoUserProfileUpdated<TUser> : BackgroundService
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Applies a DalrazoUserProfileUpdated event to the local profile, creating the profile when
    /// it is missing.
    /// </summary>
    private readonly IPublicadorEventos _publicadorNotificaciones;
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;
    private readonly IdentityOptions _opcionesIdentity;
    private readonly IUserStore<TUser> _userStore;
    private readonly IServicioUsers<TUser> _servicioUsers;
    /// <summary>
    /// Runs each event's read-modify-write as one delegate and turns its outcome into the
    /// ErrorOr&lt;Success&gt; that decides what the event context receives.
    /// </summary>
    private readonly IBrokerBaseDeDatos<TUser> _broker;

    public SincronizadorDeDalrazoUserProfileUpdated(
        IPublicadorEventos p_publicadorNotificaciones,
        IOptions<OpcionesDeEventosDalrazoIdentity> p_opciones,
        IOptions<IdentityOptions> p_opcionesIdentity,
        IUserStore<TUser> p_userStore,
        IServicioUsers<TUser> p_servicioUsers,
        IBrokerBaseDeDatos<TUser> p_broker
    )
    {
        _publicadorNotificaciones = p_publicadorNotificaciones;
        _opciones = p_opciones;
        _opcionesIdentity = p_opcionesIdentity.Value;
        _userStore = p_userStore;
        _servicioUsers = p_servicioUsers;
        _broker = p_broker;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The option is read once, here, so the callback chosen at subscription stays for the
            // life of the service.
            await _publicadorNotificaciones.Suscribe<Role<TUser>, PerfilUsuario<TUser>>(
                _opciones.Value.EsDalrazoIdentity
                    ? async (sender, role, userProfile) => 
                    {
                        // The delegate returns either Success or a single Failure, so the
                        // FirstError reported below holds every store error joined together.
                        ErrorOr<Success> result = await _broker.GestionarEntidad(
                            async () =>
                            {
                                // The incoming payload object is never saved itself; it only
                                // supplies the user id and the four copied values.
                                ErrorOr<PerfilUsuario<TUser>> userProfileTarea = await _userStore.GetOrCreateUserProfileAsync(userProfile.IdUsuario);
                                if (userProfileTarea.IsError)
                                {
                                    // Descriptions are concatenated with no separator: errors "A"
                                    // and "B" give the description "AB", reported to the sender as
                                    // "[AB]".
                                    return Error.Failure(description: String.Concat(userProfileTarea.Errors.Select(e => e.Description)));
                                }

                                PerfilUsuario<TUser> userProfileBb = userProfileTarea.Value;
                                // Only sex, culture, time zone and privacy are copied, so every
                                // other field of the stored profile keeps its saved value.
                                userProfileBb.Sexo = userProfile.Sexo;
                                userProfileBb.IdCultura = userProfile.IdCultura;
                                userProfileBb.IdZonaHoraria = userProfile.IdZonaHoraria;
                                userProfileBb.EsPrivado = userProfile.EsPrivado;

                                ErrorOr<PerfilUsuario<TUser>> result = await _userStore.UpdateUserProfileAsync(userProfileBb);

                                // The updated profile in the result is discarded; only success or
                                // the joined error text matters to the caller.
                                return result.IsError ? Error.Failure(description: String.Concat(result.Errors.Select(e => e.Description))) : new Success();
                            }
                        );
 
                        (sender as ContextoDeEvento)?.CompletarTarea(
                            result.IsError
                                ? $"[{result.FirstError.Description}]"
                                : null
                        );
                    }
                    : async (sender, role, userProfile) => 
                    {
                        // Same lookup, copy and save as the directory branch, with the same error
                        // reporting.
                        ErrorOr<Success> result = await _broker.GestionarEntidad(
                            async () =>
                            {
                                ErrorOr<PerfilUsuario<TUser>> userProfileTarea = await _userStore.GetOrCreateUserProfileAsync(userProfile.IdUsuario);
                                if (userProfileTarea.IsError)
                                {
                                    return Error.Failure(description: String.Concat(userProfileTarea.Errors.Select(e => e.Description)));
                                }

                                PerfilUsuario<TUser> userProfileBb = userProfileTarea.Value;
                                userProfileBb.Sexo = userProfile.Sexo;
                                userProfileBb.IdCultura = userProfile.IdCultura;
                                userProfileBb.IdZonaHoraria = userProfile.IdZonaHoraria;
                                userProfileBb.EsPrivado = userProfile.EsPrivado;

                                ErrorOr<PerfilUsuario<TUser>> result = await _userStore.UpdateUserProfileAsync(userProfileBb);

                                return result.IsError ? Error.Failure(description: String.Concat(result.Errors.Select(e => e.Description))) : new Success();
                            }
                        );
               
                        (sender as ContextoDeEvento)?.CompletarTarea(
                            result.IsError
                                ? $"[{result.FirstError.Description}]"
                                : null
                        );
                    },
                typeof(EventArgsDalrazoUserProfileUpdatedData)
            );
        }
        catch (Exception e)
        {
            // Startup errors are written to the console and rethrown.
            Console.WriteLine(e + "Error al iniciar el SincronizadorDeDalrazoUserProfileUpdated");
            throw;
        }
    }
}
