using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de recuperación de contraseña.
/// </summary>
[SwaggerSchema(Description = "Petición de recuperación de contraseña.")]
public sealed class ForgotPasswordRequest
{
    /// <summary>
    /// Email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Email del usuario.")]
    public required string Email { get; init; }
}
