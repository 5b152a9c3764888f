using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

using Microsoft.AspNetCore.Http;

using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Implementación específica que delega a la caché genérica y aplica TTL corto y headers.
/// </summary>
public class ServicioCacheUsuarios : IServicioCacheUsuarios, ILoggable
{
  /// <summary>
  /// Static, so the index of keys per user is shared by every instance for the life of the process.
  /// </summary>
  private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _clavesPorUsuario = new();
  /// <summary>
  /// This ttl drives both the memory-cache expiry and the max-age header, keeping them equal.
  /// </summary>
  private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(1);

  // Dependencias inyectada:
  private readonly IServicioCachePayloadOData _cache;
  private readonly IHttpContextAccessor _httpContextAccessor;

  /// <inheritdoc />
  public IServicioLogs Logs { get; }

  /// <summary>Crea una nueva instancia de la clase.</summary>
  public ServicioCacheUsuarios(
      IServicioCachePayloadOData cache,
      IHttpContextAccessor httpContextAccessor,
      IServicioLogs logs
  )
  {
    _cache = cache;
    _httpContextAccessor = httpContextAccessor;
    Logs = logs;
  }



  /// <inheritdoc />
  public Task<PayloadCacheado?> ObtenerPayloadAsync(
      string userId,
      string queryOdata,
      CancellationToken cancellationToken
  )
  {
    // The same header check runs again in the generic cache; this early exit just skips building
    // the key.
    if (TieneNoCacheONoStore())
    {
      return Task.FromResult<PayloadCacheado?>(null);
    }

    var clave = GenerarClave(userId, queryOdata);

    return _cache.ObtenerPayloadAsync(clave, cancellationToken);
  }



  /// <inheritdoc />
  public async Task GuardarPayloadAsync(
      string userId,
      string queryOdata,
      PayloadCacheado payload,
      CancellationToken cancellationToken
  )
  {
    if (TieneNoStore())
    {
      return;
    }

    var clave = GenerarClave(userId, queryOdata);
    // The key is indexed only after the save, and even if the generic cache skipped storing it;
    // invalidating such a key is harmless.
    await _cache.GuardarPayloadAsync(clave, payload, DefaultTtl, cancellationToken);

    IndexarClave(userId, clave);
  }



  /// <inheritdoc />
  public Task SetCacheHeadersAsync(CancellationToken cancellationToken)
      => _cache.SetCacheHeadersAsync(DefaultTtl, cancellationToken);



  /// <inheritdoc />
  public async Task InvalidarUsuarioAsync(string userId, CancellationToken cancellationToken)
  {
    // Removing the bag before invalidating means keys saved concurrently start a new bag and are
    // not lost in the loop.
    if (_clavesPorUsuario.TryRemove(userId, out var bag))
    {
      foreach (var clave in bag.Keys)
      {
        await _cache.InvalidarAsync(clave, cancellationToken);
      }
    }
  }



  /// <inheritdoc />
  public async Task InvalidarTodosAsync(CancellationToken cancellationToken)
  {
    // Keys enumeration is a snapshot-safe read of the concurrent dictionary, so removals during
    // the loop do not throw.
    foreach (var userId in _clavesPorUsuario.Keys)
    {
      await InvalidarUsuarioAsync(userId, cancellationToken).ConfigureAwait(false);
    }
  }



  /// <summary>
  /// Registra la clave de caché entre las claves del usuario.
  /// </summary>
  /// <param name="userId">Identificador del usuario.</param>
  /// <param name="clave">Clave de caché a registrar.</param>
  private void IndexarClave(string userId, string clave)
  {
    // Each key is recorded once, however many times the same query is saved.
    var bag = _clavesPorUsuario.GetOrAdd(userId, _ => new());
    bag.TryAdd(clave, 0);
  }


  /// <summary>
  /// Convenience: detect common cache-related headers (optional).
  /// </summary>
  private bool TieneNoCacheONoStore()
  {
    var cacheControl = _httpContextAccessor.HttpContext?.Request.Headers["Cache-Control"].ToString();

    return !string.IsNullOrEmpty(cacheControl) && (cacheControl.Contains("no-cache", StringComparison.OrdinalIgnoreCase) || cacheControl.Contains("no-store", StringComparison.OrdinalIgnoreCase));
  }



  /// <summary>
  /// Convenience: detect common cache-related headers (optional).
  /// </summary>
  private bool TieneNoStore()
  {
    var cacheControl = _httpContextAccessor.HttpContext?.Request.Headers["Cache-Control"].ToString();

    return !string.IsNullOrEmpty(cacheControl) && cacheControl.Contains("no-store", StringComparison.OrdinalIgnoreCase);
  }



  /// <summary>
  /// Centraliza generación de claves para que sea consistente.
  /// </summary>
  /// <param name="userId">Identificador del usuario.</param>
  /// <param name="queryOdata">Query OData de la petición.</param>
  /// <returns>Clave de caché del usuario para la query.</returns>
  private static string GenerarClave(string userId, string queryOdata)
  {
    return ConstantesIdentity.Cache.KeyUsuario(userId, queryOdata);
  }
}
