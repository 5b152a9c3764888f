using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Alcance de rol.
    /// </summary>
    [SwaggerSchema(Description = "Alcance de rol.")]
    public class AlcanceRol<TUsuario> where TUsuario : Usuario<TUsuario>
    {

        /// <summary>
        /// Identificador del alcance de rol.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del alcance de rol.")]
        public virtual string? Id { get; set; }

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

        /// <summary>
        /// Identificador del alcance asociado.
        /// </summary>
        [SwaggerSchema(Description = "Identificador del alcance asociado.")]
        public virtual required string IdAlcance { get; set; }

        /// <summary>
        /// Alcance asociado.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Alcance asociado.")]
        public virtual Alcance<TUsuario>? Alcance { get; set; }


        /// <summary>
        /// Identificador de la entidad para la que se asociado el alcance. Debe ser del tipo de entidad que el alcance especifica, salvo que el alcance sea global.
        /// </summary>
        [SwaggerSchema(Description = "Identificador de la entidad para la que se asociado el alcance. Debe ser del tipo de entidad que el alcance especifica, salvo que el alcance sea global.")]
        public virtual string? IdEntidad { get; set; }

        /// <summary>
        /// Identifica si el alcance se hereda a las entidades hijas de la entidad asociadas. Solo permitido si el alcance es heredable y el alcance se asocia a una entidad concreta.
        /// </summary>
        [SwaggerSchema(Description = "Identifica si el alcance se hereda a las entidades hijas de la entidad asociadas. Solo permitido si el alcance es heredable y el alcance se asocia a una entidad concreta.")]
        public virtual bool Heredado { get; set; }
    }
}
