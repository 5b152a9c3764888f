using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de refresco de token.
/// </summary>
[SwaggerSchema(Description = "Petición de refresco de token.")]
public sealed class RefreshRequest
{
    /// <summary>
    /// Token de refresco.
    /// </summary>
    [SwaggerSchema(Description = "Token de refresco.")]
    public required string RefreshToken { get; init; }
}
