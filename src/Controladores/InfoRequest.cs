using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de cambio de información del usuario.
/// </summary>
[SwaggerSchema(Description = "Petición de cambio de información del usuario.")]
public sealed class InfoRequest
{
    /// <summary>
    /// Nuevo nombre del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Nuevo nombre del usuario.")]
    public string? NewUserName { get; init; }

    /// <summary>
    /// Nuevo email del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Nuevo email del usuario.")]
    public string? NewEmail { get; init; }

    /// <summary>
    /// Nueva contraseña del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Nueva contraseña del usuario.")]
    public string? NewPassword { get; init; }

    /// <summary>
    /// Contraseña actual del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Contraseña actual del usuario.")]
    public string? OldPassword { get; init; }
}
