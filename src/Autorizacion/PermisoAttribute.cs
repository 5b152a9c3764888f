/*
 * Packs a list of permission ids into the authorization policy name as a comma-joined string,
 * optionally prefixed with a marker that the policy provider strips and reads back.
 */
using Microsoft.AspNetCore.Authorization;

namespace Dalrazo.Identity.Autorizacion
{
    public class PermisoAttribute : AuthorizeAttribute
    {
        public const string IGNORAR_PERMISOS_DE_ENTIDAD_PREFIX = "IgnoreEntityPermissions:";

        /// <summary>
        /// Defaults to ignoring entity permissions; for example, Permiso("a", "b") produces the
        /// policy name "IgnoreEntityPermissions:a,b".
        /// </summary>
        public PermisoAttribute(params string[] permisos)
            : this(true, permisos) { }

        public PermisoAttribute(bool ignorarPermisosDeEntidades, params string[] permisos)
            : base($"{(ignorarPermisosDeEntidades ? IGNORAR_PERMISOS_DE_ENTIDAD_PREFIX : "")}{string.Join(",", permisos)}") { }
    }
}
