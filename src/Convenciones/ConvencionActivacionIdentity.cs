/*
 * Switches identity endpoints off according to IdentityEndpointOptions during OData's
 * action-convention pass. AppliesToController accepts the eleven identity controllers by
 * assignability to their closed types. AppliesToAction hides a disabled action from API Explorer,
 * clears its selectors so it has no route, and returns true; for an enabled action it returns
 * false. Order is -20000, while ConvencionPrefijoIdentity uses -10000.
 */
using Microsoft.AspNetCore.OData.Routing.Conventions;
using Microsoft.AspNetCore.OData.Routing.Parser;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Controladores;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Convenciones;

/// <summary>
/// Convención de activación para endpoints de Identity.
/// </summary>
/// <typeparam name="TUser">Tipo de usuario</typeparam>
/// <typeparam name="TUsuario">Tipo de usuario para la capa Dto</typeparam>
public class ConvencionActivacionIdentity<TUser, TUsuario> : IODataControllerActionConvention
    where TUser : User<TUser>, new()
    where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Opciones de endpoints de Identity.
    /// </summary>
    private readonly IdentityExtensions.IdentityEndpointOptions opciones;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="opciones">Opciones de endpoints de Identity.</param>
    public ConvencionActivacionIdentity(IOptions<IdentityExtensions.IdentityEndpointOptions> opciones)
    {
        // Value is read once here; the convention is registered as a singleton in
        // ConfiguracionesIdentity, so later changes to the options are not seen.
        this.opciones = opciones.Value;
    }

    /// <summary>
    /// Order.
    /// </summary>
    public int Order => -20000;

    /// <summary>
    /// Aplica a controladores.
    /// </summary>
    /// <param name="context">Contexto.</param>
    /// <returns><c>true</c>, aplica; en caso contrario, <c>false</c>.</returns>
    public bool AppliesToController(ODataControllerActionContext context)
    {
        // ControllerType is a TypeInfo; AsType gives the Type used for the assignability checks.
        Type tipoControlador = context.Controller.ControllerType.AsType();

        // MiCuentaController is closed over TUser and every other controller over TUsuario,
        // matching the closings IdentityControllerFeatureProvider registers.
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

        // Any controller outside this list is declined.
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

        // Account actions are matched by name, one option per action. An unlisted name, or a
        // listed one whose option is off, falls through to the later checks and ends with false.
        if (tipoControlador.IsAssignableTo(typeof(MiCuentaController<TUser>)))
        {
            // Hiding from API Explorer removes the action from generated docs, and clearing the
            // selectors leaves it with no route; for example, DisableRegister true leaves Register
            // unreachable.
            if (context.Action.ActionName == "Register" && opciones.DisableRegister)
            {
                // Each disabled branch does the same two steps and returns at once, so no later
                // check runs for that action.
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "Login" && opciones.DisableLogin)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "Refresh" && opciones.DisableRefresh)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "ConfirmEmail" && opciones.DisableConfirmEmail)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            // ResendConfirmEmail is tied to DisableResendConfirmationEmail, and ResetPassword
            // below to DisableResetPassword.
            if (context.Action.ActionName == "ResendConfirmEmail" && opciones.DisableResendConfirmationEmail)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "ForgotPassword" && opciones.DisableForgotPassword)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "ResetPassword" && opciones.DisableResetPassword)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            // The TwoFactor action follows DisableManage2fa, and PostInfo follows
            // DisableManageInfo.
            if (context.Action.ActionName == "TwoFactor" && opciones.DisableManage2fa)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "PostInfo" && opciones.DisableManageInfo)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }
        }

        // DisableUserManagement hides every action of the users controller before the create, edit
        // and delete flags are looked at.
        if (tipoControlador.IsAssignableTo(typeof(UsuariosController<TUsuario>)))
        {
            if (opciones.DisableUserManagement)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            // With management on, only the named action is hidden. For example,
            // DisableUserCreation alone removes PostUsuario and keeps reads, PutUsuario and
            // DeleteUsuario.
            if (context.Action.ActionName == "PostUsuario" && opciones.DisableUserCreation)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            if (context.Action.ActionName == "PutUsuario" && opciones.DisableUserEdition)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }

            // These three per-action flags matter only while DisableUserManagement is false.
            if (context.Action.ActionName == "DeleteUsuario" && opciones.DisableUserDeletion)
            {
                context.Action.ApiExplorer.IsVisible = false;
                context.Action.Selectors.Clear();
                return true;
            }
        }

        // The remaining controllers are switched off as a whole: one flag hides all of their
        // actions.
        if (tipoControlador.IsAssignableTo(typeof(RolesController<TUsuario>)) && opciones.DisableRoleManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        // User roles have their own flag, so roles can stay visible while role assignment is
        // hidden.
        if (tipoControlador.IsAssignableTo(typeof(RolesUsuarioController<TUsuario>)) && opciones.DisableUserRoleManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        if (tipoControlador.IsAssignableTo(typeof(AlcancesController<TUsuario>)) && opciones.DisableScopeManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        // User-scope and role-scope controllers likewise have flags separate from the one for the
        // scope catalogue.
        if (tipoControlador.IsAssignableTo(typeof(AlcancesUsuarioController<TUsuario>)) && opciones.DisableUserScopeManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        if (tipoControlador.IsAssignableTo(typeof(AlcancesRolController<TUsuario>)) && opciones.DisableRoleScopeManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        if (tipoControlador.IsAssignableTo(typeof(PerfilesUsuarioController<TUsuario>)) && opciones.DisableUserProfileManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        // Cultures and time zones follow the profile flag, not a flag of their own.
        if (tipoControlador.IsAssignableTo(typeof(CulturasController<TUsuario>)) && opciones.DisableUserProfileManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        if (tipoControlador.IsAssignableTo(typeof(ZonasHorariasController<TUsuario>)) && opciones.DisableUserProfileManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }

        if (tipoControlador.IsAssignableTo(typeof(AuditoriasController<TUsuario>)) && opciones.DisableAuditManagement)
        {
            context.Action.ApiExplorer.IsVisible = false;
            context.Action.Selectors.Clear();
            return true;
        }
        
        // Returned for enabled actions and for controllers this convention does not list.
        return false;
    }
}
