using System.Runtime.Serialization;

namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Gender
/// </summary>
public enum Gender
{
    /// <summary>
    /// Gender: Male
    /// </summary>
    [EnumMember(Value = nameof(Male))]
    Male,

    /// <summary>
    /// Gender: Female
    /// </summary>
    [EnumMember(Value = nameof(Female))]
    Female,

    /// <summary>
    /// Gender: Other
    /// </summary>
    [EnumMember(Value = nameof(Other))]
    Other
}
