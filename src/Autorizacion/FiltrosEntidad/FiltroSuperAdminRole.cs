/*
 * Hides the role named "SuperAdministrador" from callers who do not hold that role globally: Apply
 * is set only for them, and the filter keeps every other role by name.
 */
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public class FiltroSuperAdminRole<TUser> : FiltroEntidad<Role<TUser>> where TUser : User<TUser>
    {
        public FiltroSuperAdminRole(IHttpContextAccessor httpRequest) : base(httpRequest)
        {
            Apply = !Roles.HayRolGlobal("SuperAdministrador");
            Filter = Filtro;
        }

        protected Expression<Func<Role<TUser>, bool>> Filtro => (e) => e.Name != "SuperAdministrador";
    }
}
