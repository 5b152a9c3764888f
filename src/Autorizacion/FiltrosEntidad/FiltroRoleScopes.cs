/*
 * Limits the role-scope rows a caller sees. The constructor sets Apply when the global identity
 * role-scope view permission is missing. It sets Filter to the scopes of the caller's own roles
 * when the "yo" variant is held, and to no rows otherwise.
 */
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public class FiltroRoleScopes<TUser> : FiltroEntidad<RoleScope<TUser>> where TUser : User<TUser>
    {
        public FiltroRoleScopes(IHttpContextAccessor httpRequest) : base(httpRequest)
        {
            Apply = !PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.IDENTITY}.alcances-rol.view");
            Filter = PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.YO_IDENTITY}.alcances-rol.view") ? FiltroYo : FiltroNinguno;
        }

        protected Expression<Func<RoleScope<TUser>, bool>> FiltroNinguno => (e) => false;
        /// <summary>
        /// Keeps a row when any user of its role has the caller's UserId, which comes from the base
        /// class.
        /// </summary>
        protected Expression<Func<RoleScope<TUser>, bool>> FiltroYo => (e) => e.Role.Users.Any(u => u.UserId == UserId);
    }
}
