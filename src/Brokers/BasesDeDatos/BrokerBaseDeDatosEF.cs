/*
 * Exposes the identity entity sets of one Entity Framework context as queryable sources and
 * forwards single-entity insert, update and delete calls to generic context extension methods. The
 * context received through the constructor backs every property and method, so all reads and
 * writes made through one broker instance share its change tracker. Each entity kind follows one
 * pattern: a property returning the context's set for that type, plus three methods that pass the
 * entity and cancellation token unchanged to InsertAsync, UpdateAsync or DeleteAsync and return
 * that task without awaiting it. The type parameters bind the concrete context type and the user
 * type to every entity type handled here.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrazo.Identity.Brokers.BasesDeDatos {
	/// <summary>
	/// Broker de base de datos con implementación en EntityFramework
	/// </summary>
	public class BrokerBaseDeDatosEF<TContext, TUser> : IBrokerBaseDeDatos<TUser>
		where TContext : DbContext
		where TUser : User<TUser>
    {
    /// <summary>
    /// Shared by every member. A DbContext is not thread-safe, so calls on one broker must not
    /// overlap. The broker never disposes the context, so its lifetime belongs to whoever supplied
    /// it.
    /// </summary>
    private readonly TContext _contexto;

		
    /// <summary>
    /// Returns a query root on each access; filters composed on it are translated and run against
    /// the database only when the query is enumerated.
    /// </summary>
    public IQueryable<Audit<TUser>> Audits => _contexto.Set<Audit<TUser>>();
    
    

    public Task<Audit<TUser>> InsertAuditAsync(
      Audit<TUser> audit, 
      CancellationToken cancellationToken = default)
		{
			// The task is returned, not awaited, so this method adds no async state machine; the
			// caller who awaits it sees any failure from the extension and decides when the
			// operation has finished.
			return _contexto.InsertAsync(audit, cancellationToken);
        }

		
    public Task<Audit<TUser>> UpdateAuditAsync(
      Audit<TUser> audit, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(audit, cancellationToken);
        }

		
    public Task<Audit<TUser>> DeleteAuditAsync(
      Audit<TUser> audit, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(audit, cancellationToken);
        }

		
		

      /// <summary>
      /// Stores the context without checking it; with a null context the query properties throw
      /// NullReferenceException on first use rather than here.
      /// </summary>
      public BrokerBaseDeDatosEF(
            TContext contexto       
            )
      {
            _contexto = contexto;
      }
		
    /// <summary>
    /// Same deferred query root as Audits, scoped to RoleScope&lt;TUser&gt; rows of the shared
    /// context.
    /// </summary>
    public IQueryable<RoleScope<TUser>> RoleScopes => _contexto.Set<RoleScope<TUser>>();
    
    

    public Task<RoleScope<TUser>> InsertRoleScopeAsync(
      RoleScope<TUser> rolescope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(rolescope, cancellationToken);
        }

		
    public Task<RoleScope<TUser>> UpdateRoleScopeAsync(
      RoleScope<TUser> rolescope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(rolescope, cancellationToken);
        }

		
    public Task<RoleScope<TUser>> DeleteRoleScopeAsync(
      RoleScope<TUser> rolescope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(rolescope, cancellationToken);
        }

		
    /// <summary>
    /// Scope queries share the context with RoleScopes, so entities loaded through both are tracked
    /// by one change tracker.
    /// </summary>
    public IQueryable<Scope<TUser>> Scopes => _contexto.Set<Scope<TUser>>();
    
    

    public Task<Scope<TUser>> InsertScopeAsync(
      Scope<TUser> scope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(scope, cancellationToken);
        }

		
    public Task<Scope<TUser>> UpdateScopeAsync(
      Scope<TUser> scope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(scope, cancellationToken);
        }

		
    public Task<Scope<TUser>> DeleteScopeAsync(
      Scope<TUser> scope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(scope, cancellationToken);
        }

		
    /// <summary>
    /// Query root for external login rows. Nothing runs until the caller enumerates it.
    /// </summary>
    public IQueryable<UserLogin<TUser>> UserLogins => _contexto.Set<UserLogin<TUser>>();
    
    

    public Task<UserLogin<TUser>> InsertUserLoginAsync(
      UserLogin<TUser> userlogin, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(userlogin, cancellationToken);
        }

		
    public Task<UserLogin<TUser>> UpdateUserLoginAsync(
      UserLogin<TUser> userlogin, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(userlogin, cancellationToken);
        }

		
    public Task<UserLogin<TUser>> DeleteUserLoginAsync(
      UserLogin<TUser> userlogin, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(userlogin, cancellationToken);
        }

		
    /// <summary>
    /// Profiles are reached through the same context instance, so their tracked state is visible to
    /// the update and delete methods below.
    /// </summary>
    public IQueryable<UserProfile<TUser>> UserProfiles => _contexto.Set<UserProfile<TUser>>();
    
    

    public Task<UserProfile<TUser>> InsertUserProfileAsync(
      UserProfile<TUser> userprofile, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(userprofile, cancellationToken);
        }

		
    public Task<UserProfile<TUser>> UpdateUserProfileAsync(
      UserProfile<TUser> userprofile, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(userprofile, cancellationToken);
        }

		
    public Task<UserProfile<TUser>> DeleteUserProfileAsync(
      UserProfile<TUser> userprofile, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(userprofile, cancellationToken);
        }

		
    /// <summary>
    /// Query root for user-role links; like every property here, it adds no filter of its own.
    /// </summary>
    public IQueryable<UserRole<TUser>> UserRoles => _contexto.Set<UserRole<TUser>>();
    
    

    public Task<UserRole<TUser>> InsertUserRoleAsync(
      UserRole<TUser> userrole, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(userrole, cancellationToken);
        }

		
    public Task<UserRole<TUser>> UpdateUserRoleAsync(
      UserRole<TUser> userrole, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(userrole, cancellationToken);
        }

		
    public Task<UserRole<TUser>> DeleteUserRoleAsync(
      UserRole<TUser> userrole, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.DeleteAsync(userrole, cancellationToken);
        }

		
    /// <summary>
    /// Last entity kind, following the same property-plus-three-methods pattern as the others.
    /// </summary>
    public IQueryable<UserScope<TUser>> UserScopes => _contexto.Set<UserScope<TUser>>();
    
    

    public Task<UserScope<TUser>> InsertUserScopeAsync(
      UserScope<TUser> userscope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.InsertAsync(userscope, cancellationToken);
        }

		
    public Task<UserScope<TUser>> UpdateUserScopeAsync(
      UserScope<TUser> userscope, 
      CancellationToken cancellationToken = default)
		{
			return _contexto.UpdateAsync(userscope, cancellationToken);
        }

		
    public Task<UserScope<TUser>> DeleteUserScopeAsync(
      UserScope<TUser> userscope, 
      CancellationToken cancellationToken = default)
		{
			// The cancellation token defaults to none, so omitting it makes the call
			// uncancellable; otherwise it is handed unchanged to DeleteAsync, like every write
			// here.
			return _contexto.DeleteAsync(userscope, cancellationToken);
        }
    }
}
