/*
 * Declares the data operations on role scopes: a query, an existence check, a read by id, create,
 * update and removal. The cancellation tokens default to none.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de RoleScopes.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioRoleScopes<TUser> where TUser : User<TUser>
{
    IQueryable<RoleScope<TUser>> GetRoleScopes();

    Task<bool> ExistRoleScopeAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must check for null before using the role scope.
    /// </summary>
    Task<RoleScope<TUser>?> GetRoleScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<RoleScope<TUser>> CreateRoleScopeAsync(RoleScope<TUser> roleScope, CancellationToken cancellationToken = default);

    Task<RoleScope<TUser>> UpdateRoleScopeAsync(RoleScope<TUser> roleScope, CancellationToken cancellationToken = default);

    Task<RoleScope<TUser>?> RemoveRoleScopeAsync(string id, CancellationToken cancellationToken = default);
}
