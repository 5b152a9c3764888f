using System.Linq.Expressions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroUsers<TUser> : EntityFilter<Usuario<TUser>,
    Usuario<TUser>> where TUser : User<TUser>
{
    /// <summary>
    /// A user qualifies through a direct SuperAdmin role, a SuperAdmin scope on one of their roles,
    /// or a directly held SuperAdmin scope.
    /// </summary>
    public override IQueryable<Usuario<TUser>> ApplyFilter(IQueryable<Usuario<TUser>> p_query)
    {
        //Rol superAdmin
        IQueryable<Usuario<TUser>> contextoQuery1 =
            from usuario in p_query
            join ur in _context.Set<UserRole<TUser>>() on usuario.Id equals ur.UserId
            join r in _context.Set<Rol<TUser>>() on ur.RoleId equals r.Id
            where r.Id == "SuperAdmin"
            select usuario;

        var contextoQuery2 =
            from usuario in p_query
            join ur in _context.Set<UserRole<TUser>>() on usuario.Id equals ur.UserId
                join role in _context.Set<Rol<TUser>>() on ur.RoleId equals role.Id
                join ar in _context.Set<AlcanceRol<TUser>>() on role.Id equals ar.RoleId
                join a in _context.Set<Alcance<TUser>>() on ar.AlcanceId equals a.Id
                where a.Id == "SuperAdmin"
            select usuario;

        var contextoQuery3 =
            from usuario in p_query
            join au in _context.Set<AlcanceUsuario<TUser>>() on usuario.Id equals au.UserId
            join a1 in _context.Set<Alcance<TUser>>() on au.AlcanceId equals a1.Id
            where a1.Id == "SuperAdmin"
            select usuario;

        // A user with several qualifying roles or scopes appears once.
        return contextoQuery1.Union(contextoQuery2).Union(contextoQuery3);
    }
}
