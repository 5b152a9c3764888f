using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Alcance.
    /// </summary>
    [SwaggerSchema(Description = "Alcance.")]
    public class Alcance<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Identificador del alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del alcance.")]
        public required string Id { get; set; }

        /// <summary>
        /// Nombre del alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Nombre del alcance.")]
        public required string Nombre { get; set; }

        /// <summary>
        /// Tipo de entidad a la que se puede asociar el alcance. Si es nulo, el alcance se puede asociar a cualquier entidad, o se puede asociar como alcance global sin especificar una entidad concreta.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Tipo de entidad a la que se puede asociar el alcance. Si es nulo, el alcance se puede asociar a cualquier entidad, o se puede asociar como alcance global sin especificar una entidad concreta.")]
        public string? TipoEntidad { get; set; }

        /// <summary>
        /// Permisos que agrupa el alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Permisos que agrupa el alcance.")]
        public required List<string> Permisos { get; set; }

        /// <summary>
        /// Indica si el alcance puede heredarse de una entidad a sus entidades hijas.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Indica si el alcance puede heredarse de una entidad a sus entidades hijas.")]
        public bool Heredable { get; set; }

        /// <summary>
        /// Descripción del alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Descripción del alcance.")]
        public string? Descripcion { get; set; }


        /// <summary>
        /// Usuarios asociados al alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Usuarios asociados al alcance.")]
        public virtual ICollection<AlcanceUsuario<TUsuario>>? AlcancesUsuario { get; set; }

        /// <summary>
        /// Roles asociados al alcance.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Roles asociados al alcance.")]
        public virtual ICollection<AlcanceRol<TUsuario>>? AlcancesRol { get; set; }
    }
}
