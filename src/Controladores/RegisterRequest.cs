using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de registro de usuario.
/// </summary>
[SwaggerSchema(Description = "Petición de registro de usuario.")]
public sealed class RegisterRequest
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
    /// Nombre del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Nombre del usuario.")]
    public required string Name { get; init; }
}
