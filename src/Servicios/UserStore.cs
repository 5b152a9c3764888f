using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios;

public class UserStore<TUser, TContext>(TContext context, IdentityErrorDescriber? describer = null) : UserStore<TUser, Role<TUser>, TContext, string, UserClaim<TUser>, UserRole<TUser>, UserLogin<TUser>, UserToken<TUser>, RoleClaim<TUser>>(context, describer) where TUser : User<TUser> where TContext : DbContext
{
    /// <summary>
    /// As in RoleStore, queries through this store return untracked users, which are saved only
    /// through UpdateAsync.
    /// </summary>
    public override IQueryable<TUser> Users => base.Users.AsNoTracking();

    /// <summary>
    /// Creates a user and releases it from the context once saved.
    /// </summary>
    public override async Task<IdentityResult> CreateAsync(TUser user, CancellationToken cancellationToken = default)
    {
        var resultado = await base.CreateAsync(user, cancellationToken);
        Context.Entry(user).State = EntityState.Detached;
        return resultado;
    }

    /// <summary>
    /// Updates a user and releases it from the context once saved.
    /// </summary>
    public override async Task<IdentityResult> UpdateAsync(TUser user, CancellationToken cancellationToken = default)
    {
        var resultado = await base.UpdateAsync(user, cancellationToken);
        Context.Entry(user).State = EntityState.Detached;
        // The tokens stay tracked on their own; left in the collection they would be attached again with the user.
        user.Tokens = null;
        return resultado;
    }

    /// <summary>
    /// User roles are keyed by their own Id, so the pair is looked up by a query rather than by key.
    /// </summary>
    protected override Task<UserRole<TUser>?> FindUserRoleAsync(string userId, string roleId, CancellationToken cancellationToken)
    {
        return Context.Set<UserRole<TUser>>().FirstOrDefaultAsync(r => r.UserId == userId && r.RoleId == roleId, cancellationToken);
    }

    /// <summary>
    /// User tokens are keyed by their own Id, so they are looked up by a query rather than by key.
    /// </summary>
    protected override Task<UserToken<TUser>?> FindTokenAsync(TUser user, string loginProvider, string name, CancellationToken cancellationToken)
    {
        return Context.Set<UserToken<TUser>>().FirstOrDefaultAsync(t => t.UserId == user.Id && t.LoginProvider == loginProvider && t.Name == name, cancellationToken);
    }
}
