using System.Runtime.Serialization;

namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// AuditType
/// </summary>
public enum AuditType
{
    /// <summary>
    /// Audit type: Create
    /// </summary>
    [EnumMember(Value = nameof(Create))]
    Create,

    /// <summary>
    /// Audit type: Update
    /// </summary>
    [EnumMember(Value = nameof(Update))]
    Update,

    /// <summary>
    /// Audit type: Delete
    /// </summary>
    [EnumMember(Value = nameof(Delete))]
    Delete
}
