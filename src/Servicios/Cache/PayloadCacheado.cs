using System;

namespace Dalrazo.Identity.Servicios.Cache;

/// <summary>
/// Respuesta HTTP almacenada en caché.
/// </summary>
/// <param name="StatusCode">Código de estado de la respuesta.</param>
/// <param name="ContentType">Tipo de contenido de la respuesta.</param>
/// <param name="Body">Cuerpo de la respuesta.</param>
/// <param name="Guardado">Momento en que se guardó, para el header Age de las respuestas servidas desde la caché.</param>
public sealed record PayloadCacheado(
    Int32 StatusCode,
    String ContentType,
    String Body,
    DateTimeOffset? Guardado = null
);
