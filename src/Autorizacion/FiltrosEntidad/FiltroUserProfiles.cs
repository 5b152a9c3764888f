/*
 * Limits which user profiles a caller sees using three global permissions: private view, public
 * view, and view of the caller's own profile. Apply is set unless both private and public view are
 * held. Filter picks one of six expressions built from the profile's PublicProfile flag and the
 * caller's UserId.
 */
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public class FiltroUserProfiles<TUser> : FiltroEntidad<UserProfile<TUser>> where TUser : User<TUser>
    {
        public FiltroUserProfiles(IHttpContextAccessor httpRequest) : base(httpRequest)
        {
            var verPrivados = PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.IDENTITY}.perfiles.privados.view");
            var verPublicos = PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.IDENTITY}.perfiles.publicos.view");
            var verYo = PermisosUsuario.HayPermisoGlobal($"{PoliticasIdentity.YO_IDENTITY}.perfiles.view");
            Apply = !verPrivados || !verPublicos;
            // Private view is checked before public view. Example: verPrivados true, verPublicos
            // false and verYo true give FiltroPrivadosYYo, which keeps non-public profiles plus
            // the caller's own; others' public profiles are dropped.
            Filter = verPrivados ? (verYo ? FiltroPrivadosYYo : FiltroPrivados) :
                     verPublicos ? (verYo ? FiltroPublicosYYo : FiltroPublicos) :
                                              (verYo ? FiltroYo : FiltroNinguno);
        }

        protected Expression<Func<UserProfile<TUser>, bool>> FiltroNinguno => (e) => false;
        protected Expression<Func<UserProfile<TUser>, bool>> FiltroYo => (e) => e.UserId == UserId;
        protected Expression<Func<UserProfile<TUser>, bool>> FiltroPublicos => (r) => r.PublicProfile;
        protected Expression<Func<UserProfile<TUser>, bool>> FiltroPublicosYYo => (r) => r.PublicProfile || r.UserId == UserId;
        protected Expression<Func<UserProfile<TUser>, bool>> FiltroPrivados => (r) => !r.PublicProfile;
        protected Expression<Func<UserProfile<TUser>, bool>> FiltroPrivadosYYo => (r) => !r.PublicProfile || r.UserId == UserId;
    }
}
