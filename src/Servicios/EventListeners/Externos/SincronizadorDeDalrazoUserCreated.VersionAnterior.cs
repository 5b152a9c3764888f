using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos.EventArgs;
using Dalrazo.OData.Eventos;


namespace Dalrazo.Identity.Servicios.EventListeners.Externos;

/// <summary>
/// Listener que sincroniza el evento proveniente de DalrazoUserCreated (Identity externo)
/// y crea un usuario en el Identity propio de Dalrazo.
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class SincronizadorDeDalrazoUserCreated<TUser> : BackgroundService
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Background service that turns each DalrazoUserCreated event into a local user create, or an
    /// update when acting as the directory.
    /// </summary>
    private readonly IPublicadorEventos _publicadorNotificaciones;
    private readonly IOptions<OpcionesDeEventosDalrazoIdentity> _opciones;
    private readonly IdentityOptions _opcionesIdentity;
    private readonly IUserStore<TUser> _userStore;

    public SincronizadorDeDalrazoUserCreated(
        IPublicadorEventos p_publicadorNotificaciones,
        IOptions<OpcionesDeEventosDalrazoIdentity> p_opciones,
        IOptions<IdentityOptions> p_opcionesIdentity,
        IUserStore<TUser> p_userStore
    )
    {
        _publicadorNotificaciones = p_publicadorNotificaciones;
        _opciones = p_opciones;
        _opcionesIdentity = p_opcionesIdentity.Value;
        _userStore = p_userStore;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Suscribe is awaited once; the work then happens inside the callback per event. A
            // failure while subscribing is written to the console and rethrown.
            await _publicadorNotificaciones.Suscribe<TUser>(
                !_opciones.Value.EsDalrazoIdentity
                    ? async (sender, user) => 
                    {
                        // Off the directory, the user is created. Acting as the directory, the
                        // user it already holds is updated.
                        IdentityResult result = await _userStore.CreateAsync(user, stoppingToken);
                        (sender as ContextoDeEvento)?.CompletarTarea(
                            !result.Succeeded
                                ? $"[{String.Join(", ", result.Errors.Select(e => e.Description))}]"
                                : null
                        );
                    }
                    : async (sender, user) => 
                    {
                        IdentityResult result = await _userStore.UpdateAsync(user, stoppingToken);
                        (sender as ContextoDeEvento)?.CompletarTarea(
                            !result.Succeeded
                                ? $"[{String.Join(", ", result.Errors.Select(e => e.Description))}]"
                                : null
                        );
                    },
                typeof(EventArgsDalrazoUserCreatedData)
            );
        }
        catch (Exception e)
        {
            // Rethrown, so a service without its subscription does not pass for a running one.
            Console.WriteLine(e + "Error al iniciar el SincronizadorDeDalrazoUserCreated");
            throw;
        }
    }
}
