using System.Linq.Expressions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroRoleScopes<TUser> : EntityFilter<AlcanceRol<TUser>,
    AlcanceRol<TUser>> where TUser : User<TUser>
{
    /// <summary>
    /// Keeps role-scope links that are themselves "SuperAdmin" or whose scope is "SuperAdmin".
    /// </summary>
    public override IQueryable<AlcanceRol<TUser>> ApplyFilter(IQueryable<AlcanceRol<TUser>> p_query)
    {
        //Rol superAdmin
        IQueryable<AlcanceRol<TUser>> contextoQuery1 = p_query.Where(role => role.Id == "SuperAdmin");

        var contextoQuery2 = from alcanceRol in p_query
            join role in _context.Set<Alcance<TUser>>() on alcanceRol.AlcanceId equals role.Id
            where role.Id == "SuperAdmin"
            select alcanceRol;

        // Concat keeps duplicates; a row matching both branches appears twice.
        return contextoQuery1.Concat(contextoQuery2);
    }
}
