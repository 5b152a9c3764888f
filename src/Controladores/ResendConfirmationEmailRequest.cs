using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de reenvío de email de confirmación.
/// </summary>
[SwaggerSchema(Description = "Petición de reenvío de email de confirmación.")]
public sealed class ResendConfirmationEmailRequest
{
    /// <summary>
    /// Email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Email del usuario.")]
    public required string Email { get; init; }
}
