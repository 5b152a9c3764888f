// Stand-in for the maker's Dalrazo.OData attributes (not served by any registry): rejects with 400
// the request's $ query options that the action does not admit, and those the OData parser cannot
// read (with the parser's message).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OData;

namespace Dalrazo.OData.Atributos
{
    /// <summary>Opciones de consulta OData admitidas por una acción.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FiltrosODataAttribute(AllowedQueryOptions soportados = AllowedQueryOptions.All) : ActionFilterAttribute
    {
        /// <summary>Opciones admitidas; las demás se rechazan.</summary>
        public AllowedQueryOptions Permitidos { get; set; } = soportados;

        private static readonly Dictionary<string, AllowedQueryOptions> Opciones = new(StringComparer.OrdinalIgnoreCase)
        {
            ["$filter"] = AllowedQueryOptions.Filter,
            ["$expand"] = AllowedQueryOptions.Expand,
            ["$select"] = AllowedQueryOptions.Select,
            ["$orderby"] = AllowedQueryOptions.OrderBy,
            ["$top"] = AllowedQueryOptions.Top,
            ["$skip"] = AllowedQueryOptions.Skip,
            ["$count"] = AllowedQueryOptions.Count,
            ["$format"] = AllowedQueryOptions.Format,
            ["$skiptoken"] = AllowedQueryOptions.SkipToken,
            ["$deltatoken"] = AllowedQueryOptions.DeltaToken,
            ["$apply"] = AllowedQueryOptions.Apply,
            ["$compute"] = AllowedQueryOptions.Compute,
            ["$search"] = AllowedQueryOptions.Search,
        };

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var rechazadas = context.HttpContext.Request.Query.Keys
                .Where(k => k.StartsWith('$'))
                .Where(k => !Opciones.TryGetValue(k, out var opcion) || (Permitidos & soportados & opcion) == 0)
                .ToList();
            if (rechazadas.Count > 0)
            {
                context.Result = new BadRequestObjectResult(new ProblemDetails
                {
                    Status = 400,
                    Detail = $"Opciones de consulta no admitidas: {string.Join(", ", rechazadas)}"
                });
            }
            else if (ErrorDeConsulta(context.ActionArguments.Values.OfType<ODataQueryOptions>()) is { } error)
            {
                context.Result = new BadRequestObjectResult(new ProblemDetails { Status = 400, Detail = error });
            }
        }

        /// <summary>El mensaje del analizador de la primera opción mal formada; null si todas se leen.</summary>
        private static string? ErrorDeConsulta(IEnumerable<ODataQueryOptions> consultas)
        {
            try
            {
                foreach (var consulta in consultas)
                {
                    _ = (consulta.Filter?.FilterClause, consulta.OrderBy?.OrderByClause, consulta.SelectExpand?.SelectExpandClause,
                        consulta.Top?.Value, consulta.Skip?.Value, consulta.Count?.Value);
                }
                return null;
            }
            catch (ODataException e)
            {
                return e.Message;
            }
        }
    }
}
