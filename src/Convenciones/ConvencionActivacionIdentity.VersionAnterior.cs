/*
 * Attaches OData routing filters to identity controllers and points each selector's routing
 * metadata at the EDM model registered under its area's tag. Apply runs per controller: it adds a
 * culture or time-zone filter bound to the profiles model, then the general route-name filter.
 * UpdateConvention runs per selector and first copies the HTTP methods into endpoint metadata. For
 * selectors that already carry OData metadata, it swaps in the model of each area whose controller
 * type, constructor dependency, disable flag and model lookup all match, and rebuilds the template
 * when it starts with that area's path.
 */
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Controllers;
using Dalrazo.Modelos.Dominio;
using Dalrazo.OData.Constantes;
using Dalrazo.OData.Convenciones;
using Dalrazo.Identity.Constantes;
using Dalrazo.Identity.Modelos.Dtos;
using static Dalrazo.Identity.Extensiones.IdentityExtensions;
using Dalrazo.Convenciones;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.UriParser;
using Microsoft.AspNetCore.OData.Abstracts;

namespace Dalrazo.Identity.Convenciones;

public class ConvencionActivacionIdentity<TUser, TUsuario> : ConvencionActivacion where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Read through Value on every check, so the disable flags and tags in force at call time
    /// decide each branch.
    /// </summary>
    protected readonly IOptions<IdentityEndpointOptions> Opciones;
    /// <summary>
    /// Source of the EDM models, looked up by tag through TryGetModelo; a tag with no model skips
    /// that area's branch.
    /// </summary>
    protected readonly IIdentityEndpointRouteBuilder EndpointsBuilder;
    
    public ConvencionActivacionIdentity(IOptions<IdentityEndpointOptions> p_opciones, IIdentityEndpointRouteBuilder p_endpointsBuilder)
    {
        Opciones = p_opciones;
        EndpointsBuilder = p_endpointsBuilder;
    }

    /// <summary>
    /// Aplica el acitvador de los endpoints personalizados necesarios
    /// </summary>
    /// <param name="p_controller">Controlador al que se puede aplicar la convención.</param>
    public override void Apply(ControllerModel p_controller)
    {
        // Se configuran los activadores de rutas no-EntityObject
        if (p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.Cultura, Modelos.Dtos.Cultura, Modelos.Dominio.Cultura, Modelos.Dtos.Cultura>)) && !Opciones.Value.DisableUserProfileManagement && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelCulturas))
        {
            // Only culture controllers get this filter, and only when profile management is on and
            // a model exists for ProfilesTag.
            p_controller.Filters.Add(new ODataRoutingActionFilter(edmModelCulturas));
        }
        if (p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.ZonaHoraria, Modelos.Dtos.ZonaHoraria, Modelos.Dominio.ZonaHoraria, Modelos.Dtos.ZonaHoraria>)) && !Opciones.Value.DisableUserProfileManagement && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelZonasHorarias))
        {
            // Time zones use the same condition as cultures: the same flag and the same
            // ProfilesTag model.
            p_controller.Filters.Add(new ODataRoutingActionFilter(edmModelZonasHorarias));
        }
        // Se configuran los activadores de rutas al igual que en la base
        p_controller.Filters.Add(new ODataRoutingActionFilter(ODataConstants.ROUTE_NAME));
    }

    /// <summary>
    /// Actualiza los activadores de los endpoints personalizados necesarios
    /// </summary>
    /// <param name="p_selector">Selector a actualizar su activador.</param>
    /// <param name="p_controller">Controlador que contiene el selector.</param>
    protected override void UpdateConvention(SelectorModel p_selector, ControllerModel p_controller)
    {
        // First throws InvalidOperationException when the selector has no
        // HttpMethodActionConstraint, so every selector reaching this convention must declare an
        // HTTP method.
        p_selector.EndpointMetadata.Add(new HttpMethodMetadata(p_selector.ActionConstraints.OfType<HttpMethodActionConstraint>().First().HttpMethods));

        // Selectors without OData routing metadata keep only the HTTP method metadata added above.
        if (!p_selector.EndpointMetadata.Any(m => m is ODataRoutingMetadata))
        {
            return;
        }

        // Each matching branch assigns this again; Single throws when a selector carries more than
        // one ODataRoutingMetadata.
        ODataRoutingMetadata metadataOdata;

        // Si el controlador es de tipo EntityObject, se añaden los activadores personalizados
        if (p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Usuario<TUsuario>, TUsuario, Usuario<TUsuario>, TUsuario>)) && !Opciones.Value.DisableUserManagement && EndpointsBuilder.TryGetModelo(Opciones.Value.UsersTag, out IEdmModel? edmModelUsers))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            // Model is set on the metadata object itself, and any later branch that also matches
            // assigns it again, so the last matching branch in this method decides the model.
            metadataOdata.Model = edmModelUsers;
            // Only templates beginning "usuarios/(" are rebuilt by getTemplate; other user
            // templates keep their text but now use the users model.
            if (metadataOdata.Template?.Template.StartsWith("usuarios/(") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        //Comprobaciones de gestión del modelo
        bool esRolDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Rol<TUser>, RolDto<TUsuario>, Rol<TUser>, RolDto<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoRoles<TUsuario>)) ?? false);
        // Each flag needs both the closed base type and a first constructor taking the area's
        // use-case interface; a null from FirstOrDefault makes the flag false.
        bool esRolUsuarioDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<RolUsuario<TUser>, RolUsuario<TUsuario>, RolUsuario<TUser>, RolUsuario<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoRolesUsuario<TUsuario>)) ?? false);
        bool esAlcanceDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Alcance<TUser>, AlcanceDto<TUsuario>, Alcance<TUser>, AlcanceDto<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoAlcances<TUsuario>)) ?? false);
        bool esAlcanceUsuarioDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>, AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoAlcancesUsuario<TUsuario>)) ?? false);
        bool esAlcanceRolDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<AlcanceRol<TUser>, AlcanceRol<TUsuario>, AlcanceRol<TUser>, AlcanceRol<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoAlcancesRol<TUsuario>)) ?? false);
        bool esPerfilDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<PerfilUsuario<TUser>, PerfilUsuario<TUsuario>, PerfilUsuario<TUser>, PerfilUsuario<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoPerfilesUsuario<TUsuario>)) ?? false);
        // Cultures and time zones have no use-case check, so any subclass of these closings
        // counts.
        bool esCulturaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.Cultura, Modelos.Dtos.Cultura, Modelos.Dominio.Cultura, Modelos.Dtos.Cultura>));
        bool esZonaHorariaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.ZonaHoraria, Modelos.Dtos.ZonaHoraria, Modelos.Dominio.ZonaHoraria, Modelos.Dtos.ZonaHoraria>));
        bool esAuditoriaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Auditoria<TUsuario>, Auditoria<TUsuario>, Auditoria<TUser>, Auditoria<TUsuario>>))
            && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoAuditorias<TUsuario>)) ?? false);


        // Roles, user roles, scopes, user scopes and role scopes all take their model from
        // RolesTag, not ScopesTag. Each branch also needs its own disable flag to be off.
        if (!Opciones.Value.DisableRoleManagement && esRolDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelRoles))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            // The metadata is a shared object, so the endpoint later built from this selector sees
            // the model and template set here.
            metadataOdata.Model = edmModelRoles;
            // Matches templates starting with "roles/", so a bare "roles" template keeps its text.
            if (metadataOdata.Template?.Template.StartsWith("roles/") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        if (!Opciones.Value.DisableUserRoleManagement && esRolUsuarioDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelRolUsuario))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelRolUsuario;
            // The "roles-usuario" prefix has no trailing slash, so any template starting with
            // those characters is rebuilt.
            if (metadataOdata.Template?.Template.StartsWith("roles-usuario") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        if (!Opciones.Value.DisableScopeManagement && esAlcanceDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcance))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelAlcance;
            // "alcances" also prefixes "alcances-usuario" and "alcances-rol" templates, but only a
            // controller that passed the scope check reaches this branch.
            if (metadataOdata.Template?.Template.StartsWith("alcances") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        if (!Opciones.Value.DisableUserScopeManagement && esAlcanceUsuarioDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcanceUsuario))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelAlcanceUsuario;
            if (metadataOdata.Template?.Template.StartsWith("alcances-usuario") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        if (!Opciones.Value.DisableRoleScopeManagement && esAlcanceRolDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcanceRol))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelAlcanceRol;
            if (metadataOdata.Template?.Template.StartsWith("alcances-rol") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        // Profiles use ProfilesTag. With DisableUserProfileManagement set, the profile, culture
        // and time-zone branches below are all skipped.
        if (!Opciones.Value.DisableUserProfileManagement && esPerfilDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelPerfiles))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelPerfiles;
            if (metadataOdata.Template?.Template.StartsWith("perfiles") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        // This is the same condition as the culture filter in Apply, so a culture controller gets
        // both the filter and this model, or neither.
        if (!Opciones.Value.DisableUserProfileManagement && esCulturaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelCulturas))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelCulturas;
            if (metadataOdata.Template?.Template.StartsWith("culturas") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        if (!Opciones.Value.DisableUserProfileManagement && esZonaHorariaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelZonasHorarias))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelZonasHorarias;
            if (metadataOdata.Template?.Template.StartsWith("zonas-horarias") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        // Audits read their model from AuditsTag and their own disable flag.
        if (!Opciones.Value.DisableAuditManagement && esAuditoriaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.AuditsTag, out IEdmModel? edmModelAuditorias))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            metadataOdata.Model = edmModelAuditorias;
            // Only templates starting with "auditorias" are rebuilt; others keep their text with
            // the audits model.
            if (metadataOdata.Template?.Template.StartsWith("auditorias") ?? false)
            {
                metadataOdata.Template = getTemplate(p_selector, p_controller);
            }
        }
        // Handles a singleton controller over Usuario when user or profile management is on and
        // its first constructor takes ICasosDeUsoUsuarios.
        if ((!Opciones.Value.DisableUserManagement || !Opciones.Value.DisableUserProfileManagement) && p_controller.ControllerType.IsAssignableTo(typeof(Dalrazo.Controllers.SingletonController<Usuario<TUsuario>, TUsuario, Usuario<TUsuario>, TUsuario>)) && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(CasosDeUso.ICasosDeUsoUsuarios<TUsuario>)) ?? false))
        {
            metadataOdata = p_selector.EndpointMetadata.OfType<ODataRoutingMetadata>().Single();
            // With no prefix the users model is used, otherwise the profiles model. For example, a
            // null Prefix becomes "" and picks UsersTag. A failed lookup sets Model to null.
            metadataOdata.Model = (Opciones.Value.Prefix ?? "") == "" ? (EndpointsBuilder.TryGetModelo(Opciones.Value.UsersTag, out IEdmModel? m3) ? m3 : null) : (EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? m4) ? m4 : null);
            // Unlike the other branches, the template is rebuilt whatever text it had.
            metadataOdata.Template = getTemplate(p_selector, p_controller);
        }

    }
}
