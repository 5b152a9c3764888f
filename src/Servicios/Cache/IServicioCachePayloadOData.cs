using Dalrazo.Mvc.Servicios;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Contrato de bajo nivel para cachear el payload completo de respuestas de lectura
/// (<c>IQueryable&lt;T&gt;</c>) de los endpoints OData. Opera sobre claves string y
/// payloads cacheados.
/// </summary>
public interface IServicioCachePayloadOData : ILoggable
{
    /// <summary>
    /// Obtiene el payload cacheado para la clave indicada.
    /// </summary>
    Task<PayloadCacheado?> ObtenerPayloadAsync(string clave, CancellationToken cancellationToken);

    /// <summary>
    /// Guarda el payload para la clave indicada con una duración.
    /// </summary>
    Task GuardarPayloadAsync(string clave, PayloadCacheado payload, TimeSpan ttl, CancellationToken cancellationToken);

    /// <summary>
    /// Invalida la entrada correspondiente a la clave indicada.
    /// </summary>
    Task InvalidarAsync(string clave, CancellationToken cancellationToken);

    /// <summary>
    /// Emite los headers de caché derivados de <paramref name="ttl"/>.
    /// </summary>
    Task SetCacheHeadersAsync(TimeSpan ttl, CancellationToken cancellationToken);
}
