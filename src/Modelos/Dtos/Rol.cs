using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Rol.
    /// </summary>
    [SwaggerSchema(Description = "Rol.")]
    public class Rol<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Identificador del rol.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del rol.")]
        public virtual string? Id { get; set; }

        /// <summary>
        /// Nombre del rol.
        /// </summary>
        [SwaggerSchema(Description = "Nombre del rol.")]
        public virtual required string Nombre { get; set; }

        /// <summary>
        /// Tipo de entidad a la que se puede asociar el rol. Si es nulo, el rol se puede asociar a cualquier entidad, o se puede asociar como rol global sin especificar una entidad concreta.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Tipo de entidad a la que se puede asociar el rol. Si es nulo, el rol se puede asociar a cualquier entidad, o se puede asociar como rol global sin especificar una entidad concreta.")]
        public virtual string? TipoEntidad { get; set; }

        /// <summary>
        /// Identificador de la entidad a la que se puede asociar el rol. Si es nulo, el rol puede se puede asociar a cualquier entidad del tipo permitido.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador de la entidad a la que se puede asociar el rol. Si es nulo, el rol puede se puede asociar a cualquier entidad del tipo permitido.")]
        public virtual string? IdEntidad { get; set; }


        /// <summary>
        /// Usuarios asociados al rol.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Usuarios asociados al rol.")]
        public virtual ICollection<RolUsuario<TUsuario>>? Usuarios { get; set; }

        /// <summary>
        /// Alcances asociados al rol.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Alcances asociados al rol.")]
        public virtual ICollection<AlcanceRol<TUsuario>>? Alcances { get; set; }
    }
}
