/*
 * Declares the data operations on audit records for a user type: a composable query, an existence
 * check, a single read, create, update and removal, each keyed by a string id.
 */
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de Audits.
/// </summary>
/// <typeparam name="TUser">Tipo del Usuario.</typeparam>
public interface IServicioAudits<TUser> where TUser : User<TUser>
{
    /// <summary>
    /// Returns IQueryable, so callers can add filters and projections before the query is
    /// enumerated.
    /// </summary>
    IQueryable<Audit<TUser>> GetAudits();

    Task<bool> ExistAuditAsync(string id, CancellationToken cancellationToken = default);

    Task<Audit<TUser>?> GetAuditAsync(string id, CancellationToken cancellationToken = default);

    Task<Audit<TUser>> CreateAuditAsync(Audit<TUser> audit, CancellationToken cancellationToken = default);

    Task<Audit<TUser>> UpdateAuditAsync(Audit<TUser> audit, CancellationToken cancellationToken = default);

    Task<Audit<TUser>?> RemoveAuditAsync(string id, CancellationToken cancellationToken = default);
}
