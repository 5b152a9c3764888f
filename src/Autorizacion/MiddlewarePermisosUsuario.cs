/*
 * Middleware that checks whether the request principal carries the user-id claim type set in
 * Identity options. If it does, it loads roles and then permissions from the request-scoped
 * permissions service and stores them, with the user id, on the HttpContext for later components.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Dalrazo.Identity.Extensiones;

namespace Dalrazo.Identity.Autorizacion;

public class MiddlewarePermisosUsuario(RequestDelegate p_siguiente, IOptions<IdentityOptions> options)
{
    private readonly IOptions<IdentityOptions> _options = options;
    private readonly RequestDelegate _siguiente = p_siguiente;

    public virtual async Task InvokeAsync(HttpContext contexto)
    {
        var servicioPermisosUsuario = contexto.RequestServices.GetRequiredService<IServicioPermisosUsuario>();
        var userId = contexto.User?.FindFirstValue(_options.Value.ClaimsIdentity.UserIdClaimType);

        if (userId != null)
        {
            var roles = await servicioPermisosUsuario.GetRolesUsuarioAsync();
            var permisos = await servicioPermisosUsuario.GetPermisosUsuarioAsync();

            contexto.SetUserId(userId);
            contexto.SetRoles(roles);
            contexto.SetPermisos(permisos);
        }

        // Runs for every request, so anonymous callers still reach the rest of the pipeline, just
        // without those context values set.
        await _siguiente(contexto);
    }
}
