/*
 * Republishes local profile changes as the UserProfileUpdated event, but only when not acting as
 * the directory; in the directory no subscription is made and ExecuteAsync returns at once. Each
 * received profile goes through two stages: PublicarAsync first yields an ErrorOr wrapping a task,
 * and awaiting that task yields a second ErrorOr. Errors from either stage reach the sender
 * through the event context as descriptions joined by ", " in brackets, and success completes it
 * with null.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos.EventArgs;
using Dalrazo.OData.Eventos;
using ErrorOr;


namespace Dalrazo.Identity.Servicios.EventListeners.Internos;

/// <summary>
/// Listener que publica el evento DalrazoUserProfileUpdated para que sea consumido (escuchado) por aplicaciones externas a Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class PublicadorDeDalrazoUserProfileUpdated<TUser> : BackgroundService
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Publishes profile changes as DalrazoUserProfileUpdated; only the profile is sent as
    /// payload, not the role.
    /// </summary>
    private readonly IPublicadorEventos _publicadorNotificaciones;
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;

    public PublicadorDeDalrazoUserProfileUpdated(
        IPublicadorEventos p_publicadorNotificaciones,
        IOptions<OpcionesDeEventosDalrazoIdentity> p_opcionesIdentity
    )
    {
        _publicadorNotificaciones = p_publicadorNotificaciones;
        _opciones = p_opcionesIdentity;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Only outside the directory does the profile need sending on to other applications.
            if (!_opciones.Value.EsDalrazoIdentity)
            {
                await _publicadorNotificaciones.Suscribe<Role<TUser>, PerfilUsuario<TUser>>(
                    async (sender, role, userProfile) => 
                    {
                        // First stage: an error here means nothing was sent, and the else branch
                        // below reports it.
                        ErrorOr<Task> r = await _publicadorNotificaciones.PublicarAsync(
                            EventoDeDalrazoIdentity.UserProfileUpdated,
                            payload: userProfile,
                            token: stoppingToken
                        );
                        if (!r.IsError)
                        {
                            // Second stage: the tuple of tasks inside a successful result is not
                            // awaited here; only the error state is reported.
                            ErrorOr<(Task, Task?)> result = await r.Value;
                            (sender as ContextoDeEvento)?.CompletarTarea(result.IsError
                                ? $"[{String.Join(", ", result.Errors.Select(e => e.Description))}]"
                                : null
                            );
                        }
                        else
                        {
                            (sender as ContextoDeEvento)?.CompletarTarea($"[{String.Join(", ", r.Errors.Select(e => e.Description))}]");
                        }

                    },
                    typeof(EventArgs)
                );
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e + "Error al iniciar el PublicadorDeDalrazoUserProfileUpdated");
            // Rethrown so that a failed subscription stops the service instead of leaving it
            // running without a listener.
            throw;
        }
    }
}
