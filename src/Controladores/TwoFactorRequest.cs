using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Petición de segundo factor de autenticación del usuario.
/// </summary>
[SwaggerSchema(Description = "Petición de segundo factor de autenticación del usuario.")]
public sealed class TwoFactorRequest
{
    /// <summary>
    /// Indicador para habilitar o deshabilitar el segundo factor de autenticación del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Indicador para habilitar o deshabilitar el segundo factor de autenticación del usuario.")]
    public bool? Enable { get; init; }

    /// <summary>
    /// Código de segundo factor de autenticación del usuario necesario para habilitarlo.
    /// </summary>
    [SwaggerSchema(Description = "Código de segundo factor de autenticación del usuario necesario para habilitarlo.")]
    public string? TwoFactorCode { get; init; }

    /// <summary>
    /// Indicador para restaurar las claves compartidas del segundo factor de autenticación del usuario.
    /// Esto deshabilita el segundo factor.
    /// </summary>
    [SwaggerSchema(Description = "Indicador para restaurar las claves compartidas del segundo factor de autenticación del usuario. Esto deshabilita el segundo factor.")]
    public bool ResetSharedKey { get; init; }

    /// <summary>
    /// Indicador para restaurar los códigos de recuperación del segundo factor de autenticación del usuario.
    /// </summary>
    [SwaggerSchema(Description = "Indicador para restaurar los códigos de recuperación del segundo factor de autenticación del usuario.")]
    public bool ResetRecoveryCodes { get; init; }
}
