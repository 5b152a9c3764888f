/*
 * Defines the storage contract for seven identity entity sets, each generic over the user type.
 * Every set pairs an IQueryable property, through which callers build reads, with async Insert,
 * Update and Delete methods. Each of these methods takes the entity and returns an entity as its
 * Task result. All of them accept an optional cancellation token.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.Brokers.BasesDeDatos;

/// <summary>
/// TUser must derive from User&lt;TUser&gt;, so every entity set is typed to the same user class.
/// </summary>
public interface IBrokerBaseDeDatos<TUser>
    where TUser : User<TUser>
{
    /// <summary>
    /// Each set is exposed as IQueryable rather than as a list, so callers can add Where, OrderBy
    /// or paging before the query is enumerated.
    /// </summary>
    public IQueryable<Audit<TUser>> Audits { get; }
    /// <summary>
    /// Write methods hand back an entity as the Task result, so callers should continue with that
    /// returned instance rather than assume the argument they passed was changed.
    /// </summary>
    public Task<Audit<TUser>> InsertAuditAsync(
        Audit<TUser> audit,
        CancellationToken cancellationToken = default);
    public Task<Audit<TUser>> UpdateAuditAsync(
        Audit<TUser> audit,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Delete takes the whole entity rather than an id. A caller holding only an id first has to
    /// obtain the entity, for example from Audits.
    /// </summary>
    public Task<Audit<TUser>> DeleteAuditAsync(
        Audit<TUser> audit,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// The RoleScope set repeats the Audit pattern: one queryable and three writes.
    /// </summary>
    public IQueryable<RoleScope<TUser>> RoleScopes { get; }
    public Task<RoleScope<TUser>> InsertRoleScopeAsync(
        RoleScope<TUser> roleScope,
        CancellationToken cancellationToken = default);
    public Task<RoleScope<TUser>> UpdateRoleScopeAsync(
        RoleScope<TUser> roleScope,
        CancellationToken cancellationToken = default);
    public Task<RoleScope<TUser>> DeleteRoleScopeAsync(
        RoleScope<TUser> roleScope,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// The Scope set has the same four members.
    /// </summary>
    public IQueryable<Scope<TUser>> Scopes { get; }
    public Task<Scope<TUser>> InsertScopeAsync(
        Scope<TUser> scope,
        CancellationToken cancellationToken = default);
    public Task<Scope<TUser>> UpdateScopeAsync(
        Scope<TUser> scope,
        CancellationToken cancellationToken = default);
    public Task<Scope<TUser>> DeleteScopeAsync(
        Scope<TUser> scope,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// The UserLogin and UserProfile sets follow the same shape.
    /// </summary>
    public IQueryable<UserLogin<TUser>> UserLogins { get; }
    public Task<UserLogin<TUser>> InsertUserLoginAsync(
        UserLogin<TUser> userLogin,
        CancellationToken cancellationToken = default);
    public Task<UserLogin<TUser>> UpdateUserLoginAsync(
        UserLogin<TUser> userLogin,
        CancellationToken cancellationToken = default);
    public Task<UserLogin<TUser>> DeleteUserLoginAsync(
        UserLogin<TUser> userLogin,
        CancellationToken cancellationToken = default);
    
    public IQueryable<UserProfile<TUser>> UserProfiles { get; }
    public Task<UserProfile<TUser>> InsertUserProfileAsync(
        UserProfile<TUser> userProfile,
        CancellationToken cancellationToken = default);
    public Task<UserProfile<TUser>> UpdateUserProfileAsync(
        UserProfile<TUser> userProfile,
        CancellationToken cancellationToken = default);
    public Task<UserProfile<TUser>> DeleteUserProfileAsync(
        UserProfile<TUser> userProfile,
        CancellationToken cancellationToken = default);
    
    public IQueryable<UserRole<TUser>> UserRoles { get; }
    public Task<UserRole<TUser>> InsertUserRoleAsync(
        UserRole<TUser> userRole,
        CancellationToken cancellationToken = default);
    public Task<UserRole<TUser>> UpdateUserRoleAsync(
        UserRole<TUser> userRole,
        CancellationToken cancellationToken = default);
    public Task<UserRole<TUser>> DeleteUserRoleAsync(
        UserRole<TUser> userRole,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// UserScope rows carry a UserId, which FiltroUserScopes compares with the current user's id.
    /// </summary>
    public IQueryable<UserScope<TUser>> UserScopes { get; }
    public Task<UserScope<TUser>> InsertUserScopeAsync(
        UserScope<TUser> userScope,
        CancellationToken cancellationToken = default);
    public Task<UserScope<TUser>> UpdateUserScopeAsync(
        UserScope<TUser> userScope,
        CancellationToken cancellationToken = default);
    public Task<UserScope<TUser>> DeleteUserScopeAsync(
        UserScope<TUser> userScope,
        CancellationToken cancellationToken = default);
}
