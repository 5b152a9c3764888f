using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de restauración de contraseña.
/// </summary>
[SwaggerSchema(Description = "Petición de restauración de contraseña.")]
public sealed class ResetPasswordRequest
{
    /// <summary>
    /// Email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Email del usuario.")]
    public required string Email { get; init; }

    /// <summary>
    /// Código de restauración enviado al email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Código de restauración enviado al email del usuario.")]
    public required string ResetCode { get; init; }

    /// <summary>
    /// Nueva contraseña del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Nueva contraseña del usuario.")]
    public required string NewPassword { get; init; }
}
