/*
 * Declares the data operations on user logins: a query, existence check, read, create and removal
 * by id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de UserLogins.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioUserLogins<TUser> where TUser : User<TUser>
{
    IQueryable<UserLogin<TUser>> GetUserLogins();

    Task<bool> ExistUserLoginAsync(string id, CancellationToken cancellationToken = default);

    Task<UserLogin<TUser>?> GetUserLoginAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The interface declares no update method, so through it a login can only be created or
    /// removed, not changed.
    /// </summary>
    Task<UserLogin<TUser>> CreateUserLoginAsync(UserLogin<TUser> userLogin, CancellationToken cancellationToken = default);

    Task<UserLogin<TUser>?> RemoveUserLoginAsync(string id, CancellationToken cancellationToken = default);
}
