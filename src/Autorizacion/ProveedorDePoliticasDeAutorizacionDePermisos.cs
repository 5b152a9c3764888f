/*
 * Builds authorization policies on demand from names produced by PermisoAttribute. Names known to
 * the default provider are returned as is; any other name has the optional ignore-entity prefix
 * stripped, and the rest becomes a single RequisitoDePermiso.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Dalrazo.Identity.Autorizacion
{
    public class ProveedorDePoliticasDeAutorizacionDePermisos : DefaultAuthorizationPolicyProvider
    {
        public ProveedorDePoliticasDeAutorizacionDePermisos(IOptions<AuthorizationOptions> options) : base(options) { }

        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName)
        {
            var policyBase = await base.GetPolicyAsync(policyName);
            if (policyBase is not null)
                return policyBase;

            var ignoraPermisos = policyName.StartsWith(PermisoAttribute.IGNORAR_PERMISOS_DE_ENTIDAD_PREFIX);
            if (ignoraPermisos)
                policyName = policyName[PermisoAttribute.IGNORAR_PERMISOS_DE_ENTIDAD_PREFIX.Length..];

            // For example, "IgnoreEntityPermissions:a,b" gives ignoraPermisos true and the ids
            // ["a", "b"].
            var permisos = policyName.Split(',');

            return new AuthorizationPolicyBuilder()
                       .AddRequirements(new RequisitoDePermiso(ignoraPermisos, permisos))
                       .Build();
        }
    }
}
