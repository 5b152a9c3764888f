using Dalrazo.Mvc.Servicios;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Contrato de caché para usuarios. Cachea el payload de queries de lectura por usuario
/// y permite invalidar las entradas de un usuario o de todos.
/// </summary>
public interface IServicioCacheUsuarios : ILoggable
{
    /// <summary>
    /// Entries are keyed by user id and OData query text together; null when nothing is cached.
    /// </summary>
    Task<PayloadCacheado?> ObtenerPayloadAsync(string userId, string queryOdata, CancellationToken cancellationToken);
    Task GuardarPayloadAsync(string userId, string queryOdata, PayloadCacheado payload, CancellationToken cancellationToken);
    /// <summary>
    /// Drops every cached query of one user.
    /// </summary>
    Task InvalidarUsuarioAsync(string userId, CancellationToken cancellationToken);
    /// <summary>
    /// Drops cached entries of all users.
    /// </summary>
    Task InvalidarTodosAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Emits cache headers on the current response.
    /// </summary>
    Task SetCacheHeadersAsync(CancellationToken cancellationToken);
}
