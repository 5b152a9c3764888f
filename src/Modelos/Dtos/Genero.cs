using Swashbuckle.AspNetCore.Annotations;
using System.Runtime.Serialization;

namespace Dalrazo.Identity.Modelos.Dtos;

/// <summary>
/// Genero del usuario.
/// </summary>
[SwaggerSchema(Description = "Genero.")]
public enum Genero
{
    /// <summary>
    /// Hombre.
    /// </summary>
    [EnumMember(Value = nameof(Hombre))]
    Hombre,
    /// <summary>
    /// Mujer.
    /// </summary>
    [EnumMember(Value = nameof(Mujer))]
    Mujer,
    /// <summary>
    /// Otro.
    /// </summary>
    [EnumMember(Value = nameof(Otro))]
    Otro
}
