using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de confirmación de email.
/// </summary>
[SwaggerSchema(Description = "Petición de confirmación de email.")]
public class ConfirmEmailRequest
{
    /// <summary>
    /// Identificador del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Identificador del usuario.")]
    public required string UserId { get; init; }

    /// <summary>
    /// Codigo de confirmación enviado al email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Codigo de confirmación enviado al email del usuario.")]
    public required string Code { get; init; }

    /// <summary>
    /// Nuevo email del usuario. Solo en caso de cambio de email.
    /// </summary>
    [SwaggerSchema(Description = "Nuevo email del usuario. Solo en caso de cambio de email.")]
    public string? ChangedEmail { get; init; }
}
