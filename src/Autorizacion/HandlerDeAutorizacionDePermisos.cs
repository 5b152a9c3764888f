/*
 * Decides permission requirements for requests that carry no Entidad resource. The caller's
 * permissions are read from the current HttpContext. The requirement succeeds when any listed
 * permission passes AutorizaAlcance; otherwise it is left neither succeeded nor failed, so other
 * handlers may still decide.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq;
using System.Threading.Tasks;

namespace Dalrazo.Identity.Autorizacion {
	/// <summary>
	/// Handler de autorización 
	/// </summary>
	/// <typeparam name="TUser">Clase de usuario</typeparam>
	/// <data>
	/// Entrada
	///		List&lt;string&gt; permisos_requeridos
	///		Entidad entidad
	/// Salida
	///		Entidad entidad + permisos
	/// </data>
	public class HandlerDeAutorizacionDePermisos<TUser> : AuthorizationHandler<RequisitoDePermiso>
		where TUser : User<TUser> {
		
		private readonly IHttpContextAccessor _httpContextAccessor;

		public HandlerDeAutorizacionDePermisos(
			IHttpContextAccessor httpContextAccessor
			) {
			_httpContextAccessor = httpContextAccessor;
		}

		public override Task HandleAsync( AuthorizationHandlerContext context ) {
			// Entidad resources return before the base dispatch, so HandleRequirementAsync never
			// runs for them here and only the entity handler judges them.
			if( context.Resource is Entidad ) {
				// El HandlerDeAutorizacionDePermisosDeEntidad hará su trabajo
				return Task.CompletedTask;
			}

			return base.HandleAsync( context );
		}

		protected override Task HandleRequirementAsync(
			AuthorizationHandlerContext contexto,
			RequisitoDePermiso requisito ) {
			var httpContext = _httpContextAccessor.HttpContext!;
			var permisos = httpContext.GetPermisos()!;
			
			// Any stops at the first permission that passes; an empty PermisosRequeridos list
			// never succeeds.
			if( requisito.PermisosRequeridos.Any(permisoRequerido => AutorizaAlcance(permisos, permisoRequerido)
				)
			) {
				contexto.Succeed( requisito );
			}

			return Task.CompletedTask;
		}

		protected virtual bool AutorizaAlcance(
			Permisos permisos,
			RequisitoDePermiso.Permiso permisoRequerido
			) {
			// A permission flagged to ignore entity permissions is checked only against global
			// grants; the rest go through HayPermiso.
			if (permisoRequerido.ignoraPermisosDeEntidad) {
				if (permisos.HayPermisoGlobal(permisoRequerido.id)) {
					return true;
				}
			} else {
				if (permisos.HayPermiso(permisoRequerido.id)) {
					return true;
				}
			}
			return false;
		}
	}
}
