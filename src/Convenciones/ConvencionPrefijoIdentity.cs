/*
 * Rewrites the attribute routes of the identity controllers to use the configured prefix and tags
 * each selector for API docs. It then defers to OData's standard AttributeRoutingConvention.
 * AppliesToController accepts the same eleven controllers as the activation convention.
 * AppliesToAction edits every selector that has an attribute route: "identity/" is replaced by
 * Prefix plus a slash, or removed when Prefix is null, and a TagsAttribute for the controller's
 * area is added. The result always comes from the base convention, which sees the rewritten
 * templates.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.AspNetCore.OData.Routing.Parser;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Controladores;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Convenciones;

/// <summary>
/// Convención de prefijo para endpoints de Identity.
/// </summary>
/// <typeparam name="TUser">Tipo de usuario</typeparam>
/// <typeparam name="TUsuario">Tipo de usuario para la capa Dto</typeparam>
public class ConvencionPrefijoIdentity<TUser, TUsuario> : IODataControllerActionConvention
    where TUser : User<TUser>, new()
    where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Opciones de endpoints de Identity.
    /// </summary>
    private readonly IdentityExtensions.IdentityEndpointOptions opciones;

    /// <summary>
    /// Convención de rutas de atributos estándar.
    /// </summary>
    private readonly AttributeRoutingConvention baseConvention;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="opciones">Opciones de endpoints de Identity.</param>
    /// <param name="logger">Logger.</param>
    /// <param name="parser">Plantilla de rutas de atributos.</param>
    public ConvencionPrefijoIdentity(IOptions<IdentityExtensions.IdentityEndpointOptions> opciones, ILogger<AttributeRoutingConvention> logger, IODataPathTemplateParser parser)
    {
        // Convención de rutas de atributos estándar de OData.
        baseConvention = new AttributeRoutingConvention(logger, parser);

        // Se guardan las opciones.
        this.opciones = opciones.Value;
    }

    /// <summary>
    /// Order.
    /// </summary>
    public int Order => -10000;

    /// <summary>
    /// Aplica a controladores.
    /// </summary>
    /// <param name="context">Contexto.</param>
    /// <returns><c>true</c>, aplica; en caso contrario, <c>false</c>.</returns>
    public bool AppliesToController(ODataControllerActionContext context)
    {
        Type tipoControlador = context.Controller.ControllerType.AsType();

        // The account controller is closed over TUser and all others over TUsuario, as in
        // IdentityControllerFeatureProvider.
        if (tipoControlador.IsAssignableTo(typeof(MiCuentaController<TUser>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(UsuariosController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(RolesController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(RolesUsuarioController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(AlcancesController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(AlcancesUsuarioController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(AlcancesRolController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(PerfilesUsuarioController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(CulturasController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(ZonasHorariasController<TUsuario>)))
            return true;

        if (tipoControlador.IsAssignableTo(typeof(AuditoriasController<TUsuario>)))
            return true;

        // Any other controller is declined.
        return false;
    }

    /// <summary>
    /// Aplica a acciones.
    /// </summary>
    /// <param name="context">Contexto.</param>
    /// <returns><c>true</c>, aplica; en caso contrario, <c>false</c>.</returns>
    public bool AppliesToAction(ODataControllerActionContext context)
    {
        Type tipoControlador = context.Controller.ControllerType.AsType();

        // The same list as AppliesToController; actions of other controllers skip the rewrite but
        // still reach the base convention.
        if (tipoControlador.IsAssignableTo(typeof(MiCuentaController<TUser>)) ||
            tipoControlador.IsAssignableTo(typeof(UsuariosController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(RolesController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(RolesUsuarioController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(AlcancesController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(AlcancesUsuarioController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(AlcancesRolController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(PerfilesUsuarioController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(CulturasController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(ZonasHorariasController<TUsuario>)) ||
            tipoControlador.IsAssignableTo(typeof(AuditoriasController<TUsuario>)))
        {
            // Every selector of the action is processed, so each of its routes gets the rewrite.
            foreach (var selector in context.Action.Selectors)
            {
                // Selectors without an attribute route are left untouched and get no tag.
                if (selector.AttributeRouteModel is not null)
                {
                    // Replace changes every occurrence of "identity/". For example,
                    // "identity/roles" with Prefix "api/id" becomes "api/id/roles", and with a
                    // null Prefix it becomes "roles". An empty Prefix yields "/roles", and the
                    // default Prefix "identity" leaves the template as it was.
                    selector.AttributeRouteModel.Template = selector.AttributeRouteModel.Template?.Replace("identity/", opciones.Prefix is null ? "" : opciones.Prefix + "/");

                    // Tags are added per selector, so an action with two attribute routes gets a
                    // tag on each; a null tag option becomes an empty tag name.
                    if (tipoControlador.IsAssignableTo(typeof(MiCuentaController<TUser>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.Tag ?? string.Empty));

                    if (tipoControlador.IsAssignableTo(typeof(UsuariosController<TUsuario>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.UsersTag ?? string.Empty));

                    // Roles and user roles share RolesTag.
                    if (tipoControlador.IsAssignableTo(typeof(RolesController<TUsuario>)) ||
                        tipoControlador.IsAssignableTo(typeof(RolesUsuarioController<TUsuario>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.RolesTag ?? string.Empty));

                    // All three scope controllers share ScopesTag.
                    if (tipoControlador.IsAssignableTo(typeof(AlcancesController<TUsuario>)) ||
                        tipoControlador.IsAssignableTo(typeof(AlcancesUsuarioController<TUsuario>)) ||
                        tipoControlador.IsAssignableTo(typeof(AlcancesRolController<TUsuario>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.ScopesTag ?? string.Empty));

                    // Profiles, cultures and time zones share ProfilesTag, matching the single
                    // flag that enables them.
                    if (tipoControlador.IsAssignableTo(typeof(PerfilesUsuarioController<TUsuario>)) ||
                        tipoControlador.IsAssignableTo(typeof(CulturasController<TUsuario>)) ||
                        tipoControlador.IsAssignableTo(typeof(ZonasHorariasController<TUsuario>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.ProfilesTag ?? string.Empty));


                    if (tipoControlador.IsAssignableTo(typeof(AuditoriasController<TUsuario>)))
                        selector.EndpointMetadata.Add(new TagsAttribute(opciones.AuditsTag ?? string.Empty));
                }
            }
        }

        // The base convention runs after the edits, so the routes it registers use the prefixed
        // templates.
        return baseConvention.AppliesToAction(context);
    }
}
