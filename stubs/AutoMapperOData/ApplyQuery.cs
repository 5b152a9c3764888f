// Stand-in for an AutoMapper.AspNet.OData variant (ApplyQueryAsync and entity filters) that no
// registry serves: applies the request's entity filters for the data type, projects with ProjectTo
// expanding every scalar member and the $expand paths (all maps use ExplicitExpansion), applies the
// entity filters to the rows of the expanded navigations inside the projection, applies $filter,
// $count, $orderby, $skip and $top, and hands the $select/$expand clause to the OData serializer.
using System.Collections;
using System.Linq.Expressions;
using AutoMapper.AspNet.OData.Filters;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OData.UriParser;

namespace AutoMapper.AspNet.OData.Filters
{
    /// <summary>Filtro de filas de una consulta.</summary>
    public interface IEntityFilter;

    /// <summary>Filtro de filas de las consultas sobre <typeparamref name="T"/>.</summary>
    public abstract class EntityFilterBase<T> : IEntityFilter
    {
        /// <summary>Si el filtro se aplica.</summary>
        public bool Apply { get; set; } = true;

        /// <summary>Condición que deben cumplir las filas.</summary>
        public Expression<Func<T, bool>> Filter { get; set; } = _ => true;
    }
}

namespace AutoMapper.AspNet.OData
{
    /// <summary>Aplicación de consultas OData a través de AutoMapper.</summary>
    public static class ExtensionesConsultaOData
    {
        /// <summary>Aplica la consulta OData a <paramref name="consulta"/> proyectada a <typeparamref name="TModel"/>.</summary>
        public static Task<IQueryable<TModel>> ApplyQueryAsync<TModel, TData>(this IQueryable<TData> consulta, IMapper mapper,
            ODataQueryOptions<TModel>? opciones, CancellationToken cancellationToken = default)
        {
            var proyeccion = AplicaFiltros(consulta, opciones)
                .ProjectTo<TModel>(mapper.ConfigurationProvider, null, [.. Expansiones(typeof(TModel), opciones?.SelectExpand?.SelectExpandClause, "")]);
            if (opciones != null)
            {
                // The filters also reach the rows of the expanded navigations inside the projection.
                if (proyeccion.Expression is MethodCallExpression { Method.Name: nameof(Queryable.Select) } seleccion)
                    proyeccion = proyeccion.Provider.CreateQuery<TModel>(seleccion.Update(null, [seleccion.Arguments[0],
                        new FiltroExpansiones(opciones.Request.HttpContext.RequestServices.GetServices<IEntityFilter>()).Visit(seleccion.Arguments[1])]));
                var ajustes = new ODataQuerySettings();
                if (opciones.Filter != null)
                    proyeccion = (IQueryable<TModel>)opciones.Filter.ApplyTo(proyeccion, ajustes);
                // As ODataQueryOptions.ApplyTo: the count of the filtered rows (null without $count=true), before $orderby, $skip and $top.
                if (opciones.Count != null)
                    opciones.Request.ODataFeature().TotalCount = opciones.Count.GetEntityCount(proyeccion);
                if (opciones.OrderBy != null)
                    proyeccion = opciones.OrderBy.ApplyTo(proyeccion, ajustes);
                if (opciones.Skip != null)
                    proyeccion = opciones.Skip.ApplyTo(proyeccion, ajustes);
                if (opciones.Top != null)
                    proyeccion = opciones.Top.ApplyTo(proyeccion, ajustes);
                opciones.Request.ODataFeature().SelectExpandClause = opciones.SelectExpand?.SelectExpandClause;
            }
            return Task.FromResult(proyeccion);
        }

        /// <summary>Aplica la consulta OData a una entidad; null cuando los filtros la excluyen.</summary>
        public static Task<TModel?> ApplyQueryAsync<TData, TModel>(this TData entidad, IMapper mapper,
            ODataQueryOptions<TModel>? opciones, CancellationToken cancellationToken = default)
        {
            if (!AplicaFiltros(new[] { entidad }.AsQueryable(), opciones).Any())
            {
                return Task.FromResult(default(TModel));
            }
            if (opciones != null)
            {
                opciones.Request.ODataFeature().SelectExpandClause = opciones.SelectExpand?.SelectExpandClause;
            }
            return Task.FromResult<TModel?>(mapper.Map<TModel>(entidad));
        }

        private static IQueryable<TData> AplicaFiltros<TData>(IQueryable<TData> consulta, ODataQueryOptions? opciones)
        {
            var filtros = opciones?.Request.HttpContext.RequestServices.GetServices<IEntityFilter>() ?? [];
            foreach (var filtro in filtros.OfType<EntityFilterBase<TData>>().Where(f => f.Apply))
            {
                consulta = consulta.Where(filtro.Filter);
            }
            return consulta;
        }

        /// <summary>
        /// Aplica los filtros a las navegaciones de una proyección: una colección queda en las filas que
        /// admiten (<c>.Where</c>), una navegación simple que no admiten queda en null.
        /// </summary>
        private class FiltroExpansiones(IEnumerable<IEntityFilter> filtros) : ExpressionVisitor
        {
            private readonly LambdaExpression[] _filtros = [.. filtros
                .Where(f => f.GetType().GetProperty(nameof(EntityFilterBase<object>.Apply))?.GetValue(f) is true)
                .Select(f => f.GetType().GetProperty(nameof(EntityFilterBase<object>.Filter))?.GetValue(f)).OfType<LambdaExpression>()];

            /// <summary>Condición de los filtros de <paramref name="fila"/>; null cuando ninguno se aplica a su tipo.</summary>
            private Expression? Condicion(Expression fila) => _filtros
                .Where(f => f.Parameters[0].Type.IsAssignableFrom(fila.Type))
                .Select(f => new Sustitucion(f.Parameters[0], fila).Visit(f.Body))
                .Aggregate((Expression?)null, (a, b) => a == null ? b : Expression.AndAlso(a, b));

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                // AutoMapper projects a collection as: fila.Nav.Select(...).ToList().
                node = (MethodCallExpression)base.VisitMethodCall(node);
                if (node.Method.DeclaringType != typeof(Enumerable) || !node.Method.IsGenericMethod || node.Arguments[0] is not MemberExpression coleccion)
                    return node;
                var tipo = node.Method.GetGenericArguments()[0];
                var fila = Expression.Parameter(tipo, "fila");
                var condicion = Condicion(fila);
                return condicion == null ? node : node.Update(null, [Expression.Call(typeof(Enumerable), nameof(Enumerable.Where), [tipo],
                    coleccion, Expression.Lambda(condicion, fila)), .. node.Arguments.Skip(1)]);
            }

            protected override Expression VisitConditional(ConditionalExpression node)
            {
                // AutoMapper projects a single navigation as: fila.Nav == null ? null : new Dto { ... }.
                node = (ConditionalExpression)base.VisitConditional(node);
                var condicion = node.Test is BinaryExpression { NodeType: ExpressionType.Equal, Left: MemberExpression navegacion, Right: DefaultExpression or ConstantExpression { Value: null } }
                    ? Condicion(navegacion) : null;
                return condicion == null ? node : node.Update(Expression.OrElse(node.Test, Expression.Not(condicion)), node.IfTrue, node.IfFalse);
            }
        }

        /// <summary>Sustituye un parámetro por una expresión.</summary>
        private class Sustitucion(ParameterExpression parametro, Expression valor) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node) => node == parametro ? valor : node;
        }

        private static IEnumerable<string> Expansiones(Type tipo, SelectExpandClause? clausula, string prefijo)
        {
            foreach (var propiedad in tipo.GetProperties().Where(p => EsEscalar(p.PropertyType)))
            {
                yield return prefijo + propiedad.Name;
            }
            foreach (var item in clausula?.SelectedItems.OfType<ExpandedNavigationSelectItem>() ?? [])
            {
                var nombre = item.PathToNavigationProperty.LastSegment.Identifier;
                var propiedad = tipo.GetProperty(nombre);
                if (propiedad == null)
                    continue;
                var destino = propiedad.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(propiedad.PropertyType)
                    ? propiedad.PropertyType.GetGenericArguments()[0]
                    : propiedad.PropertyType;
                yield return prefijo + nombre;
                foreach (var anidada in Expansiones(destino, item.SelectAndExpand, prefijo + nombre + "."))
                    yield return anidada;
            }
        }

        private static bool EsEscalar(Type tipo)
            => tipo == typeof(string) || tipo.IsValueType
               || (tipo.IsGenericType && typeof(IEnumerable).IsAssignableFrom(tipo) && EsEscalar(tipo.GetGenericArguments()[0]));
    }
}
