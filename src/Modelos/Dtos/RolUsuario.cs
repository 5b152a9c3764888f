using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Rol de usuario.
    /// </summary>
    [SwaggerSchema(Description = "Rol de usuario.")]
    public class RolUsuario<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Identificador del rol de usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del rol de usuario.")]
        public virtual string? Id { get; set; }

        /// <summary>
        /// Identificador de la entidad para la que se asociado el rol. En caso de que el rol especifique un identificador de entidad concreta debe coincidir. En caso contrario, debe ser del tipo de entidad que el rol especifica, salvo que el rol sea global.
        /// </summary>
        [SwaggerSchema(Description = "Identificador de la entidad para la que se asociado el rol. En caso de que el rol especifique un identificador de entidad concreta debe coincidir. En caso contrario, debe ser del tipo de entidad que el rol especifica, salvo que el rol sea global.")]
        public virtual string? IdEntidad { get; set; }

        /// <summary>
        /// Identificador del usuario asociado.
        /// </summary>
        [SwaggerSchema(Description = "Identificador del usuario asociado.")]
        public virtual required string IdUsuario { get; set; }

        /// <summary>
        /// Usuario asociado.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Usuario asociado.")]
        public virtual TUsuario? Usuario { get; set; }

        /// <summary>
        /// Identificador del rol asociado.
        /// </summary>
        [SwaggerSchema(Description = "Identificador del rol asociado.")]
        public virtual required string IdRol { get; set; }

        /// <summary>
        /// Rol asociado.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Rol asociado.")]
        public virtual Rol<TUsuario>? Rol { get; set; }
    }
}
