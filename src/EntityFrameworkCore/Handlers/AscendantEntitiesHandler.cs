/*
 * Keeps each descendant entity's AscendantIds, its chain of ancestor ids, in step with its parent
 * before a save. OnSavingChanges computes the chain for added entries and for modified ones whose
 * parent changed. Moved entries are grouped by the child types named in their IParentEntity<>
 * interfaces. HandleChildEntities then walks down the tree level by level, rebuilding each child's
 * chain from its parent's. Children reached while detached are queued in _entriesToDetach, which
 * both end-of-save callbacks detach and clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers;

public class AscendantEntitiesHandler<TUser>: ISaveChangesHandler where TUser: User<TUser> {
	/// <summary>
	/// Entries that were detached when a chain update reached them; they are set back to Detached
	/// after the save, whatever its outcome.
	/// </summary>
	private readonly List<EntityEntry> _entriesToDetach = new();
	public void OnSavingChanges(DbContext dbContext) {
		// Maps child type to a map of moved entity id to moved entity. The ids are used to find
		// children, and the entities supply the chain the children copy.
		var parentIds = new Dictionary<Type, Dictionary<string, IDescendantEntity>>();
		var modifiedEntries = dbContext.ChangeTracker.Entries().ToList();
		foreach (var modifiedEntry in modifiedEntries) {
			if (modifiedEntry.Entity is not IDescendantEntity descendant) {continue;}
			switch (modifiedEntry.State) {
				case EntityState.Added:
					descendant.AscendantIds = GetAscendants(dbContext, descendant);
					break;
				case EntityState.Modified:
					// The chain is held root first, so its last item is the parent; a record whose
					// ParentId no longer matches it has moved and is recomputed here.
					if (descendant.ParentId != descendant.AscendantIds?.LastOrDefault()) {
						descendant.AscendantIds = GetAscendants(dbContext, descendant);
						// For each IParentEntity<T> the moved entity implements, it is registered
						// as a parent of T so that its T children get the new chain;
						// Dictionary.Add throws if the same Id is registered twice for one type.
						foreach (var type in descendant.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParentEntity<>)).ToArray()) {
							if (!parentIds.TryGetValue(type.GenericTypeArguments[0], out var dictionary)) {
								dictionary = new Dictionary<string, IDescendantEntity>();
								parentIds.Add(type.GenericTypeArguments[0], dictionary);
							}

							dictionary.Add(descendant.Id, descendant);
						}
					}

					break;
			}
		}

		// Runs after every moved entity has its new chain, because children copy it from their
		// parent.
		HandleChildEntities(dbContext, parentIds);
	}
	public void OnSavedChanges(DbContext dbContext) {
		foreach (var entryToDetach in _entriesToDetach) {
			entryToDetach.State = EntityState.Detached;
		}
		_entriesToDetach.Clear();
	}
	public void OnSaveChangesFailed(DbContext dbContext) {
		foreach (var entryToDetach in _entriesToDetach) {
			entryToDetach.State = EntityState.Detached;
		}
		_entriesToDetach.Clear();
	}
	/// <summary>
	/// Each pass handles one tree level: a child gets its parent's chain plus the parent id, so
	/// parent c with chain [a, b] gives [a, b, c]. Each updated child then becomes a parent for the
	/// next pass, and recursion stops when a pass registers no parents.
	/// </summary>
	private void HandleChildEntities(DbContext dbContext, Dictionary<Type, Dictionary<string, IDescendantEntity>> childrenTypes) {
		if (childrenTypes.Count == 0) {return;}
		var recursiveParentIds = new Dictionary<Type, Dictionary<string, IDescendantEntity>>();
		foreach (var (childType, parentIds) in childrenTypes) {
			foreach (var childEntry in SaveChangesHandlerUtilities.GetChildrenEntries<TUser>(dbContext, childType, parentIds.Keys.ToArray())) {
				if (childEntry.Entity is not IDescendantEntity descendant) {continue;}
				// The indexer throws KeyNotFoundException if a returned child's ParentId is not
				// among the parent ids passed in.
				var parent = parentIds[descendant.ParentId];
				var ascendants = parent.AscendantIds.ToList();
				ascendants.Add(parent.Id);
				descendant.AscendantIds = ascendants;
				// Added or Modified children only need the new chain. Unchanged or detached ones
				// go through SetEntryModified, and detached ones are also remembered for detaching
				// after the save.
				if (childEntry.State == EntityState.Unchanged || childEntry.State == EntityState.Detached) {
					if (childEntry.State == EntityState.Detached) {
						_entriesToDetach.Add(childEntry);
					}

					SaveChangesHandlerUtilities.SetEntryModified(childEntry);
				}

				foreach (var type in descendant.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParentEntity<>)).ToArray()) {
					if (!recursiveParentIds.TryGetValue(type.GenericTypeArguments[0], out var dictionary)) {
						dictionary = new Dictionary<string, IDescendantEntity>();
						recursiveParentIds.Add(type.GenericTypeArguments[0], dictionary);
					}

					dictionary.Add(descendant.Id, descendant);
				}
			}
		}

		HandleChildEntities(dbContext, recursiveParentIds);
	}

	/// <summary>
	/// Builds the chain for a child from its parent's own chain followed by the parent id, or just
	/// the parent id when the parent is not a descendant. A user-owned entity takes its user as
	/// parent. A loaded parent navigation is used directly; otherwise the parent type comes from
	/// IChildEntity&lt;&gt; and its chain is queried.
	/// </summary>
	private List<string> GetAscendants(DbContext dbContext, IDescendantEntity childEntity) {
		var parentId = (childEntity as IOwnedEntity<TUser>) != null ? (childEntity as IOwnedEntity<TUser>).UserId : childEntity.ParentId;
		var parent = (childEntity as IOwnedEntity<TUser>) == null ? childEntity.Parent : (childEntity as IOwnedEntity<TUser>).User;
		if (parent != null)  {
			if (parent is IDescendantEntity descendantParent) {
				var ascendants = descendantParent.AscendantIds.ToList();
				ascendants.Add(parentId);
				return ascendants;
			} else {
				return new List<string>() { parentId };
			}
		}

		// With no IChildEntity<> interface, or with a parent type that is not a descendant, the
		// chain is just the parent id.
		var childInterface = childEntity.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IChildEntity<>));
		if (childInterface == null) {return new List<string>() { parentId };}
		var parentImplementation = childInterface.GenericTypeArguments[0];
		if (!parentImplementation.GetInterfaces().Any(i => i == typeof(IDescendantEntity))) {
			return new List<string>() { parentId };
			
		}

		// The reflection below builds Set<T>().IgnoreQueryFilters().Where(e => parentId ==
		// e.Id).Select(e => e.AscendantIds) and then Enumerable.First, for a parent type T known
		// only at run time. Ignoring query filters lets a filtered-out parent still be found.
		var contextSet = typeof(DbContext).GetMethod(nameof(DbContext.Set), 1, Array.Empty<Type>())?.MakeGenericMethod(parentImplementation);
		var queryableInterface =  typeof(IQueryable<>).MakeGenericType(parentImplementation);
		var queryableIgnoreQueryFilters = SaveChangesHandlerUtilities.GetGenericStaticMethod(typeof(EntityFrameworkQueryableExtensions),nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters), new[] { parentImplementation }, new[] { queryableInterface });
		var queryableWhereInterface = typeof(IQueryable<>).MakeGenericType(parentImplementation);
		var lambdaWhereInterface = typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(parentImplementation, typeof(bool)));
		var queryableWhere = SaveChangesHandlerUtilities.GetGenericStaticMethod(typeof(Queryable), nameof(Queryable.Where), new[] { parentImplementation }, new[] { queryableWhereInterface, lambdaWhereInterface });
		var queryableSelectInterface = typeof(IQueryable<>).MakeGenericType(parentImplementation);
		var lambdaSelectInterface = typeof(Expression<>).MakeGenericType(typeof(Func<,>).MakeGenericType(parentImplementation, typeof(List<string>)));
		var queryableSelect = SaveChangesHandlerUtilities.GetGenericStaticMethod(typeof(Queryable), nameof(Queryable.Select), new[] { parentImplementation, typeof(List<string>) }, new[] { queryableSelectInterface, lambdaSelectInterface });
		var enumerableFirstInterface = typeof(IEnumerable<>).MakeGenericType(typeof(List<string>));
		var enumerableFirst = SaveChangesHandlerUtilities.GetGenericStaticMethod(typeof(Enumerable), nameof(Enumerable.First), new[] { typeof(List<string>) }, new[] { enumerableFirstInterface });
		var parentPropertyAccessorType = typeof(IDescendantEntity).GetProperty(nameof(IDescendantEntity.AscendantIds));
		var parentIdProperty = typeof(IEntity).GetProperty(nameof(IEntity.Id));
		var contextExpression = Expression.Call(Expression.Constant(dbContext), contextSet!);
		var filteredContextExpression = Expression.Call(queryableIgnoreQueryFilters, contextExpression);
		var entityParameter = Expression.Parameter(parentImplementation);
		var parentIdExpression = Expression.Constant(parentId);
		var parentEntityIdExpression = Expression.Property(entityParameter, parentIdProperty!);
		var equalExpression = Expression.Lambda(Expression.Equal(parentIdExpression, parentEntityIdExpression), entityParameter);
		var whereExpression = Expression.Call(queryableWhere, filteredContextExpression, equalExpression );
		var parentPropertyAccessorExpression = Expression.Lambda(Expression.Property(entityParameter, parentPropertyAccessorType!), entityParameter) ;
		var selectExpression = Expression.Call(queryableSelect, whereExpression, parentPropertyAccessorExpression);
		var firstSelectExpression = Expression.Call(enumerableFirst, selectExpression);
		var resultLambda = Expression.Lambda(firstSelectExpression);
		// Compiling and invoking the lambda runs the query against the database; First throws
		// InvalidOperationException if no row has that id.
		var resultObject = resultLambda.Compile().DynamicInvoke();
		var ascendantIds = resultObject as List<string>;
		// The chain is copied before the parent id is appended, so the parent's list is not
		// changed.
		var result = ascendantIds?.ToList();
		result!.Add(parentId);
		return result;
	}
}
