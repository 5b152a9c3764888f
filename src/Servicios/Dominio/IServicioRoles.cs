/*
 * Declares the data operations on roles for a user type that must derive from User of itself.
 * Roles are keyed by string ids.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de Roles.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioRoles<TUser> where TUser : User<TUser>
{
    IQueryable<Role<TUser>> GetRoles();

    /// <summary>
    /// Answers whether the id exists, as a bool, without returning the role.
    /// </summary>
    Task<bool> ExistRoleAsync(string id, CancellationToken cancellationToken = default);

    Task<Role<TUser>?> GetRoleAsync(string id, CancellationToken cancellationToken = default);

    Task<Role<TUser>> CreateRoleAsync(Role<TUser> role, CancellationToken cancellationToken = default);

    Task<Role<TUser>> UpdateRoleAsync(Role<TUser> role, CancellationToken cancellationToken = default);

    Task<Role<TUser>?> RemoveRoleAsync(string id, CancellationToken cancellationToken = default);
}
