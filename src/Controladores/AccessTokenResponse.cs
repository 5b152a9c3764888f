using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Respuesta de token de acceso.
/// </summary>
[SwaggerSchema(Description = "Respuesta de token de acceso.")]
public sealed class AccessTokenResponse
{
    /// <summary>
    /// Token de acceso.
    /// </summary>
    [SwaggerSchema(Description = "Token de acceso.")]
    public required string AccessToken { get; init; }

    /// <summary>
    /// Número de segundos tras los que expira el token.
    /// </summary>
    [SwaggerSchema(Description = "Número de segundos tras los que expira el token.")]
    public required long ExpiresIn { get; init; }

    /// <summary>
    /// Token de refresco.
    /// </summary>
    [SwaggerSchema(Description = "Token de refresco.")]
    public required string RefreshToken { get; init; }

    /// <summary>
    /// Tipo de token.
    /// </summary>
    [SwaggerSchema(Description = "Tipo de token.")]
    public string TokenType { get; } = "Bearer";
}
