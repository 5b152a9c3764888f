/*
 * Loads the current user's roles and permissions from the database into the HTTP context, caching
 * each result in memory for one minute. The constructor walks the claims identity and its nested
 * actors to build an ordered list of user ids, outermost first. LoadContextoUsuarioAsync then
 * stores the first id, the roles of that first id, and the permissions of the whole chain, in that
 * order. Permissions for a chain of several ids are built recursively with Permisos.Interseccion.
 * The protected virtual methods let subclasses change how each piece is obtained.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using System.Security.Claims;

namespace Dalrazo.Identity.Autorizacion;
public class LoaderContextoUsuario<TUser> : ILoaderContextoUsuario
    where TUser : User<TUser>
{
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
    private readonly IMemoryCache _cache;
    private readonly IOptions<IdentityOptions> _identityOptions;

    protected readonly HttpContext _contexto;
    /// <summary>
    /// Ordered from the authenticated identity down through each nested Actor. It is empty when
    /// there is no identity or the identity lacks the configured user id claim.
    /// </summary>
    protected readonly string[] _userIds;

    public LoaderContextoUsuario(
        IBrokerBaseDeDatos<TUser> baseDeDatos,
        IMemoryCache cache,
        HttpContext contexto,
        IOptions<IdentityOptions> identityOptions
    )
    {
        _baseDeDatos = baseDeDatos;
        _cache = cache;
        _identityOptions = identityOptions;
        _contexto = contexto;
        _userIds = [.. GetUserIds(contexto.User?.Identity as ClaimsIdentity)];
    }

    private List<string> GetUserIds(ClaimsIdentity? user)
    {
        if (user == null)
        {
            return [];
        }
        // The claim type comes from IdentityOptions, so it follows whatever the application
        // configured.
        var uid = user.FindFirst(c => c.Type == _identityOptions.Value.ClaimsIdentity.UserIdClaimType)?.Value;
        if (uid == null)
        {
            return [];
        }
        // Recursion stops at the first actor without the id claim, and that actor and any behind
        // it are left out. Example: user "a" whose Actor is "b", whose own Actor has no id, yields
        // ["a","b"].
        var ids = GetUserIds(user.Actor);
        ids.Insert(0, uid);
        return ids;
    }

    public virtual async Task LoadContextoUsuarioAsync(CancellationToken cancellationToken = default)
    {
        // With no ids, no user id is set, but empty roles and permissions are still stored through
        // the Ninguno results.
        if (_userIds.Length > 0)
        {
            _contexto.SetUserId(_userIds[0]);
        }
        var roles = await GetRolesDeContextoAsync(cancellationToken);
        _contexto.SetRoles(roles);
        var permisos = await GetPermisosDeContextoAsync(cancellationToken);
        _contexto.SetPermisos(permisos);
    }

    #region Roles

    protected virtual Task<Roles> GetRolesDeContextoAsync(CancellationToken cancellationToken = default)
    {
        return GetRolesAsync(_userIds, cancellationToken);
    }

    protected virtual async Task<Roles> GetRolesAsync(string[] userIds, CancellationToken cancellationToken = default)
    {
        // Only the first id is used for roles, so actors in the chain never add roles.
        if (userIds.Length == 0)
        {
            return Roles.Ninguno();
        }
        string userId = userIds[0];
        // A cached entry that is null counts as a miss and is reloaded.
        if (_cache.TryGetValue(ConstantesIdentity.Cache.KeyRoles(userId), out Roles? roles) && roles != null)
        {
            return roles;
        }
        roles = await GetRolesAsync(userId, cancellationToken);
        // Absolute one-minute expiry, so role changes in the database can take up to a minute to
        // show.
        _cache.Set(ConstantesIdentity.Cache.KeyRoles(userId), roles, TimeSpan.FromMinutes(1));
        return roles;
    }

    protected virtual async Task<Roles> GetRolesAsync(string userId, CancellationToken cancellationToken = default)
    {
        var rolesLocales = await _baseDeDatos.UserRoles
            .Where(u => u.UserId == userId)
            .Select(r => new
            {
                RoleName = r.Role.Name,
                r.Role.EntitySet,
                EntityIdRolUsuario = r.EntityId,
                EntityIdRol = r.Role.EntityId
            })
            .ToListAsync(cancellationToken);
        return new Roles([
            .. rolesLocales
                .Select(r => new Roles.Rol()
                {
                    Nombre = r.RoleName,
                    EntidadTipo = r.EntitySet,
                    EntidadId = r.EntityIdRolUsuario ?? r.EntityIdRol,
                })
        ]);
    }
    #endregion

    #region Permisos
    protected virtual Task<Permisos> GetPermisosDeContextoAsync(CancellationToken cancellationToken = default)
    {
        return GetPermisosAsync(_userIds, cancellationToken);
    }
    protected virtual async Task<Permisos> GetPermisosAsync(string[] userIds, CancellationToken cancellationToken)
    {
        if (userIds.Length == 0)
        {
            return Permisos.Ninguno();
        }
        // The cache key covers the whole chain, so a delegated chain and the lone user are cached
        // separately.
        if (_cache.TryGetValue(ConstantesIdentity.Cache.KeyPermisos([.. userIds]), out Permisos? permisos) && permisos != null)
        {
            return permisos;
        }
        // Example ["a","b","c"]: the prefix ["a","b"] resolves to the intersection of "a" and "b".
        // That result is then intersected with "c", and every prefix and single id is cached along
        // the way.
        if (userIds.Length > 1)
        {
            var permisosPadres = await GetPermisosAsync([.. userIds.SkipLast(1)], cancellationToken);
            var permisosHijos = await GetPermisosAsync([userIds.Last()], cancellationToken);
            permisos = Permisos.Interseccion(permisosPadres, permisosHijos);
        }
        else
        {
            permisos = await GetPermisosAsync(userIds[0], cancellationToken);
        }
        _cache.Set(ConstantesIdentity.Cache.KeyPermisos([.. userIds]), permisos, TimeSpan.FromMinutes(1));
        return permisos;
    }

    protected virtual async Task<Permisos> GetPermisosAsync(string userId, CancellationToken cancellationToken)
    {
        // As in ServicioPermisosUsuario, the super-admin holds every permission.
        if ((await GetRolesAsync([userId], cancellationToken)).EsSuperAdmin())
        {
            return Permisos.Todos();
        }
        // Role-derived scopes: each of the user's roles is joined to its RoleScopes rows on
        // RoleId.
        var roleScopes = await _baseDeDatos.UserRoles
            .Where(r => r.UserId == userId)
            .Join(
                _baseDeDatos.RoleScopes,
                ur => ur.RoleId,
                rs => rs.RoleId,
                (ur, rs) => new
                {
                    Permisos = rs.Scope.Permissions,
                    EntidadTipoAlcance = rs.Scope.EntitySet,
                    EntidadTipoRol = ur.Role.EntitySet,
                    EntidadIdAlcanceUsuario = rs.EntityId,
                    EntidadIdRolUsuario = ur.EntityId,
                    EntidadIdRol = ur.Role.EntityId,
                    Heredable = rs.Inherited
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Direct scopes fill the role-only fields with null strings so both anonymous projections
        // have the same type and can be concatenated.
        var userScopes = await _baseDeDatos.UserScopes
            .Where(u => u.UserId == userId)
            .Select(p => new
            {
                Permisos = p.Scope.Permissions,
                EntidadTipoAlcance = p.Scope.EntitySet,
                EntidadTipoRol = default(string),
                EntidadIdAlcanceUsuario = p.EntityId,
                EntidadIdRolUsuario = default(string),
                EntidadIdRol = default(string),
                Heredable = p.Inherited
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);


        // Each permission id in a scope becomes its own Permiso. The entity type prefers the
        // scope's over the role's, and the entity id prefers the scope assignment, then the
        // user-role, then the role.
        return new Permisos(
        [
            .. roleScopes
                .Concat(userScopes)
                .ToList()
                    .SelectMany(r => r.Permisos.Select(p => new Permisos.Permiso()
                    {
                        Id = p,
                        EntidadTipo = r.EntidadTipoAlcance ?? r.EntidadTipoRol,
                        EntidadId = r.EntidadIdAlcanceUsuario ?? r.EntidadIdRolUsuario ?? r.EntidadIdRol,
                        Heredable = r.Heredable
                    }))
        ]);

    }

    #endregion

}
