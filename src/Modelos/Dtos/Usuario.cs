using Dalrazo.Identity.Modelos.Dominio;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Modelos.Dtos
{
    /// <summary>
    /// Usuario.
    /// </summary>
    [SwaggerSchema(Description = "Usuario.")]
    public class Usuario<TUsuario> where TUsuario : Usuario<TUsuario>
    {
        #region Detalle

        /// <summary>
        /// Identificador del usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Identificador del usuario.")]
        public virtual string? Id { get; set; }

        /// <summary>
        /// Nombre del usuario.
        /// </summary>
        [SwaggerSchema(Description = "Nombre del usuario.")]
        public virtual required string Nombre { get; set; }

        #endregion


        #region Seguridad

        /// <summary>
        /// Email del usuario.
        /// </summary>
        [SwaggerSchema(Description = "Email del usuario.")]
        public virtual required string Email { get; set; }

        /// <summary>
        /// Indica si el email del usuario ha sido confirmado.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Indica si el email del usuario ha sido confirmado.")]
        public virtual bool EmailConfirmado { get; set; }

        /// <summary>
        /// Teléfono del usuario.
        /// </summary>
        [SwaggerSchema(Description = "Teléfono del usuario.")]
        public virtual string? Telefono { get; set; }

        /// <summary>
        /// Indica si el teléfono del usuario ha sido confirmado.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Indica si el teléfono del usuario ha sido confirmado.")]
        public virtual bool TelefonoConfirmado { get; set; }


        /// <summary>
        /// Indica si el bloqueo por credenciales incorrectas está habilitado para el usuario.
        /// </summary>
        [SwaggerSchema(Description = "Indica si el bloqueo por credenciales incorrectas está habilitado para el usuario.")]
        public virtual bool BloqueoHabilitado { get; set; }

        /// <summary>
        /// Fecha hasta la que el usuario se ha bloqueado.
        /// </summary>
        [SwaggerSchema(Description = "Fecha hasta la que el usuario se ha bloqueado.")]
        public virtual DateTimeOffset? FinBloqueo { get; set; }



        /// <summary>
        /// Indica si el usuario tiene un password para identificarse.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Indica si el usuario tiene un password para identificarse.")]
        public virtual bool TienePassword { get; set; }

        /// <summary>
        /// Indica si el usuario tiene habilitado el segundo factor de autenticación.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Indica si el usuario tiene habilitado el segundo factor de autenticación.")]
        public virtual bool SegundoFactorHabilitado { get; set; }

        #endregion

        /// <summary>
        /// Perfil del usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Perfil del usuario.")]
        public virtual PerfilUsuario<TUsuario>? Perfil { get; set; }

        /// <summary>
        /// Roles asociados al usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Roles asociados al usuario.")]
        public virtual ICollection<RolUsuario<TUsuario>>? Roles { get; set; }

        /// <summary>
        /// Alcances asociados al usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Alcances asociados al usuario.")]
        public virtual ICollection<AlcanceUsuario<TUsuario>>? Alcances { get; set; }

        /// <summary>
        /// Cuentas de proveedores de identidad externos asociadas al usuario.
        /// </summary>
        [SwaggerSchema(ReadOnly = true, Description = "Cuentas de proveedores de identidad externos asociadas al usuario.")]
        public virtual ICollection<CuentaExterna<TUsuario>>? CuentasExternas { get; set; }
    }
}
