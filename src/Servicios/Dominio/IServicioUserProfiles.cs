/*
 * Declares the data operations on user profiles: a query, existence check, read, update and
 * removal by id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de UserProfiles.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioUserProfiles<TUser> where TUser : User<TUser>
{
    IQueryable<UserProfile<TUser>> GetUserProfiles();

    Task<bool> ExistUserProfileAsync(string id, CancellationToken cancellationToken = default);

    Task<UserProfile<TUser>?> GetUserProfileAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The interface declares no create method, so through it a profile can be read, updated or
    /// removed but not added.
    /// </summary>
    Task<UserProfile<TUser>> UpdateUserProfileAsync(UserProfile<TUser> userProfile, CancellationToken cancellationToken = default);

    Task<UserProfile<TUser>?> RemoveUserProfileAsync(string id, CancellationToken cancellationToken = default);
}
