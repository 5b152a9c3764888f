/*
 * Authorization requirement carrying the required permission ids, each paired with a flag that
 * tells whether entity-level grants are ignored for it.
 */
using Microsoft.AspNetCore.Authorization;

namespace Dalrazo.Identity.Autorizacion
{
    public class RequisitoDePermiso : IAuthorizationRequirement
    {
        /// <summary>
        /// Without the flag, entity permissions are not ignored, the opposite of PermisoAttribute's
        /// default.
        /// </summary>
        public RequisitoDePermiso(params string[] permisos) : this(false, permisos) { }
        public RequisitoDePermiso(bool ignoraPermisosDeEntidad, params string[] permisos)
        {
            PermisosRequeridos = permisos.Select(p => new Permiso(p, ignoraPermisosDeEntidad)).ToArray();
        }
        public RequisitoDePermiso(params Permiso[] permisos)
        {
            PermisosRequeridos = permisos;
        }

        public Permiso[] PermisosRequeridos { get; }

        public record Permiso(string id, bool ignoraPermisosDeEntidad = false);
    }
}
