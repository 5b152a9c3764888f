/*
 * Declares the data operations on scopes: a composable query plus existence, read, create, update
 * and removal by string id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de Scopes.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioScopes<TUser> where TUser : User<TUser>
{
    IQueryable<Scope<TUser>> GetScopes();

    Task<bool> ExistScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<Scope<TUser>?> GetScopeAsync(string id, CancellationToken cancellationToken = default);

    Task<Scope<TUser>> CreateScopeAsync(Scope<TUser> scope, CancellationToken cancellationToken = default);

    Task<Scope<TUser>> UpdateScopeAsync(Scope<TUser> scope, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removal takes only the id and returns a nullable scope, so the caller must handle a null
    /// result.
    /// </summary>
    Task<Scope<TUser>?> RemoveScopeAsync(string id, CancellationToken cancellationToken = default);
}
