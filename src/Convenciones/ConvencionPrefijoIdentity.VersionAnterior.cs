/*
 * An MVC controller-model convention that gives the identity API controllers route prefixes, and
 * only when Prefix is set in the options. The users controller gets one more UrlPrefix in its
 * endpoint metadata. Each other identity controller has its first selector's attribute route
 * replaced with the prefix segments, a fixed resource name and the OData template. A controller is
 * matched by its EntityObjectController base type and, for most kinds, by a use-case interface in
 * its first constructor. A route is then applied only if its Disable flag is off and
 * EndpointsBuilder.TryGetModelo finds an EDM model under the matching tag when Apply runs, so
 * those models must be registered before the application model is built.
 */
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Dalrazo.OData.Convenciones;
using Dalrazo.OData.Constantes;
using Dalrazo.Convenciones;
using Microsoft.Extensions.Options;
using Dalrazo.Modelos.Dominio;
using Dalrazo.OData.Configuraciones;
using Microsoft.OData.ModelBuilder;
using Dalrazo.Identity.CasosDeUso;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Controllers;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Constantes;
using static Dalrazo.Identity.Extensiones.IdentityExtensions;
using Microsoft.OData.Edm;

namespace Dalrazo.Identity.Convenciones;

/// <summary>
/// TUser is the domain user type used in the role, scope and audit entity types, and TUsuario is
/// the type used in the DTO-side generic arguments, so both must match the controllers' generic
/// arguments exactly for the type checks to succeed.
/// </summary>
public class ConvencionPrefijoIdentity<TUser, TUsuario> : ConvencionPrefijo where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
    
    /// <summary>
    /// Read on every Apply call through Value, so the prefix, tags and Disable flags decide which
    /// controllers are rerouted.
    /// </summary>
    protected readonly IOptions<IdentityEndpointOptions> Opciones;
    /// <summary>
    /// Asked for the EDM model under each tag, and a controller whose tag has no model keeps its
    /// route.
    /// </summary>
    protected readonly IIdentityEndpointRouteBuilder EndpointsBuilder;

    /// <summary>
    /// Both dependencies are stored without null checks, and Apply dereferences them.
    /// </summary>
    public ConvencionPrefijoIdentity(IOptions<IdentityEndpointOptions> p_opciones, IIdentityEndpointRouteBuilder p_endpointsBuilder)
    {
        Opciones = p_opciones;
        EndpointsBuilder = p_endpointsBuilder;
    }

    /// <summary>
    /// Aplica el prefijo de la ruta a los endpoints necesarios
    /// </summary>
    /// <param name="p_controller">Controlador al que se puede aplicar la convención.</param>
    public override void Apply(ControllerModel p_controller)
    {
        // A null, empty or whitespace Prefix makes Apply a no-op for every controller.
        if (!String.IsNullOrWhiteSpace(Opciones.Value.Prefix))
        {
            //Si el controlador es de tipo EntityObject
            if (p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Usuario<TUsuario>, TUsuario, Usuario<TUsuario>, TUsuario>)) && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoUsuarios<TUsuario>)) ?? false) && !Opciones.Value.DisableUserManagement && EndpointsBuilder.TryGetModelo(Opciones.Value.UsersTag, out IEdmModel? edmModelUsers))
            {   
                // Takes the first UrlPrefix found across all selectors' metadata, or null when
                // none has one.
                UrlPrefix urlPrefixBase = p_controller.Selectors.SelectMany(s => s.EndpointMetadata.Where(m => m is UrlPrefix).Select(m => m as UrlPrefix)).FirstOrDefault();
                // Prefix is non-empty here, so the segment is "Prefix/usuarios", for example
                // "api/usuarios", and an existing UrlPrefix "v1" yields "api/usuarios/v1".
                String segmentoBase = $"{(String.IsNullOrWhiteSpace(Opciones.Value.Prefix) ? "" : $"{Opciones.Value.Prefix}/")}usuarios";
                // With no selector carrying a UrlPrefix, the first selector gets the new one.
                (p_controller.Selectors.FirstOrDefault(s => s.EndpointMetadata.Any(m => m is UrlPrefix)) ?? p_controller.Selectors.First()).EndpointMetadata.Add(new UrlPrefix($"{segmentoBase}" + $"{(urlPrefixBase == null ? "" : $"/{urlPrefixBase.Prefix}")}"));
            }
            //Comprobaciones de gestión del modelo
            bool esRolDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Rol<TUser>, RolDto<TUsuario>, Rol<TUser>, RolDto<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoRoles<TUsuario>)) ?? false);
            // Like the role check, each flag needs both the base type and a matching use-case
            // parameter in the first constructor, and a controller with no public constructor
            // gives false.
            bool esRolUsuarioDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<RolUsuario<TUser>, RolUsuario<TUsuario>, RolUsuario<TUser>, RolUsuario<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoRolesUsuario<TUsuario>)) ?? false);
            // The scope, user-scope and role-scope flags below follow the same two-part rule with
            // their own entity and use-case types.
            bool esAlcanceDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Alcance<TUser>, AlcanceDto<TUsuario>, Alcance<TUser>, AlcanceDto<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcances<TUsuario>)) ?? false);
            bool esAlcanceUsuarioDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>, AlcanceUsuario<TUser>, AlcanceUsuario<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcancesUsuario<TUsuario>)) ?? false);
            bool esAlcanceRolDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<AlcanceRol<TUser>, AlcanceRol<TUsuario>, AlcanceRol<TUser>, AlcanceRol<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoAlcancesRol<TUsuario>)) ?? false);
            bool esPerfilDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<PerfilUsuario<TUser>, PerfilUsuario<TUsuario>, PerfilUsuario<TUser>, PerfilUsuario<TUsuario>>))
                && (p_controller.ControllerType.GetConstructors().FirstOrDefault()?.GetParameters().Any(p => p.ParameterType == typeof(ICasosDeUsoPerfilesUsuario<TUsuario>)) ?? false);
            // Cultures, time zones and audits are matched by base type alone, with no constructor
            // check.
            bool esCulturaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.Cultura, Modelos.Dtos.Cultura, Modelos.Dominio.Cultura, Modelos.Dtos.Cultura>));
            bool esZonaHorariaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Modelos.Dtos.ZonaHoraria, Modelos.Dtos.ZonaHoraria, Modelos.Dominio.ZonaHoraria, Modelos.Dtos.ZonaHoraria>));
            // The audit base type mixes Auditoria<TUsuario> and Auditoria<TUser> in its arguments,
            // so both must match the controller's declaration.
            bool esAuditoriaDisponible = p_controller.ControllerType.IsAssignableTo(typeof(EntityObjectController<Auditoria<TUsuario>, Auditoria<TUsuario>, Auditoria<TUser>, Auditoria<TUsuario>>));

            //Con prefijo de ruta
            string[] prefijo = Opciones.Value.Prefix.Trim('/').Split('/');
            //Service root segments (Ruta relativa de la API)
            if (!Opciones.Value.DisableRoleManagement && esRolDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelRoles))
            {
                // With Prefix "/api/identity/", trimming and splitting gives ["api","identity"],
                // so the name is "api.identity.roles" and the template is "api/identity/roles/"
                // followed by the OData template pattern.
                addPrefix(p_controller, prefijo, "roles");
            }
            // User roles, scopes, user scopes and role scopes are all gated on the model
            // registered under RolesTag, each with its own Disable flag.
            if (!Opciones.Value.DisableUserRoleManagement && esRolUsuarioDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelRolUsuario))
            {
                // Each if is independent, so a controller matching several conditions ends with
                // the route from the last one applied.
                addPrefix(p_controller, prefijo, "roles-usuario");
            }
            if (!Opciones.Value.DisableScopeManagement && esAlcanceDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcance))
            {
                addPrefix(p_controller, prefijo, "alcances");
            }
            if (!Opciones.Value.DisableUserScopeManagement && esAlcanceUsuarioDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcanceUsuario))
            {
                addPrefix(p_controller, prefijo, "alcances-usuario");
            }
            if (!Opciones.Value.DisableRoleScopeManagement && esAlcanceRolDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.RolesTag, out IEdmModel? edmModelAlcanceRol))
            {
                addPrefix(p_controller, prefijo, "alcances-rol");
            }
            // Profiles, cultures and time zones share DisableUserProfileManagement and the
            // ProfilesTag model, so one flag turns off all three routes.
            if (!Opciones.Value.DisableUserProfileManagement && esPerfilDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelPerfiles))
            {
                addPrefix(p_controller, prefijo, "perfiles");
            }
            if (!Opciones.Value.DisableUserProfileManagement && esCulturaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelCulturas))
            {
                addPrefix(p_controller, prefijo, "culturas");
            }
            if (!Opciones.Value.DisableUserProfileManagement && esZonaHorariaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.ProfilesTag, out IEdmModel? edmModelZonasHorarias))
            {
                addPrefix(p_controller, prefijo, "zonas-horarias");
            }
            // Audits have their own flag and require a model under AuditsTag.
            if (!Opciones.Value.DisableAuditManagement && esAuditoriaDisponible && EndpointsBuilder.TryGetModelo(Opciones.Value.AuditsTag, out IEdmModel? edmModelAuditorias))
            {
                addPrefix(p_controller, prefijo, "auditorias");
            }
        }
    }

    /// <summary>
    /// Aplica el prefijo de la ruta a un controlador.
    /// </summary>
    /// <param name="p_controller">El controlador al cual aplicar el prefijo.</param>
    /// <param name="p_prefijo">El array de segmentos de prefijo.</param>
    /// <param name="p_nombre">El nombre del segmento final.</param>
    private void addPrefix(ControllerModel p_controller, string[] p_prefijo, string p_nombre)
    {
        // Appends the resource name to the prefix segments without changing the caller's array.
        string[] ruta = p_prefijo.Concat(new String[] { p_nombre }).ToArray();
        // Replaces only the first selector's attribute route, so the controller must have at least
        // one selector, and any template it had there is discarded.
        p_controller.Selectors[0].AttributeRouteModel = new AttributeRouteModel()
        {
            Name = String.Join('.', ruta),
            Template = String.Join('/', ruta.Concat(new String[] { ODataConstants.TemplatePattern }))
        };
    }
}
