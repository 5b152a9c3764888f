/*
 * Contract for asynchronously fetching the current user's roles and permissions, with
 * cancellation.
 */
namespace Dalrazo.Identity.Autorizacion;

public interface IServicioPermisosUsuario
{
    Task<Roles> GetRolesUsuarioAsync(CancellationToken cancellationToken = default);
    Task<Permisos> GetPermisosUsuarioAsync(CancellationToken cancellationToken = default);
}
