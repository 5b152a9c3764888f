/*
 * Selects user-role rows tied to the "SuperAdmin" id in three ways and concatenates them. A row
 * matches through its own role id, through a scope of that id granted to its role, or through one
 * granted directly to its user. Concat keeps duplicates, so a row matching more than one way is
 * returned more than once.
 */
using System.Linq.Expressions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroUserRoles<TUser> : EntityFilter<RolUsuario<TUser>,
    RolUsuario<TUser>> where TUser : User<TUser>
{
    public override IQueryable<RolUsuario<TUser>> ApplyFilter(IQueryable<RolUsuario<TUser>> p_query)
    {
        //Rol superAdmin
        IQueryable<RolUsuario<TUser>> contextoQuery1 = p_query.Where(userRole => userRole.Role.Id == "SuperAdmin");

        var contextoQuery2 =
            from userRole in p_query
            join role in _context.Set<Rol<TUser>>() on userRole.Role.Id equals role.Id
            join ar in _context.Set<AlcanceRol<TUser>>() on role.Id equals ar.RoleId
            join a in _context.Set<Alcance<TUser>>() on ar.AlcanceId equals a.Id
            where a.Id == "SuperAdmin"
            select userRole;

        // Joins on the row's user rather than its role, so every role row of a user who holds that
        // scope directly is included.
        var contextoQuery3 =
            from userRole in p_query
            join au in _context.Set<AlcanceUsuario<TUser>>() on userRole.User.Id equals au.UserId
            join a1 in _context.Set<Alcance<TUser>>() on au.AlcanceId equals a1.Id
            where a1.Id == "SuperAdmin"
            select userRole;

        return contextoQuery1.Concat(contextoQuery2).Concat(contextoQuery3);
    }
}
