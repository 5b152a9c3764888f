/*
 * Wraps a data-producing delegate in a per-user cache lookup keyed by the OData query text.
 * GetAsync returns a deferred function that builds the key with RawQueryString. On a hit it
 * returns the cached value; on a miss it runs the delegate and stores the result. Either way it
 * calls SetCacheHeaders before returning.
 */
using Microsoft.AspNetCore.OData.Query;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Identity.Servicios.Cache;

namespace Dalrazo.Identity.Extensiones
{
    public static class CacheExtensions
    {
        /// <summary>
        /// Nothing is looked up until the returned function is invoked, and each invocation repeats
        /// the lookup.
        /// </summary>
        public static Func<Task<T>> GetAsync<T>(this IServicioCacheUsuarios servicioCache, string userId, ODataQueryOptions options, Func<Task<T>> delegado)
        {
            return async () =>
            {
                string queryOdata = options.RawQueryString();

                var respuesta = await servicioCache.ObtenerAsync<T>(userId, queryOdata, CancellationToken.None).ConfigureAwait(false);

                // A null from the lookup counts as a miss and falls through to the delegate.
                if(respuesta != null)
                {
                    servicioCache.Logs.LogInformation("Respuesta cacheada para usuario " + userId + " y query " + queryOdata);
                    servicioCache.SetCacheHeaders();
                    return respuesta;
                }

                // If the delegate throws, nothing is stored and no headers are set.
                T resultado = await delegado();

                await servicioCache.GuardarAsync(userId, queryOdata, resultado, CancellationToken.None).ConfigureAwait(false);

                servicioCache.SetCacheHeaders();

                return resultado;
            };
        }

        public static string RawQueryString(this ODataQueryOptions options)
        {
            var r = options.RawValues;

            // Options are joined in this fixed order with no separator, whatever their order in
            // the URL; $filter "a eq 1" and $top "5" give "$filter=a eq 1$top=5".
            return $"{RawQueryElement(r.Apply, "$apply")}" +
                   $"{RawQueryElement(r.Compute, "$compute")}" +
                   $"{RawQueryElement(r.Count, "$count")}" +
                   $"{RawQueryElement(r.DeltaToken, "$deltaToken")}" +
                   $"{RawQueryElement(r.Expand, "$expand")}" +
                   $"{RawQueryElement(r.Filter, "$filter")}" +
                   $"{RawQueryElement(r.Format, "$format")}" +
                   $"{RawQueryElement(r.OrderBy, "$orderby")}" +
                   $"{RawQueryElement(r.Search, "$search")}" +
                   $"{RawQueryElement(r.Select, "$select")}" +
                   $"{RawQueryElement(r.Skip, "$skip")}" +
                   $"{RawQueryElement(r.SkipToken, "$skipToken")}" +
                   $"{RawQueryElement(r.Top, "$top")}";
        }

        static string RawQueryElement(string value, string key)
        {
            // Null and empty options are dropped, so a request with no options yields an empty
            // key.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return key + "=" + value;
        }
    }
}
