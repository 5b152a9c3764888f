/*
 * Decides by reflection which types count as controllers for the identity API. A concrete class
 * qualifies when it derives from one of the EntityObjectController closings for users, roles, user
 * roles, scopes, role scopes, user scopes, profiles or audits, and its first constructor takes the
 * matching use-case interface. Classes deriving from the culture or time-zone closing qualify with
 * no constructor check. Every other type is rejected, including those the base
 * ControllerFeatureProvider would accept, because the override returns false without calling base.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Dalrazo.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Controllers;
using Dalrazo.Identity.CasosDeUso;

namespace Dalrazo.Identity.Configuraciones;

public class IdentityControllerFeatureProvider<TUser, TUsuario> : ControllerFeatureProvider
    where TUser : User<TUser>
    where TUsuario : Usuario<TUsuario>
{
    protected override bool IsController(TypeInfo typeInfo)
    {
        // Interfaces, structs and abstract classes are rejected before any reflection over base
        // types or constructors.
        if (!typeInfo.IsClass || typeInfo.IsAbstract)
            return false;

        //Se incluye el identity controller si es que el api se ha declarado como entity-object
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Usuario<TUsuario>, TUsuario, Usuario<TUsuario>, TUsuario>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoUsuarios<TUsuario>)) ?? false))
        {
            return true;
        }
        // The constructor test looks only at the first constructor GetConstructors returns, so a
        // matching parameter on a later constructor does not count. A type with no public
        // constructor gets null from FirstOrDefault and then false.
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Rol<TUser>, RolDto<TUsuario>, Rol<TUser>, RolDto<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoRoles<TUsuario>)) ?? false))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<RolUsuario<TUser>, RolUsuario<TUsuario>, RolUsuario<TUser>, RolUsuario<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoRolesUsuario<TUsuario>)) ?? false))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Alcance<TUser>, AlcanceDto<TUsuario>, Alcance<TUser>, AlcanceDto<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcances<TUsuario>)) ?? false))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<AlcanceRol<TUser>, AlcanceRol<TUsuario>, AlcanceRol<TUser>, AlcanceRol<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcancesRol<TUsuario>)) ?? false))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>, AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcancesUsuario<TUsuario>)) ?? false))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<PerfilUsuario<TUser>, PerfilUsuario<TUsuario>, PerfilUsuario<TUser>, PerfilUsuario<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoPerfilesUsuario<TUsuario>)) ?? false))
        {
            return true;
        }
        // The audit closing mixes TUsuario and TUser in its type arguments, so a controller must
        // derive from exactly that combination to match.
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Auditoria<TUsuario>, Auditoria<TUsuario>, Auditoria<TUser>, Auditoria<TUsuario>>)) && (typeInfo.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAuditorias<TUsuario>)) ?? false))
        {
            return true;
        }
        // Culture and time-zone controllers need only the base class; no use-case interface is
        // checked for them.
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Modelos.Dtos.Cultura, Modelos.Dtos.Cultura, Modelos.Dominio.Cultura, Modelos.Dtos.Cultura>)))
        {
            return true;
        }
        if (typeInfo.IsSubclassOf(typeof(EntityObjectController<Modelos.Dtos.ZonaHoraria, Modelos.Dtos.ZonaHoraria, Modelos.Dominio.ZonaHoraria, Modelos.Dtos.ZonaHoraria>)))
        {
            return true;
        }

        return false;

    }
}
