using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;

using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Implementación genérica de un servicio que administra una caché en memoria.
/// </summary>
public class ServicioCachePayloadOData : IServicioCachePayloadOData, ILoggable
{

  // Dependencias injectadas:

  private readonly IMemoryCache _cache;
  private readonly IHttpContextAccessor _httpContextAccessor;



  /// <inheritdoc />
  public IServicioLogs Logs { get; }



  /// <summary>
  /// Crea una nueva instancia de <see cref="ServicioCachePayloadOData"/>.
  /// </summary>
  /// <param name="cache">Caché en memoria a utilizar.</param>
  /// <param name="httpContextAccessor">Acceso al contexto HTTP actual.</param>
  /// <param name="logs">Servicio de logs a utilizar.</param>
  public ServicioCachePayloadOData(
      IMemoryCache cache,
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
      string clave,
      CancellationToken cancellationToken
  )
  {
    // no-cache and no-store both skip the read, so the client always gets a fresh response.
    if (TieneNoCacheONoStore())
    {
      return Task.FromResult<PayloadCacheado?>(null);
    }

    if (_cache.TryGetValue<PayloadCacheado>(clave, out var payload))
    {
      return Task.FromResult<PayloadCacheado?>(payload);
    }

    return Task.FromResult<PayloadCacheado?>(null);
  }



  /// <inheritdoc />
  public Task GuardarPayloadAsync(
      string clave,
      PayloadCacheado payload,
      TimeSpan ttl,
      CancellationToken cancellationToken
  )
  {
    // Only no-store blocks saving; with no-cache the fresh response is still stored for later
    // requests.
    if (TieneNoStore())
    {
      return Task.CompletedTask;
    }

    // Absolute expiry means reads do not extend the lifetime.
    var cacheOptions = new MemoryCacheEntryOptions()
        .SetAbsoluteExpiration(ttl);

    _cache.Set(clave, payload, cacheOptions);

    return Task.CompletedTask;
  }



  /// <inheritdoc />
  public Task SetCacheHeadersAsync(TimeSpan ttl, CancellationToken cancellationToken)
  {
    if (TieneNoCacheONoStore())
    {
      return Task.CompletedTask;
    }

    // Rounded to whole seconds for max-age; a one-minute ttl yields "max-age=60".
    var seconds = Convert.ToInt64(ttl.TotalSeconds);
    // "private" keeps shared proxies from storing per-user responses.
    _httpContextAccessor.HttpContext?.Response?.Headers?.Append("Cache-Control", $"private, max-age={seconds}");

    return Task.CompletedTask;
  }



  /// <inheritdoc />
  public Task InvalidarAsync(string clave, CancellationToken cancellationToken)
  {
    _cache.Remove(clave);

    return Task.CompletedTask;
  }


  /// <summary>
  /// Convenience: detect common cache-related headers (optional).
  /// </summary>
  private bool TieneNoCacheONoStore()
  {
    // Without an HTTP context the string is null and the check returns false.
    var cacheControl = _httpContextAccessor.HttpContext?.Request.Headers["Cache-Control"].ToString();

    // A plain substring test, so any directive containing these words also matches.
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
}
