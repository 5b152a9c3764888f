/*
 * Limits which users a caller may list. Apply is set when "identity.usuarios.view" is missing.
 * Filter then keeps only the caller's own user when "yo.identity.usuarios.view" is held, or no
 * user at all.
 */
using System;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq.Expressions;
namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

public class FiltroUsers<TUser> : FiltroEntidad<TUser>
    where TUser : User<TUser>
{
    public FiltroUsers(IHttpContextAccessor httpRequest) 
        : base(httpRequest)
    {
        Apply = !PermisosUsuario
            .HayPermisoGlobal("identity.usuarios.view");

        Filter = PermisosUsuario
            .HayPermisoGlobal("yo.identity.usuarios.view")
                ? FiltroYo
                : FiltroNinguno;
    }

    protected Expression<Func<TUser, bool>> FiltroNinguno =>
        e => false;
    
    protected Expression<Func<TUser, bool>> FiltroYo =>
        e => e.Id == UserId;
}
