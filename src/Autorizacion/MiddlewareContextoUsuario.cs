/*
 * Per-request middleware that resolves ILoaderContextoUsuario from the request's service scope and
 * awaits its load before handing off, so that later components see the loaded user context.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Autorizacion
{
    public class MiddlewareContextoUsuario
    {
        private readonly RequestDelegate _siguiente;

        public MiddlewareContextoUsuario(RequestDelegate p_siguiente)
        {
            _siguiente = p_siguiente;
        }

        public virtual async Task InvokeAsync(HttpContext contexto)
        {
            await contexto.RequestServices.GetRequiredService<ILoaderContextoUsuario>().LoadContextoUsuarioAsync();

            await _siguiente.Invoke(contexto);
        }
    }
}
