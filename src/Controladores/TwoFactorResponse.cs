using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Respuesta de segundo factor de autenticación del usuario.
/// </summary>
[SwaggerSchema(Description = "Respuesta de segundo factor de autenticación del usuario.")]
public sealed class TwoFactorResponse
{
    /// <summary>
    /// Clave compartida del segundo factor de autenticación del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Clave compartida del segundo factor de autenticación del usuario.")]
    public required string SharedKey { get; init; }

    /// <summary>
    /// Cantidad de códigos de recuperación disponibles del segundo factor de autenticación del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Cantidad de códigos de recuperación disponibles del segundo factor de autenticación del usuario.")]
    public required int RecoveryCodesLeft { get; init; }

    /// <summary>
    /// Códigos de recuperación del segundo factor de autenticación del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Códigos de recuperación del segundo factor de autenticación del usuario.")]
    public string[]? RecoveryCodes { get; init; }

    /// <summary>
    /// Indica si el segundo factor de autenticación del usuario está habilitado.
    /// </summary>
    [SwaggerSchema(Description = "Indica si el segundo factor de autenticación del usuario está habilitado.")]
    public required bool IsTwoFactorEnabled { get; init; }
}
