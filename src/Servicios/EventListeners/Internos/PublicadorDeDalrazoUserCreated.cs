using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos.EventArgs;
using Dalrazo.OData.Eventos;
using ErrorOr;


namespace Dalrazo.Identity.Servicios.EventListeners.Internos;

/// <summary>
/// Listener que publica el evento DalrazoUserCreated para que sea consumido (escuchado) por aplicaciones externas a Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class PublicadorDeDalrazoUserCreated<TUser> : BackgroundService
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Re-publishes local user creation as the DalrazoUserCreated event, only when this instance
    /// is not the directory itself.
    /// </summary>
    private readonly IPublicadorEventos _publicadorNotificaciones;
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;

    public PublicadorDeDalrazoUserCreated(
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
            // Prevents the directory from publishing events it receives back to itself, which
            // would loop.
            if (!_opciones.Value.EsDalrazoIdentity)
            {
                await _publicadorNotificaciones.Suscribe<User<TUser>>(
                    async (sender, user) => 
                    {
                        // PublicarAsync returns a task wrapped in ErrorOr; awaiting r.Value waits
                        // for delivery and its result.
                        ErrorOr<Task> r = await _publicadorNotificaciones.PublicarAsync(
                            EventoDeDalrazoIdentity.UserCreated,
                            payload: user,
                            token: stoppingToken
                        );
                        if (!r.IsError)
                        {
                            // The error string is bracketed and comma-joined, e.g. "[a, b]"; null
                            // means success.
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
            Console.WriteLine(e + "Error al iniciar el PublicadorDeDalrazoUserCreated");
        }
    }
}
