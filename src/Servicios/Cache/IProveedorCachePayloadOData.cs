using Microsoft.AspNetCore.Http;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Contrato del proveedor de caché de payloads OData: decide por request si aplica la caché
/// y gestiona la lectura, el guardado y los headers de la respuesta.
/// </summary>
public interface IProveedorCachePayloadOData
{
    /// <summary>
    /// Servicio de logs.
    /// </summary>
    IServicioLogs Logs { get; }

    /// <summary>
    /// ¿La request actual debe operar sobre la caché? Decide caller-side por el HttpContext.
    /// </summary>
    bool DebeAplicar(HttpContext httpContext);

    /// <summary>
    /// Obtiene el payload cacheado de la request actual.
    /// </summary>
    Task<PayloadCacheado?> ObtenerAsync(HttpContext httpContext, CancellationToken cancellationToken);

    /// <summary>
    /// Guarda el payload en caché.
    /// </summary>
    Task GuardarAsync(HttpContext httpContext, PayloadCacheado payload, CancellationToken cancellationToken);

    /// <summary>
    /// Adjunta a la respuesta los headers de caché.
    /// </summary>
    Task SetCacheHeadersAsync(HttpContext httpContext, CancellationToken cancellationToken);
}
