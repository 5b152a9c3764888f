/*
 * Declares the data operations on user scopes: a composable query plus existence, read, create,
 * update and removal by string id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de UserScopes.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioUserScopes<TUser> where TUser : User<TUser>
{
    IQueryable<UserScope<TUser>> GetUserScopes();

    Task<bool> ExistUserScopeAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both the read and the removal return a nullable user scope, which callers must check before
    /// use.
    /// </summary>
    Task<UserScope<TUser>?> GetUserScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<UserScope<TUser>> CreateUserScopeAsync(UserScope<TUser> userScope, CancellationToken cancellationToken = default);

    Task<UserScope<TUser>> UpdateUserScopeAsync(UserScope<TUser> userScope, CancellationToken cancellationToken = default);

    Task<UserScope<TUser>?> RemoveUserScopeAsync(string id, CancellationToken cancellationToken = default);
}
