/*
 * Declares the data operations on users. Create and update are each overloaded to also take a
 * password alongside the user.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de Users.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioUsers<TUser> where TUser : User<TUser>
{
    IQueryable<TUser> GetUsers();

    Task<bool> ExistUserAsync(string id, CancellationToken cancellationToken = default);

    Task<TUser?> GetUserAsync(string id, CancellationToken cancellationToken = default);

    Task<TUser> CreateUserAsync(TUser user, CancellationToken cancellationToken = default);

    Task<TUser> UpdateUserAsync(TUser user, CancellationToken cancellationToken = default);

    Task<TUser?> RemoveUserAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Has the same name as the create above and is told apart from it by the extra password
    /// argument.
    /// </summary>
    Task<TUser> CreateUserAsync(
        TUser user,
        string password,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This update overload also carries a password string with the user.
    /// </summary>
    Task<TUser> UpdateUserAsync(
        TUser user,
        string password,
        CancellationToken cancellationToken = default);
}
