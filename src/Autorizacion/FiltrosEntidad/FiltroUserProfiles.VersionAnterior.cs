/*
 * Builds a query of user profiles tied to the "SuperAdmin" id through three join paths and
 * concatenates them. The first path reaches the id through the user's roles. The second reaches it
 * through the scopes granted to those roles, and the third through scopes granted directly to the
 * user. Every path starts by joining the profile's IdUsuario to the user set, and each matching
 * join row yields one more copy of the profile.
 */
using System.Linq.Expressions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroUserProfiles<TUser> : EntityFilter<PerfilUsuario<TUser>,
    PerfilUsuario<TUser>> where TUser : User<TUser>
{
    public override IQueryable<PerfilUsuario<TUser>> ApplyFilter(IQueryable<PerfilUsuario<TUser>> p_query)
    {
        //Rol superAdmin
        IQueryable<PerfilUsuario<TUser>> contextoQuery1 =
            from userProfile in p_query
            join u in _context.Set<Usuario<TUser>>() on userProfile.IdUsuario equals u.Id
            join ur in _context.Set<UserRole<TUser>>() on u.Id equals ur.UserId
            join r in _context.Set<Rol<TUser>>() on ur.RoleId equals r.Id
            where r.Id == "SuperAdmin"
            select userProfile;

        var contextoQuery2 =
            from userProfile in p_query
            join u1 in _context.Set<Usuario<TUser>>() on userProfile.IdUsuario equals u1.Id
            join ur in _context.Set<UserRole<TUser>>() on u1.Id equals ur.UserId
                join role in _context.Set<Rol<TUser>>() on ur.RoleId equals role.Id
                join ar in _context.Set<AlcanceRol<TUser>>() on role.Id equals ar.RoleId
                join a in _context.Set<Alcance<TUser>>() on ar.AlcanceId equals a.Id
                where a.Id == "SuperAdmin"
            select userProfile;

        var contextoQuery3 =
            from userProfile in p_query
            join u3 in _context.Set<Usuario<TUser>>() on userProfile.IdUsuario equals u3.Id
            join au in _context.Set<AlcanceUsuario<TUser>>() on u3.Id equals au.UserId
            join a1 in _context.Set<Alcance<TUser>>() on au.AlcanceId equals a1.Id
            where a1.Id == "SuperAdmin"
            select userProfile;

        // Concat keeps duplicates, unlike Union. For example, a profile whose user has the
        // "SuperAdmin" role and also a direct scope with that id is returned twice.
        return contextoQuery1.Concat(contextoQuery2).Concat(contextoQuery3);
    }
}
