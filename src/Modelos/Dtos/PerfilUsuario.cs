using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Perfil de usuario.
    /// </summary>
    [SwaggerSchema(Description = "Perfil de usuario.")]
    public class PerfilUsuario<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Identificador del perfil de usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del perfil de usuario.")]
        public virtual string? Id { get; set; }

        /// <summary>
        /// Identificador del usuario del perfil.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario del perfil.")]
        public virtual string? IdUsuario { get; set; }

        /// <summary>
        /// Usuario del perfil.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Usuario del perfil.")]
        public virtual TUsuario? Usuario { get; set; }

        /// <summary>
        /// Indica si el perfil es público para el resto de usuarios con permisos.
        /// </summary>
        [SwaggerSchema(Description = "Indica si el perfil es público para el resto de usuarios con permisos.")]
        public virtual bool EsPublico { get; set; }

        #region Datos de Contacto

        /// <summary>
        /// Email de contacto.
        /// </summary>
        [SwaggerSchema(Description = "Email de contacto.")]
        public virtual string? Email { get; set; }

        /// <summary>
        /// Teléfono de contacto.
        /// </summary>
        [SwaggerSchema(Description = "Teléfono de contacto.")]
        public virtual string? Telefono { get; set; }

        /// <summary>
        /// Zona horaria.
        /// </summary>
        [SwaggerSchema(Description = "Zona horaria.")]
        public virtual required string ZonaHoraria { get; set; }

        /// <summary>
        /// Cultura.
        /// </summary>
        [SwaggerSchema(Description = "Cultura.")]
        public virtual required string Cultura { get; set; }

        #endregion

        #region Detalle

        /// <summary>
        /// Nombre.
        /// </summary>
        [SwaggerSchema(Description = "Nombre.")]
        public virtual string? Nombre { get; set; }

        /// <summary>
        /// Apellido.
        /// </summary>
        [SwaggerSchema(Description = "Apellido.")]
        public virtual string? Apellido { get; set; }

        /// <summary>
        /// Genero.
        /// </summary>
        [SwaggerSchema(Description = "Genero.")]
        public virtual Genero? Genero { get; set; }

        /// <summary>
        /// Avatar.
        /// </summary>
        [SwaggerSchema(Description = "Avatar.")]
        public virtual string? Avatar { get; set; }

        /// <summary>
        /// Organizacion o lugar de trabajo.
        /// </summary>
        [SwaggerSchema(Description = "Organizacion o lugar de trabajo.")]
        public virtual string? Organizacion { get; set; }

        /// <summary>
        /// Cargo o título profesional.
        /// </summary>
        [SwaggerSchema(Description = "Cargo o título profesional.")]
        public virtual string? TituloProfesional { get; set; }

        #endregion
    }
}
