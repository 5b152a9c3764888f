/*
 * Resolves the roles and permissions of the request's caller from the database and keeps each
 * result in the memory cache for one minute. At construction the caller's claims identity becomes
 * a chain of user ids: its own id followed by those of its nested actors. Roles come from the
 * first id only. Permissions for the whole chain are combined with Permisos.Interseccion, so a
 * delegated call is limited by every participant's grants.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Identity;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Autorizacion;

public class ServicioPermisosUsuario<TUser>(IBrokerBaseDeDatos<TUser> baseDeDatos, IMemoryCache cache, HttpContext httpContext, IOptions<IdentityOptions> identityOptions) : IServicioPermisosUsuario where TUser : User<TUser>
{
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos = baseDeDatos;
    private readonly IMemoryCache _cache = cache;

    /// <summary>
    /// Built once per instance from the current HttpContext; for example, user A acting through
    /// actor B yields [A, B]. It is empty when there is no identity or it lacks the configured
    /// claim.
    /// </summary>
    protected readonly List<string> _userIds = GetUserIds(httpContext.User?.Identity as ClaimsIdentity, identityOptions);

    public virtual async Task<Roles> GetRolesUsuarioAsync(CancellationToken cancellationToken = default)
    {
        // Only the first id, the acting user, determines roles; actors are ignored here.
        return await GetRolesAsync([.. _userIds], cancellationToken);
    }

    private async Task<Roles> GetRolesAsync(string[] userIds, CancellationToken cancellationToken = default)
    {
        if (_userIds.Count == 0)
        {
            return Roles.Ninguno();
        }
        var userId = userIds[0];
        // The cache key depends only on this user id; a cached null counts as a miss and is
        // reloaded.
        if (_cache.TryGetValue(ConstantesIdentity.Cache.KeyRoles(userId), out Roles? roles)
            && roles != null)
        {
            return roles;
        }
        roles = await GetRolesAsync(userId, cancellationToken);
        _cache.Set(ConstantesIdentity.Cache.KeyRoles(userId), roles, TimeSpan.FromMinutes(1));
        return roles;
    }

    /// <summary>
    /// Queries each user-role row for the role name, the role's entity set and the assignment's
    /// entity id, then maps each row to one Rol after materialising.
    /// </summary>
    protected virtual async Task<Roles> GetRolesAsync(string userId, CancellationToken cancellationToken = default) =>
        new Roles((await _baseDeDatos.UserRoles
            .Where(u => u.UserId == userId)
            .Select(r => new
            {
                RoleName = r.Role.Name,
                r.Role.EntitySet,
                r.EntityId
            })
            .ToListAsync(cancellationToken))
            .Select(r => new Roles.Rol()
            {
                Nombre = r.RoleName,
                EntidadTipo = r.EntitySet,
                EntidadId = r.EntityId
            }));

    public virtual Task<Permisos> GetPermisosUsuarioAsync(CancellationToken cancellationToken = default) =>
        GetPermisosAsync([.. _userIds], cancellationToken);

    /// <summary>
    /// Recurses down the Actor chain, prepending each level's id. For identity A, whose actor is B,
    /// whose own actor has no id claim, the innermost call returns [], B's level gives [B], and A's
    /// gives [A, B]. An identity without the claim ends the chain and drops its actors.
    /// </summary>
    private static List<string> GetUserIds(ClaimsIdentity? user, IOptions<IdentityOptions> options)
    {
        if (user == null)
        {
            return [];
        }
        var userId = user.FindFirst(c => c.Type == options.Value.ClaimsIdentity.UserIdClaimType)?.Value;
        if (userId == null)
        {
            return [];
        }
        var userIds = GetUserIds(user.Actor, options);
        userIds.Insert(0, userId);
        return userIds;
    }

    private async Task<Permisos> GetPermisosAsync(string[] userIds, CancellationToken cancellationToken)
    {
        if (userIds.Length == 0)
        {
            return Permisos.Ninguno();
        }
        // The key covers the whole id list, so [A, B] and [A] are cached separately, and
        // sub-results from the recursion below are reused.
        if (_cache.TryGetValue(ConstantesIdentity.Cache.KeyPermisos([.. userIds]), out Permisos? permisos) && permisos != null)
        {
            return permisos;
        }
        // Splits off the last id and recurses. For [A, B, C], the permissions of [A, B] (itself A
        // and B intersected) are intersected with those of [C].
        if (userIds.Length > 1)
        {
            var permisos1 = await GetPermisosAsync([.. userIds.SkipLast(1)], cancellationToken);
            var permisos2 = await GetPermisosAsync([userIds.Last()], cancellationToken);
            permisos = Permisos.Interseccion(permisos1, permisos2);
        }
        else
        {
            permisos = await GetPermisosAsync(userIds[0], cancellationToken);
        }
        _cache.Set(ConstantesIdentity.Cache.KeyPermisos([.. userIds]), permisos, TimeSpan.FromMinutes(1));
        return permisos;
    }

    /// <summary>
    /// A super admin gets every permission with no scope lookup; this role check queries directly
    /// and bypasses the role cache. Otherwise, scopes reached through the user's roles are unioned
    /// in the database with scopes granted to the user directly. Each scope's Permissions list is
    /// then flattened into one Permiso per permission id, carrying the entity set, the grant's
    /// entity id and its inheritable flag.
    /// </summary>
    protected virtual async Task<Permisos> GetPermisosAsync(string userId, CancellationToken cancellationToken) =>
        ((await GetRolesAsync(userId, cancellationToken)).EsSuperAdmin())
            ? Permisos.Todos()
            : new Permisos((await _baseDeDatos.UserRoles
                .Where(u => u.UserId == userId)
                .SelectMany(r => r.Role.Scopes)
                .Select(r => new
                {
                    r.Scope.Permissions,
                    r.Scope.EntitySet,
                    r.EntityId,
                    r.Inherited
                })
                .Union(_baseDeDatos.UserScopes
                    .Where(u => u.UserId == userId)
                    .Select(p => new
                    {
                        p.Scope.Permissions,
                        p.Scope.EntitySet,
                        p.EntityId,
                        p.Inherited
                    }))
                .ToListAsync(cancellationToken))
                .SelectMany(r => r.Permissions.Select(p => new Permisos.Permiso()
                {
                    Id = p,
                    EntidadTipo = r.EntitySet,
                    EntidadId = r.EntityId,
                    Heredable = r.Inherited
                })));
}
