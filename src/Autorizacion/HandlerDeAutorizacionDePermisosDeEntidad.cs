using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq;
using System.Threading.Tasks;

namespace Dalrazo.Identity.Autorizacion {
	/// <summary>
	/// Ancestros defaults to an empty array, so an entity with no parents is checked only against
	/// itself and the global grant.
	/// </summary>
	public class Entidad {
		public required string Id { get; set; }
		public required string Tipo { get; set; }
		public Entidad[] Ancestros { get; set; } = new Entidad[0];
	}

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
	public class HandlerDeAutorizacionDePermisosDeEntidad<TUser> : AuthorizationHandler<RequisitoDePermiso, Entidad>
		where TUser : User<TUser> {

		private readonly IHttpContextAccessor _httpContextAccessor;
		public HandlerDeAutorizacionDePermisosDeEntidad(
			IHttpContextAccessor httpContextAccessor
			) {
			_httpContextAccessor = httpContextAccessor;
		}

		protected override Task HandleRequirementAsync(
			AuthorizationHandlerContext contexto,
			RequisitoDePermiso requisito,
			Entidad entidad) {
			var httpContext = _httpContextAccessor.HttpContext!;
			// Same precondition as the global handler: an active request with permissions already
			// loaded.
			var permisos = httpContext.GetPermisos()!;

			if( requisito.PermisosRequeridos.Any(permisoRequerido => AutorizaAlcance(permisos, permisoRequerido, entidad)
				)
			) {
				contexto.Succeed( requisito );
			}

			return Task.CompletedTask;
		}

		protected virtual bool AutorizaAlcance(
			Permisos permisos,
			RequisitoDePermiso.Permiso permisoRequerido,
			Entidad entidad
			) {
			// A global grant wins before any entity lookup, even when ignoraPermisosDeEntidad is
			// set.
			if (permisos.HayPermisoGlobal(permisoRequerido.id)) {
				return true;
			} else {
				// With the flag set, lacking the global grant is final. Entity and ancestor grants
				// are never consulted.
				if (permisoRequerido.ignoraPermisosDeEntidad) {
					// Nos importa que NO tenga el permiso global, por eso le hacemos el return false y salimos
					return false;
				} else {
					// The direct match returns true as soon as HayPermisoDeEntidad does. The
					// heredableDirecto out value is not checked here.
					if (permisos.HayPermisoDeEntidad(permisoRequerido.id, entidad.Tipo, entidad.Id, out var heredableDirecto)) {
						// Revisamos si hay permiso para esta entidad
						return true;
					} else {
						// Ahora sí recorremos los ancestros dentro de Entidad y re-validamos con cada uno
						foreach (var ancestro in entidad.Ancestros) {
							// Ancestors are checked in array order and the first match wins. For
							// example, a grant on the entity's parent authorizes the child. Unlike
							// the direct check, a match here needs both the return value and the
							// out flag to be true.
							if (permisos.HayPermisoDeEntidad(
								permisoRequerido.id,
								ancestro.Tipo,
								ancestro.Id,
								out var heredable)) {
								if (heredable) {
									return true;
								}
							}
						}
					}
				}
			}
			return false;
		}
   }
}
