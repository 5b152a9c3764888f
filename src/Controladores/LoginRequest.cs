using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de autencicación de usuario.
/// </summary>
[SwaggerSchema(Description = "Petición de autencicación de usuario.")]
public sealed class LoginRequest
{
    /// <summary>
    /// Email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Email del usuario.")]
    public required string Email { get; init; }

    /// <summary>
    /// Contraseña del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Contraseña del usuario.")]
    public required string Password { get; init; }

    /// <summary>
    /// Código de segundo factor de autenticación.
    /// </summary>
    [SwaggerSchema(Description = "Código de segundo factor de autenticación.")]
    public string? TwoFactorCode { get; init; }

    /// <summary>
    /// Código de recuperación del segundo factor de autenticación.
    /// </summary>
    [SwaggerSchema(Description = "Código de recuperación del segundo factor de autenticación.")]
    public string? TwoFactorRecoveryCode { get; init; }
}
