using System.Linq.Expressions;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroRoles<TUser> : EntityFilter<Rol<TUser>,
    RolDto<TUser>> where TUser : User<TUser>
{
    /// <summary>
    /// Both branches select the "SuperAdmin" role, so the union holds it twice.
    /// </summary>
    public override IQueryable<Rol<TUser>> ApplyFilter(IQueryable<Rol<TUser>> p_query)
    {
        //Rol superAdmin
        IQueryable<Rol<TUser>> contextoQuery1 = p_query.Where(role => role.Id == "SuperAdmin");

        var contextoQuery2 = from role1 in p_query
            join role in _context.Set<Rol<TUser>>() on role1.Id equals role.Id
            where role.Id == "SuperAdmin"
            select role1;

        return contextoQuery1.Concat(contextoQuery2);
    }
}
