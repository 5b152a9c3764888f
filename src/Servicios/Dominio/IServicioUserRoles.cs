/*
 * Declares the data operations on user roles: a query, existence check, read, create and removal
 * by id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de UserRoles.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioUserRoles<TUser> where TUser : User<TUser>
{
    IQueryable<UserRole<TUser>> GetUserRoles();

    Task<bool> ExistUserRoleAsync(string id, CancellationToken cancellationToken = default);

    Task<UserRole<TUser>?> GetUserRoleAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// No update is declared, so through this interface a user role can only be created or removed.
    /// </summary>
    Task<UserRole<TUser>> CreateUserRoleAsync(UserRole<TUser> userRole, CancellationToken cancellationToken = default);

    Task<UserRole<TUser>?> RemoveUserRoleAsync(string id, CancellationToken cancellationToken = default);
}
