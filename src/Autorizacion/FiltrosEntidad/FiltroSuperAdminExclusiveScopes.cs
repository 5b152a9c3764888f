/*
 * Hides user scopes whose Id is in a subclass-supplied list, unless the caller holds the global
 * "SuperAdministrador" role. The inherited Apply flag and Filter expression are both set in the
 * constructor.
 */
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public abstract class FiltroSuperAdminExclusiveScopes<TUser> : FiltroEntidad<UserScope<TUser>> where TUser : User<TUser>
    {
        protected abstract string[] SuperAdminExclusiveScopeIds { get; }

        public FiltroSuperAdminExclusiveScopes(IHttpContextAccessor httpRequest) : base(httpRequest)
        {
            Apply = !Roles.HayRolGlobal("SuperAdministrador");
            Filter = Filtro;
        }

        /// <summary>
        /// The expression tree reaches SuperAdminExclusiveScopeIds through this, so the array is
        /// read when the filter is evaluated or translated, not when the expression is built.
        /// </summary>
        protected Expression<Func<UserScope<TUser>, bool>> Filtro => (e) => !SuperAdminExclusiveScopeIds.Contains(e.Id);
    }
}
