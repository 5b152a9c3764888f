using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos;

/// <summary>
/// Tipo de acción auditada.
/// </summary>
[SwaggerSchema(Description = "Tipo de acción auditada.")]
public enum TipoAuditoria
{
    /// <summary>
    /// Creación
    /// </summary>
    Creacion,
    /// <summary>
    /// Modificación
    /// </summary>
    Modificacion,
    /// <summary>
    /// Eliminación
    /// </summary>
    Eliminacion
}
