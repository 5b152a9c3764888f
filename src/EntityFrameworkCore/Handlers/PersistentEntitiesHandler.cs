/*
 * Turns deletion of persistent entities into an IsDeleted flag and keeps AscendantIsDeleted on
 * their descendants in step. OnSavingChanges collects, per child type named by IParentEntity<>,
 * the ids of newly deleted entities and of modified ones, split by whether they count as deleted.
 * HandleChildEntities then sets the flag on children level by level, first for deletes, then for
 * restores. Children reached while detached are queued and set back to Detached when the save
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers;

public class PersistentEntitiesHandler<TUser>: ISaveChangesHandler where TUser: User<TUser> {
	private readonly List<EntityEntry> _entriesToDetach = new();

	public void OnSavingChanges(DbContext dbContext) {
		var parentsToDelete = new Dictionary<Type, List<string>>();
		var parentsToUndelete = new Dictionary<Type, List<string>>();
		var modifiedEntries = dbContext.ChangeTracker.Entries().ToList();
		foreach (var modifiedEntry in modifiedEntries) {
			if (modifiedEntry.Entity is not IPersistentEntity persistentEntity) {continue;}
			switch (modifiedEntry.State) {
				case EntityState.Deleted:
					// An entity already flagged deleted keeps its Deleted state, so deleting it
					// again removes the row.
					if (persistentEntity.IsDeleted) {continue;}
					SaveChangesHandlerUtilities.SetEntryModified(modifiedEntry);
					persistentEntity.IsDeleted = true;
					// Children are queued only when the entity does not sit under a deleted
					// ascendant.
					if (persistentEntity is not IPersistentChildEntity descendantEntry || !descendantEntry.AscendantIsDeleted) {
						foreach (var type in persistentEntity.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParentEntity<>)).ToArray()) {
							if (!parentsToDelete.TryGetValue(type.GenericTypeArguments[0], out var list)) {
								list = new List<string>();
								parentsToDelete.Add(type.GenericTypeArguments[0], list);
							}

							list.Add(persistentEntity.Id);
						}
					}

					break;
				case EntityState.Modified:
					// A modified entity counts as deleted if it or an ascendant is flagged, so any
					// update re-pushes the current state downward; children that already match are
					// skipped below.
					var isDeleted = persistentEntity.IsDeleted || (persistentEntity is IPersistentChildEntity persistentChildEntity && persistentChildEntity.AscendantIsDeleted);
					var parents = isDeleted ? parentsToDelete : parentsToUndelete;
					foreach (var type in persistentEntity.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParentEntity<>)).ToArray()) {
						if (!parents.TryGetValue(type.GenericTypeArguments[0], out var list)) {
							list = new List<string>();
							parents.Add(type.GenericTypeArguments[0], list);
						}

						list.Add(persistentEntity.Id);
					}

					break;
			}
		}

		HandleChildEntities(dbContext, parentsToDelete, true);
		HandleChildEntities(dbContext, parentsToUndelete, false);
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

	private void HandleChildEntities(DbContext dbContext, Dictionary<Type, List<string>> childrenTypes, bool parentIsDeleted) {
		if (childrenTypes.Count == 0) { return; }
		var recursiveParents = new Dictionary<Type, List<string>>();
		foreach (var (childType, parentIds) in childrenTypes.ToList()) {
			foreach (var childEntry in SaveChangesHandlerUtilities.GetChildrenEntries<TUser>(dbContext, childType, parentIds.ToArray())) {
				if (childEntry.Entity is not IPersistentChildEntity persistentChild) {continue;}
				// A child that already holds the target value is skipped and its subtree is not
				// walked, which is what ends the recursion.
				if (persistentChild.AscendantIsDeleted == parentIsDeleted) {continue;}
				persistentChild.AscendantIsDeleted = parentIsDeleted;
				if (childEntry.State == EntityState.Unchanged || childEntry.State == EntityState.Detached) {
					if (childEntry.State == EntityState.Detached) {
						_entriesToDetach.Add(childEntry);
					}

					SaveChangesHandlerUtilities.SetEntryModified(childEntry);
				}

				// A child that is itself deleted still gets the flag, but its descendants are not
				// walked, so they stay as that child's own deletion left them.
				if (persistentChild is IPersistentEntity { IsDeleted: true }) {continue;}
				foreach (var type in persistentChild.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IParentEntity<>)).ToArray()) {
					if (!recursiveParents.TryGetValue(type.GenericTypeArguments[0], out var list)) {
						list = new List<string>();
						recursiveParents.Add(type.GenericTypeArguments[0], list);
					}

					list.Add(persistentChild.Id);
				}
			}
		}

		HandleChildEntities(dbContext, recursiveParents, parentIsDeleted);
	}
}
