/*
 * Limits the roles a caller sees. Apply is set when the global identity roles view permission is
 * missing. Filter keeps the roles the caller belongs to when the "yo" variant is held, and no role
 * otherwise.
 */
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public class FiltroRoles<TUser> : FiltroEntidad<Role<TUser>> where TUser : User<TUser>
    {
        public FiltroRoles(IHttpContextAccessor httpRequest) : base(httpRequest)
        {
            Apply = !PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.IDENTITY}.roles.view");
            Filter = PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.YO_IDENTITY}.roles.view") ? FiltroYo : FiltroNinguno;
        }

        protected Expression<Func<Role<TUser>, bool>> FiltroNinguno => (e) => false;
        /// <summary>
        /// A role passes when any of its user links carries the caller's UserId.
        /// </summary>
        protected Expression<Func<Role<TUser>, bool>> FiltroYo => (e) => e.Users.Any(u => u.UserId == UserId);
    }
}
