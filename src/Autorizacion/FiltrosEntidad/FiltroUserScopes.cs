/*
 * Narrows UserScope queries by the caller's global permissions, which it reads through
 * PermisosUsuario and UserId from the FiltroEntidad base. The base class receives the HTTP context
 * accessor.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

public class FiltroUserScopes<TUser> : FiltroEntidad<UserScope<TUser>>
    where TUser : User<TUser>
{
    public FiltroUserScopes(IHttpContextAccessor httpRequest) 
        : base(httpRequest)
    {
        // Apply is false for holders of the full view permission. Otherwise Filter keeps only the
        // caller's own rows, or matches no rows at all.
        Apply = !PermisosUsuario
            .HayPermisoGlobal("identity.alcances-usuario.view");

        Filter = PermisosUsuario
            .HayPermisoGlobal("yo.identity.alcances-usuario.view")
                ? FiltroYo
                : FiltroNinguno;
    }

    protected Expression<Func<UserScope<TUser>, bool>> FiltroNinguno =>
        e => false;
    
    protected Expression<Func<UserScope<TUser>, bool>> FiltroYo =>
        e => e.UserId == UserId;
}
