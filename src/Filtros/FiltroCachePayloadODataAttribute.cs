using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Dalrazo.Identity.Servicios.Cache;

namespace Dalrazo.Identity.Filtros;

/// <summary>
/// Sirve la respuesta de la acción desde la caché del proveedor indicado y guarda en ella las
/// respuestas correctas.
/// </summary>
/// <param name="tipoProveedor">Tipo del <see cref="IProveedorCachePayloadOData"/>, registrado en DI.</param>
[AttributeUsage(AttributeTargets.Method)]
public class FiltroCachePayloadODataAttribute(Type tipoProveedor) : Attribute, IFilterFactory
{
    public bool IsReusable => false;

    public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
        => new FiltroCachePayloadOData((IProveedorCachePayloadOData)serviceProvider.GetRequiredService(tipoProveedor));

    /// <summary>
    /// The OData payload is written while the result executes, so the whole resource pipeline is
    /// wrapped and the response body is buffered to be stored.
    /// </summary>
    private class FiltroCachePayloadOData(IProveedorCachePayloadOData proveedor) : IAsyncResourceFilter
    {
        public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
        {
            HttpContext http = context.HttpContext;
            if (!proveedor.DebeAplicar(http))
            {
                await next();
                return;
            }

            PayloadCacheado? payload = await proveedor.ObtenerAsync(http, http.RequestAborted);
            if (payload != null)
            {
                await proveedor.SetCacheHeadersAsync(http, http.RequestAborted);
                // Age marks the answer as served from the cache and how long ago it was stored.
                http.Response.Headers.Age = ((long)(DateTimeOffset.UtcNow - payload.Guardado.GetValueOrDefault(DateTimeOffset.UtcNow)).TotalSeconds).ToString();
                context.Result = new ContentResult { StatusCode = payload.StatusCode, ContentType = payload.ContentType, Content = payload.Body };
                return;
            }

            Stream original = http.Response.Body;
            using var buffer = new MemoryStream();
            http.Response.Body = buffer;
            try
            {
                await next();
            }
            finally
            {
                http.Response.Body = original;
            }

            string body = System.Text.Encoding.UTF8.GetString(buffer.ToArray());
            if (http.Response.StatusCode is >= 200 and < 300)
            {
                await proveedor.GuardarAsync(http, new PayloadCacheado(http.Response.StatusCode, http.Response.ContentType ?? "application/json", body, DateTimeOffset.UtcNow), http.RequestAborted);
                await proveedor.SetCacheHeadersAsync(http, http.RequestAborted);
            }
            buffer.Position = 0;
            await buffer.CopyToAsync(original, http.RequestAborted);
        }
    }
}
