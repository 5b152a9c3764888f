/*
 * Upserts a local user for each user-updated event: if no stored user has the event's Id it is
 * created, otherwise it is updated, both through the user store with the service's stopping token.
 * The sender is then told the outcome through the event context, null on success or the Identity
 * error descriptions joined by ", " in brackets. EsDalrazoIdentity picks which of two callbacks is
 * registered. They differ only in the token handed to the existence check. A failure while
 * subscribing is logged to the console and rethrown.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos.EventArgs;
using Dalrazo.OData.Eventos;
using Dalrazo.Identity.Servicios.Dominio;


namespace Dalrazo.Identity.Servicios.EventListeners.Externos;

/// <summary>
/// Listener que sincroniza el evento proveniente de DalrazoUserUpdated (Identity externo)
/// y actualiza o crea un usuario en el Identity propio de Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class SincronizadorDeDalrazoUserUpdated<TUser> : BackgroundService
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Upserts the local user for each DalrazoUserUpdated event, creating it when the id is
    /// unknown.
    /// </summary>
    private readonly IPublicadorEventos _publicadorNotificaciones;
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;
    private readonly IdentityOptions _opcionesIdentity;
    private readonly IUserStore<TUser> _userStore;
    private readonly IServicioUsers<TUser> _servicioUsers;

    public SincronizadorDeDalrazoUserUpdated(
        IPublicadorEventos p_publicadorNotificaciones,
        IOptions<OpcionesDeEventosDalrazoIdentity> p_opciones,
        IOptions<IdentityOptions> p_opcionesIdentity,
        IUserStore<TUser> p_userStore,
        IServicioUsers<TUser> p_servicioUsers
    )
    {
        _publicadorNotificaciones = p_publicadorNotificaciones;
        _opciones = p_opciones;
        _opcionesIdentity = p_opcionesIdentity.Value;
        _userStore = p_userStore;
        _servicioUsers = p_servicioUsers;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The option is read once when subscribing, so the branch cannot change while the
            // service runs.
            await _publicadorNotificaciones.Suscribe<TUser>(
                _opciones.Value.EsDalrazoIdentity
                    ? async (sender, user) => 
                    {
                        // For example, a failed create with errors "Name taken" and "Bad email"
                        // completes the event with "[Name taken, Bad email]".
                        IdentityResult result;
                        // CancellationToken.None keeps the existence check from being cut short at
                        // shutdown, while the create or update below still receives stoppingToken.
                        if (!await _servicioUsers.AnyAsync(u => u.Id == user.Id, p_cancellationToken: CancellationToken.None))
                        {
                            // An Id not yet stored means the user arrives here for the first time,
                            // so it is inserted with the event's values as they come.
                            result = await _userStore.CreateAsync(user, stoppingToken);
                        }
                        else
                        {
                            result = await _userStore.UpdateAsync(user, stoppingToken);
                        }

                        (sender as ContextoDeEvento)?.CompletarTarea(
                            !result.Succeeded
                                ? $"[{String.Join(", ", result.Errors.Select(e => e.Description))}]"
                                : null
                        );
                    }
                    : async (sender, user) => 
                    {
                        IdentityResult result;
                        // No token is passed to the existence check in this branch.
                        if (!await _servicioUsers.AnyAsync(u => u.Id == user.Id))
                        {
                            result = await _userStore.CreateAsync(user, stoppingToken);
                        }
                        else
                        {
                            result = await _userStore.UpdateAsync(user, stoppingToken);
                        }

                        (sender as ContextoDeEvento)?.CompletarTarea(
                            !result.Succeeded
                                ? $"[{String.Join(", ", result.Errors.Select(e => e.Description))}]"
                                : null
                        );
                    },
                typeof(EventArgsDalrazoUserUpdatedData)
            );
        }
        catch (Exception e)
        {
            // Rethrown, so a failed subscription does not leave the service running without a listener.
            Console.WriteLine(e + "Error al iniciar el SincronizadorDeDalrazoUserUpdated");
            throw;
        }
    }
}
