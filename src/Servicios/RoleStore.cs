using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Servicios;

public class RoleStore<TUser, TContext>(TContext context, IdentityErrorDescriber? describer = null) : RoleStore<Role<TUser>, TContext, string, UserRole<TUser>, RoleClaim<TUser>>(context, describer) where TUser : User<TUser> where TContext : DbContext
{
    /// <summary>
    /// Every query through this store, including lookups before an update, returns untracked
    /// entities, so edits to them are saved only through UpdateAsync.
    /// </summary>
    public override IQueryable<Role<TUser>> Roles => base.Roles.AsNoTracking();

    /// <summary>
    /// Creates a role in a store as an asynchronous operation.
    /// </summary>
    /// <param name="role">The role to create.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>A <see cref="Task{TResult}"/> that represents the asynchronous operation, containing the <see cref="IdentityResult"/> of the creation operation.</returns>
    public override async Task<IdentityResult> CreateAsync(Role<TUser> role, CancellationToken cancellationToken = default)
    {
        var resultado = await base.CreateAsync(role, cancellationToken);
        // Detaching after the save keeps the context from holding this instance, so later queries
        // through the untracked Roles set and later saves of another instance with the same key do
        // not collide with it. This runs even when the result reports failure.
        Context.Entry(role).State = EntityState.Detached;
        return resultado;
    }

    /// <summary>
    /// Updates a role in a store as an asynchronous operation.
    /// </summary>
    /// <param name="role">The role to update.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>A <see cref="Task{TResult}"/> that represents the asynchronous operation, containing the <see cref="IdentityResult"/> of the update operation.</returns>
    public override async Task<IdentityResult> UpdateAsync(Role<TUser> role, CancellationToken cancellationToken = default)
    {
        var resultado = await base.UpdateAsync(role, cancellationToken);
        // Same reason as in CreateAsync: the role is released once the update has finished.
        Context.Entry(role).State = EntityState.Detached;
        return resultado;
    }

    /// <summary>
    /// Finds a role by its normalized name.
    /// </summary>
    /// <param name="normalizedName">The normalized role name to search for.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> used to propagate notifications that the operation should be canceled.</param>
    /// <returns>A <see cref="Task{TResult}"/> that represents the asynchronous operation, containing the role matching the specified <paramref name="normalizedName"/> if it exists.
    /// </returns>
    public override Task<Role<TUser>?> FindByNameAsync(string normalizedName, CancellationToken cancellationToken = default)
    {
        // Only roles with no EntitySet match, so a name shared by several data-set-scoped roles
        // still resolves to at most the single global role; scoped roles are never returned here.
        return Roles.FirstOrDefaultAsync(r => r.NormalizedName == normalizedName && r.EntitySet == null, cancellationToken);
    }
}
