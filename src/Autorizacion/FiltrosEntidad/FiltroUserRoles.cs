/*
 * Limits user-role rows. Apply is set when the caller lacks "identity.roles-usuario.view". Filter
 * keeps the caller's own rows if "yo.identity.roles-usuario.view" is held, and no rows otherwise.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

public class FiltroUserRoles<TUser> : FiltroEntidad<UserRole<TUser>>
    where TUser : User<TUser>
{
    public FiltroUserRoles(IHttpContextAccessor httpRequest) 
        : base(httpRequest)
    {
        Apply = !PermisosUsuario
            .HayPermisoGlobal("identity.roles-usuario.view");

        Filter = PermisosUsuario
            .HayPermisoGlobal("yo.identity.roles-usuario.view")
                ? FiltroYo
                : FiltroNinguno;
    }

    protected Expression<Func<UserRole<TUser>, bool>> FiltroNinguno =>
        e => false;
    
    /// <summary>
    /// Compares the row's UserId with the caller's UserId from the base class.
    /// </summary>
    protected Expression<Func<UserRole<TUser>, bool>> FiltroYo =>
        e => e.UserId == UserId;
}
