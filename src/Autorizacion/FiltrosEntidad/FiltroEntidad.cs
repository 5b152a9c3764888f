/*
 * Base for entity filters that reads the current request's roles, permissions and user id once, at
 * construction, so that subclasses can set the inherited Apply flag and Filter expression from
 * them.
 */
using AutoMapper.AspNet.OData.Filters;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Extensiones;

namespace Dalrazo.Identity.Autorizacion.FiltrosEntidad
{
    public abstract class FiltroEntidad<T> : EntityFilterBase<T>
    {
        protected Roles Roles { get; }
        protected Permisos PermisosUsuario { get; }
        protected string? UserId { get; }
        protected HttpContext Contexto { get; }

        /// <summary>
        /// The HttpContext is dereferenced with the null-forgiving operator, so the constructor
        /// assumes it runs inside a live request.
        /// </summary>
        public FiltroEntidad(IHttpContextAccessor httpRequest)
        {
            Contexto = httpRequest.HttpContext!;
            Roles = httpRequest.HttpContext!.GetRoles();
            PermisosUsuario = httpRequest.HttpContext!.GetPermisos();
            UserId = httpRequest.HttpContext!.GetUserId();
        }
    }
}
