using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Usuario de proveedor de identidad externo.
    /// </summary>
    [SwaggerSchema(Description = "Usuario de proveedor de identidad externo.")]
    public class CuentaExterna<TUsuario> where TUsuario : Usuario<TUsuario>
    {

        /// <summary>
        /// Identificador del usuario local asociado al usuario de proveedor de identidad externo.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario local asociado al usuario de proveedor de identidad externo.")]
        public virtual required string IdUsuario { get; set; }

        /// <summary>
        /// Identificador del proveedor de identidad externo.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del proveedor de identidad externo.")]
        public virtual required string IdProveedor { get; set; }

        /// <summary>
        /// Nombre del proveedor de identidad externo.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Nombre del proveedor de identidad externo.")]
        public virtual string? NombreProveedor { get; set; }

        /// <summary>
        /// Identificador del usuario de proveedor de identidad externo.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario de proveedor de identidad externo.")]
        public virtual required string IdUsuarioProveedor { get; set; }
    }
}
