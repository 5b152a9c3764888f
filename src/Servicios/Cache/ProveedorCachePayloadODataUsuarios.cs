using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Identity.Extensiones;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Proveedor de caché de payloads OData que guarda las respuestas por usuario autenticado.
/// </summary>
public sealed class ProveedorCachePayloadODataUsuarios : IProveedorCachePayloadOData
{

  // Dependencias inyectadas:

  private readonly IServicioCacheUsuarios _servicioCacheUsuarios;


  /// <summary>
  /// Crea una nueva instancia de la clase
  /// </summary>
  /// <param name="servicioCacheUsuarios">Servicio de caché por usuario al que se delega.</param>
  public ProveedorCachePayloadODataUsuarios(
      IServicioCacheUsuarios servicioCacheUsuarios
  )
  {
    // No null check is made, unlike the domain service.
    _servicioCacheUsuarios = servicioCacheUsuarios;
  }



  /// <inheritdoc />
  public IServicioLogs Logs => _servicioCacheUsuarios.Logs;



  /// <inheritdoc />
  public bool DebeAplicar(HttpContext httpContext)
      => !string.IsNullOrEmpty(httpContext.GetUserId());



  /// <inheritdoc />
  public Task<PayloadCacheado?> ObtenerAsync(HttpContext httpContext, CancellationToken cancellationToken)
  {
    // The null-forgiving operator relies on DebeAplicar having returned true for this context.
    var userId = httpContext.GetUserId()!;
    var clave = GenerarClaveQuery(httpContext.Request);

    return _servicioCacheUsuarios.ObtenerPayloadAsync(userId, clave, cancellationToken);
  }



  /// <inheritdoc />
  public Task GuardarAsync(HttpContext httpContext, PayloadCacheado payload, CancellationToken cancellationToken)
  {
    var userId = httpContext.GetUserId()!;
    var clave = GenerarClaveQuery(httpContext.Request);

    return _servicioCacheUsuarios.GuardarPayloadAsync(userId, clave, payload, cancellationToken);
  }



  /// <inheritdoc />
  public Task SetCacheHeadersAsync(HttpContext httpContext, CancellationToken cancellationToken) => _servicioCacheUsuarios.SetCacheHeadersAsync(cancellationToken);



  /// <summary>
  /// Método central de generación de claves para esta estrategia.
  /// En este caso generan una clave única limitada en lo razonable.
  /// </summary>
  /// <param name="request">Petición HTTP de la que se obtiene la clave.</param>
  /// <returns>Clave compuesta por la ruta, la query y la cabecera Accept.</returns>
  private static string GenerarClaveQuery(HttpRequest request)
  {
    // The query string already starts with "?", so the path and query join directly.
    var queryString = request.QueryString.HasValue ? request.QueryString.Value! : string.Empty;
    var accept = request.Headers.Accept.ToString();

    // Accept is part of the key so that the same URL requested in different formats keeps separate
    // entries; for example "/users?$top=5|accept=application/json".
    return $"{request.Path}{queryString}|accept={accept}";
  }
}
