using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrazo.Identity.Autorizacion.Requerimientos;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Autorizacion;

/// <summary>
/// Handler que verifica si un contexto de autorización contiene los permisos necesarios
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class HandlerDeAutorizacionDePermisos<TUser> : AuthorizationHandler<RequerimientoDePermisos> where TUser : User<TUser>
{
    /// <summary>
    /// Checks permission claims against the per-request user context.
    /// </summary>
    public HandlerDeAutorizacionDePermisos
    (
        IHttpContextAccessor p_httpcontextAccesor
    )
    {
        _accesor = p_httpcontextAccesor;
    }

    protected readonly IHttpContextAccessor _accesor;
    
    /// <summary>
    /// The context is loaded lazily and cached in HttpContext.Items, so other handlers in the same
    /// request reuse it. A recorded load error blocks the reload.
    /// </summary>
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, RequerimientoDePermisos requirement)
    {
        //Se carga el contexto del usuario cuando no está en el Items
        if  (!_accesor.HttpContext!.Items.ContainsKey(ContextoKeys.CONTEXT_USR_ITEM_KEY) && !_accesor.HttpContext.Items.ContainsKey(ContextoKeys.ERROR_CONTEXT_USR_ITEM_KEY))
        {
            ILoaderContextoUsuario loader = _accesor.HttpContext!.RequestServices.GetRequiredService<ILoaderContextoUsuario>();
            _accesor.HttpContext!.Items[ContextoKeys.CONTEXT_USR_ITEM_KEY] = await loader.CargarContextoUsuario();
        }
        //Se obtiene el contexto del usuario
        ContextoUsuario? usuario = _accesor?.HttpContext?.Items[ContextoKeys.CONTEXT_USR_ITEM_KEY] as ContextoUsuario;
        
        if (usuario != null && usuario.Loaded)
        {
            //Se comprueban si el usuario contiene los permisos requeridos
            bool success;
            if (requirement.ChecksAllPermissions)
            {
                // All mode: every group needs one matching claim, and SuperAdmin passes every
                // group. Null groups deny.
                success = requirement.PermissionGroups?.All(g => g.Any(p => usuario.HasClaim(p)) || usuario.SuperAdmin) ?? false;
            }
            else
            {
                // Any mode: one group with a matching claim is enough, and SuperAdmin passes as in
                // all mode. Null groups deny.
                success = requirement.PermissionGroups?.Any(g => g.Any(p => usuario.HasClaim(p)) || usuario.SuperAdmin) ?? false;
            }
            
            // The handler never calls Fail; it only leaves the requirement unsatisfied.
            if (success)
            {
                context.Succeed(requirement);
            }
        }

        
    }
}
