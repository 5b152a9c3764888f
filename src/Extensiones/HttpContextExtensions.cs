using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Dalrazo.Identity.Autorizacion;

namespace Dalrazo.Identity.Extensiones;

/// <summary>
/// Datos del usuario de la petición, cargados por <see cref="MiddlewareContextoUsuario"/>.
/// </summary>
public static class HttpContextExtensions
{
    private const string UserIdKey = "identity.userId";
    private const string RolesKey = "identity.roles";
    private const string PermisosKey = "identity.permisos";

    /// <summary>
    /// Null fuera de una petición o cuando la petición es anónima. Antes de que el middleware lo
    /// cargue (servicios construidos por el propio middleware) se lee del usuario autenticado.
    /// </summary>
    public static string? GetUserId(this HttpContext? contexto) => contexto?.Items[UserIdKey] as string ?? contexto?.User.FindFirstValue(ClaimTypes.NameIdentifier);

    public static void SetUserId(this HttpContext contexto, string userId) => contexto.Items[UserIdKey] = userId;

    public static Roles GetRoles(this HttpContext contexto) => contexto.Items[RolesKey] as Roles ?? Roles.Ninguno();

    public static void SetRoles(this HttpContext contexto, Roles roles) => contexto.Items[RolesKey] = roles;

    public static Permisos GetPermisos(this HttpContext contexto) => contexto.Items[PermisosKey] as Permisos ?? Permisos.Ninguno();

    public static void SetPermisos(this HttpContext contexto, Permisos permisos) => contexto.Items[PermisosKey] = permisos;
}
