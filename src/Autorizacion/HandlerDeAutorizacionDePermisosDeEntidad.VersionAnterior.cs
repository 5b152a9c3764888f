/*
 * Decides an entity-level permission requirement for the current request. The user context is
 * loaded once per request and kept in HttpContext.Items, so later handlers of the same request
 * reuse it. Super admins pass at once, and so does every request when no entity filter is
 * registered. Otherwise the OData path picks the check: one entity addressed by key is passed to a
 * cascade-association service, which is asked whether it is reachable from the user's roles or
 * scopes, while a collection request combines the filters registered for the entity type into a
 * role query. Succeed is the only outcome the handler sets; it never calls Fail.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalrazo.Identity.Autorizacion.Requerimientos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.OData.Consultas.FiltrosEntidad;
using Microsoft.AspNetCore.OData.Abstracts;
using Microsoft.OData.UriParser;
using Dalrazo.OData.Extensiones;
using Dalrazo.Identity.Reposotios;
using Dalrazo.Extensiones;
using Dalrazo.Repositorios;
using Dalrazo.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Autorizacion.FiltrosEntidad;

namespace Dalrazo.Identity.Autorizacion;

/// <summary>
/// Handler que verifica si un contexto de autorización contiene los permisos necesarios
/// </summary>
/// <typeparam name="TUser"></typeparam>
public class HandlerDeAutorizacionDePermisosDeEntidad<TUser> : AuthorizationHandler<RequerimientoDePermisosDeEntidad> where TUser : User<TUser>
{
    /// <summary>
    /// Only the accessor is injected; the user-context loader, the filters and the association
    /// services are resolved from RequestServices inside each call, so they belong to the current
    /// request's scope.
    /// </summary>
    public HandlerDeAutorizacionDePermisosDeEntidad
    (
        IHttpContextAccessor p_httpcontextAccesor
    )
    {
        _accesor = p_httpcontextAccesor;
    }

    protected readonly IHttpContextAccessor _accesor;
    
    /// <summary>
    /// Each success path calls Succeed for this requirement only, and returning without it leaves
    /// the requirement to any other handler of the policy.
    /// </summary>
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, RequerimientoDePermisosDeEntidad requirement)
    {
        //Se carga el contexto del usuario cuando no está en el Items
        if  (!_accesor.HttpContext!.Items.ContainsKey(ContextoKeys.CONTEXT_USR_ITEM_KEY) && !_accesor.HttpContext.Items.ContainsKey(ContextoKeys.ERROR_CONTEXT_USR_ITEM_KEY))
        {
            // Loading is also skipped when the error marker is present, so a request whose context
            // failed to load is not retried by each handler.
            ILoaderContextoUsuario loader = _accesor.HttpContext!.RequestServices.GetRequiredService<ILoaderContextoUsuario>();
            // Stored under the context key so later handlers of this request, including this one
            // evaluating another requirement, read it instead of loading it again.
            _accesor.HttpContext!.Items[ContextoKeys.CONTEXT_USR_ITEM_KEY] = await loader.CargarContextoUsuario();
        }
        //Se obtiene el contexto del usuario
        ContextoUsuario? usuario = _accesor?.HttpContext?.Items[ContextoKeys.CONTEXT_USR_ITEM_KEY] as ContextoUsuario;
        
        // A missing context, one carrying an error, or a context that another handler has already
        // failed leaves the requirement unsatisfied.
        if (usuario != null && usuario.Error == null && !context.HasFailed)
        {
            // Resolving an IEnumerable of a service yields an empty sequence when none is
            // registered, and the next test treats that as nothing to restrict.
            IEnumerable<IEntityFilter> filtros = _accesor!.HttpContext!.RequestServices.GetRequiredService<IEnumerable<IEntityFilter>>();
            // A super admin passes every entity check, as does any request when the application
            // registers no entity filter at all.
            if (usuario.SuperAdmin || !filtros.Any())
            {
                context.Succeed(requirement);
            }
            else
            {
                // Keeps what precedes the first comma, so an assembly-qualified name such as
                // "A.B.Pedido, Ensamblado" becomes "A.B.Pedido", the form compared with
                // Type.FullName below; a name without a comma is kept whole.
                string tipoEntidad = requirement.TipoEntidad.Split(',')[0];
                string nombreClave = requirement.NombreParametroClaveEntidad;

                // Without an OData path, as on a route that is not OData, none of the checks runs
                // and the requirement stays unsatisfied.
                ODataPath path = _accesor!.HttpContext!.ODataFeature().Path;
                if (path != null)
                {
                    // Entidad individual
                    KeySegment? clave = path.OfType<KeySegment>().LastOrDefault();
                    // The last key segment of the path is the one checked. The branches are tried
                    // in order: the first applies when any registered filter targets the requested
                    // type or a role type, the second when one targets a scope, scope-role or
                    // audit type, and the third when one targets a user-scope type. Types are
                    // compared by generic definition, so Role<AppUser> is matched as
                    // "Dalrazo.Identity.Modelos.Dominio.Role`1".
                    if (clave != null)
                    {
                        // Se buscan en los filtros de la base de datos si contiene la entidad
                        if (filtros.SelectMany(filtro => filtro.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityFilter<,>))).Any(filtro => filtro.GetGenericArguments()[1].FullName == tipoEntidad
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(Role<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(RolDto<>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(RolUsuario<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(RolUsuarioDto<>).Name}"))
                        {
                            // Se obtiene el identificador de la entidad
                            var id = clave?.Keys.FirstOrDefault(k => k.Key == nombreClave).Value?.ToString()?.Trim('\'');
                            // The key is found by the requirement's key-parameter name and
                            // stripped of OData quotes, so the key value "'r1'" becomes "r1"; with
                            // no key of that name the default pair gives a null id and nothing
                            // succeeds.
                            if (id != null)
                            {
                                // Se buscan el rol en la lista de asociaciones en cascada de la entidad mediante la clausula de la policy requerida (claim)
                                IServicioAsociacionesCascadaEntidades<Role<TUser>, string, string>? servicioAsociacionesEntidad =
                                    (new[] { "ASC", "DESC" })
                                    .SelectMany(ordenamiento => _accesor.HttpContext
                                        .RequestServices
                                        .GetServices<IServicioAsociacionesCascadaEntidades<Role<TUser>, string, string>>()
                                        .Where(s => s.TipoServicio == $"{tipoEntidad}/{requirement.Claim}/{ordenamiento}"))
                                            .FirstOrDefault();
                                // The service used is the first whose TipoServicio is
                                // "{type}/{claim}/ASC", then ".../DESC", because SelectMany keeps
                                // the ASC matches first, e.g. "A.B.Pedido/PedidosVer/ASC"; when
                                // none is registered the requirement is not met.
                                if (servicioAsociacionesEntidad != null)
                                {
                                    // Se comprueba si la entidad esta incluida en su estructura de relaciones en cascada
                                    if (servicioAsociacionesEntidad.ExistenciaEnRelacionesEnCascadaEntidad(id, usuario.ObtenerIdsRoles()))
                                    {
                                        context.Succeed(requirement);
                                    }
                                }
                            }
                        }
                        else if (filtros.SelectMany(filtro => filtro.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityFilter<,>))).Any(filtro => nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(Alcance<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(AlcanceDto<>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(AlcanceRol<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(AlcanceRolDto<>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(Auditoria<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(Auditoria<>).Name}"))
                        {
                            // Unlike the role branch, this takes the first key whatever its name.
                            string id = clave?.Keys.First().Value.ToString()?.Trim('\'')!;
                            if (id != null)
                            {
                                IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>? servicioAsociacionesEntidad =
                                    (new[] { "ASC", "DESC" })
                                    .SelectMany(ordenamiento => _accesor.HttpContext
                                        .RequestServices
                                        .GetServices<IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>>()
                                        .Where(s => s.TipoServicio == $"{tipoEntidad}/{requirement.Claim}/{ordenamiento}"))
                                            .FirstOrDefault();
                                // The scope ids passed are those the user context returns for the
                                // requirement's claim, and the service registered for the
                                // requested type is asked first.
                                if (servicioAsociacionesEntidad != null && servicioAsociacionesEntidad.ExistenciaEnRelacionesEnCascadaEntidad(id, usuario.ObtenerIdsAlcances(requirement.Claim)))
                                {
                                    context.Succeed(requirement);
                                }
                                else
                                {
                                    // Fallback through the AlcanceRol service, still for the
                                    // addressed entity.
                                    IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>? servicioAsociacionesEntidad2 =
                                        (new[] { "ASC", "DESC" })
                                        .SelectMany(ordenamiento => _accesor.HttpContext
                                            .RequestServices
                                            .GetServices<IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>>()
                                            .Where(s => s.TipoServicio == $"AlcanceRol/{requirement.Claim}/{ordenamiento}"))
                                                .FirstOrDefault();
                                    // The fallback looks up the service registered as
                                    // "AlcanceRol/{claim}/ASC" or its DESC variant, and checks the
                                    // same id against the same scope ids.
                                    if (servicioAsociacionesEntidad2 != null && servicioAsociacionesEntidad2.ExistenciaEnRelacionesEnCascadaEntidad(id, usuario.ObtenerIdsAlcances(requirement.Claim)))
                                    {
                                        context.Succeed(requirement);
                                    }
                                }
                            }
                        }
                        else if (filtros.SelectMany(filtro => filtro.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityFilter<,>))).Any(filtro => nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dominio.{typeof(AlcanceUsuario<TUser>).Name}"
                        || nombreTipo(filtro.GetGenericArguments()[1]) == $"Dalrazo.Identity.Modelos.Dtos.{typeof(AlcanceUsuarioDto<>).Name}"))
                        {
                            // As in the scope branch, the first key is taken regardless of its
                            // name.
                            string id = clave?.Keys.First().Value.ToString()!.Trim('\'')!;
                            if (id != null)
                            {
                                IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>? servicioAsociacionesEntidad =
                                    (new[] { "ASC", "DESC" })
                                    .SelectMany(ordenamiento => _accesor.HttpContext
                                        .RequestServices
                                        .GetServices<IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>>()
                                        .Where(s => s.TipoServicio == $"{tipoEntidad}/{requirement.Claim}/{ordenamiento}"))
                                            .FirstOrDefault();
                                if (servicioAsociacionesEntidad != null && servicioAsociacionesEntidad.ExistenciaEnRelacionesEnCascadaEntidad(id, usuario.ObtenerIdsAlcances(requirement.Claim)))
                                {
                                    context.Succeed(requirement);
                                }
                                else
                                {
                                    // The fallback is keyed "AlcanceUsuario/{claim}/..." instead
                                    // of AlcanceRol; the check is otherwise the same.
                                    IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>? servicioAsociacionesEntidad2 =
                                        (new[] { "ASC", "DESC" })
                                        .SelectMany(ordenamiento => _accesor.HttpContext
                                            .RequestServices
                                            .GetServices<IServicioAsociacionesCascadaEntidades<Alcance<TUser>, string, string>>()
                                            .Where(s => s.TipoServicio == $"AlcanceUsuario/{requirement.Claim}/{ordenamiento}"))
                                                .FirstOrDefault();
                                    if (servicioAsociacionesEntidad2 != null && servicioAsociacionesEntidad2.ExistenciaEnRelacionesEnCascadaEntidad(id, usuario.ObtenerIdsAlcances(requirement.Claim)))
                                    {
                                        context.Succeed(requirement);
                                    }
                                }
                            }
                        }
                    }
                    // Entidades de una colección
                    else
                    {
                        //Se buscan y combinan todos los posibles filtros de la entidad
                        IEnumerable<IEntityFilter> filtrosEnumerable = filtros.Where(filtro => filtro.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityFilter<,>) && i.GetGenericArguments()[1].FullName == tipoEntidad));
                        // Here the entity types must match tipoEntidad by exact FullName, without
                        // the generic-definition comparison used for single entities. The fold
                        // seeds with the first filter and combines the rest in order, so f1, f2,
                        // f3 give Combinar(Combinar(f1, f2), f3). A single filter is kept as it
                        // is, and no filter gives null, which leaves the requirement unsatisfied.
                        IEntityFilter? filtroResultante = filtrosEnumerable.Skip(1).Aggregate(filtrosEnumerable.FirstOrDefault(), (IEntityFilter? f1, IEntityFilter? f2) => CombinadorDeFiltros.Combinar(f1, f2));
                        //Si existen posibles filtros de la entidad en la BD
                        if (filtroResultante != null)
                        {
                            //Se obtienen los ids de los roles
                            IEnumerable<string> idsRolesUsuario = usuario.ObtenerIdsRoles();
                            //Se construye una consulta `Any` que comprueba si entre los ids de los roles del usuario hay alguna que se corresponda con los existentes en la BD para validar la autorizacion
                            IQueryable<Role<TUser>> consulta = ConstructorDeConsultasDeManera<Role<TUser>>.ConstruirConsultaAny(filtroResultante, r => idsRolesUsuario.Any(id => id == r.Id));
                            //Se filtra a los roles del usuario
                            bool tieneRol = consulta.HasFilter();
                        
                            //Si la consulta no aplica filtro sobre los roles del usuario se valida la autorizacion
                            if (!tieneRol)
                            {
                                // Success here depends only on HasFilter returning false for the
                                // Any query built from the combined filter and the user's role
                                // ids.
                                context.Succeed(requirement);
                            }
                        }
                    }
                }
            }
        }

        
    }

    /// <summary>
    /// Returns the decoded value of the last query parameter with the given name, or "" when there
    /// is none.
    /// </summary>
    private string getIntermidiateIdEntityFromQuery(string p_nombreClave, Uri p_uri)
    {
        // The result is never null: an empty string stands for a URI with no query string or no
        // parameter of that name.
        string id = String.Empty;
        if (!p_uri.Query.IsNullOrEmpty())
        {
            // ParseQuery drops the leading '?', matches whole names and decodes the values; the
            // last occurrence wins.
            id = QueryHelpers.ParseQuery(p_uri.Query).TryGetValue(p_nombreClave, out var valores) ? valores.LastOrDefault() ?? "" : "";
        }
        return id;
    }

    /// <summary>
    /// Full name of the type, without the arguments when it is generic (e.g. "A.B.Role`1").
    /// </summary>
    private static string? nombreTipo(Type p_tipo) => (p_tipo.IsGenericType ? p_tipo.GetGenericTypeDefinition() : p_tipo).FullName;
}
