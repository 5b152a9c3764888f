/*
 * Pairs a user id with a role id; both must be set when the object is created.
 */
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos;

public class RolUsuario
{
    /// <summary>
    /// WriteOnly marks the property as request-only in the generated OpenAPI schema.
    /// </summary>
    [SwaggerSchema(WriteOnly = true)]
    public virtual required string UsuarioId { get; set; }

    [SwaggerSchema(WriteOnly = true)]
    public virtual required string RolId { get; set; }
}
