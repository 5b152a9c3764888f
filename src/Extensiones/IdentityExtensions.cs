/*
 * Holds the options for the identity API endpoints and a registration method for them.
 * IdentityEndpointOptions carries the route prefix, the OpenAPI-style tags per resource group and
 * one Disable flag per endpoint or management area. ConfigureIdentityApiEndpoints binds a
 * configuration action through the options pattern, and ConvencionPrefijoIdentity reads the result
 * through IOptions.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Extensiones;

/// <summary>
/// Configuración de los endpoints del api del identity.
/// </summary>
public static class IdentityExtensions
{
    /// <summary>
    /// Opciones de los endpoints del api del identity: etiquetas, prefijo y endpoints deshabilitados.
    /// </summary>
    public class IdentityEndpointOptions
    {
        public string? Tag { get; set; }
        /// <summary>
        /// UsersTag, RolesTag, ProfilesTag and AuditsTag are the keys that
        /// ConvencionPrefijoIdentity passes to TryGetModelo, so a tag with no registered model
        /// leaves that group unprefixed.
        /// </summary>
        public string? UsersTag { get; set; }
        public string? RolesTag { get; set; }
        public string? ScopesTag { get; set; }
        public string? ProfilesTag { get; set; }
        public string? AuditsTag { get; set; }
        /// <summary>
        /// Leading and trailing slashes are trimmed and inner slashes split it into route segments,
        /// and a blank value turns prefixing off.
        /// </summary>
        public string? Prefix { get; set; }
        public bool DisableRegister { get; set; }
        public bool DisableLogin { get; set; }
        public bool DisableRefresh { get; set; }
        public bool DisableConfirmEmail { get; set; }
        public bool DisableResendConfirmationEmail { get; set; }
        public bool DisableForgotPassword { get; set; }
        public bool DisableResetPassword { get; set; }
        public bool DisableManage2fa { get; set; }
        public bool DisableManageInfo { get; set; }
        /// <summary>
        /// All Disable flags default to false, so every endpoint is on unless switched off.
        /// </summary>
        public bool DisableUserManagement { get; set; }
        public bool DisableUserCreation { get; set; }
        public bool DisableUserEdition { get; set; }
        public bool DisableUserDeletion { get; set; }
        public bool DisableRoleManagement { get; set; }
        public bool DisableUserRoleManagement { get; set; }
        public bool DisableScopeManagement { get; set; }
        public bool DisableRoleScopeManagement { get; set; }
        public bool DisableUserScopeManagement { get; set; }
        public bool DisableUserProfileManagement { get; set; }
        public bool DisableAuditManagement { get; set; }
    }

    /// <summary>
    /// Registra las opciones de los endpoints del api del identity.
    /// </summary>
    public static IServiceCollection ConfigureIdentityApiEndpoints(this IServiceCollection services, Action<IdentityEndpointOptions> configure)
    {
        // Configure registers the action to run when IOptions<IdentityEndpointOptions> is first
        // resolved, and several calls run in registration order. The collection is returned for
        // chaining.
        return services.Configure(configure);
    }
}
