using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OData.Consultas.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad;

/// <summary>
/// Filtro por defecto, que indica que una entidad para ser válida solo puede estar relacionada con el rol super admin.
/// </summary>
public class FiltroSuperAdminRole<TUser> : EntityFilter<Rol<TUser>> where TUser : User<TUser>
{
    /// <summary>
    /// Restricts the role set to the single "SuperAdmin" id.
    /// </summary>
    public override IQueryable<Rol<TUser>> ApplyFilter(IQueryable<Rol<TUser>> p_query)
    {
        return p_query.Where(role => role.Id == "SuperAdmin");
    }
}
