/*
 * Records an Audit for each tracked audited entity being created, updated or deleted, if it
 * carries the matching ICreationAuditedEntity, IUpdationAuditedEntity or IDeletionAuditedEntity
 * marker. The audits are added to the same context during SavingChanges and are stamped with the
 * user id read from the HttpContext at construction. Each audited entry is queued and set Detached
 * when the save ends, whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Modelos;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers;

public class AuditableEntitiesHandler<TUser>: ISaveChangesHandler where TUser: User<TUser> {
	/// <summary>
	/// Audited entries to detach once the save ends, so they are not left tracked.
	/// </summary>
	private readonly List<EntityEntry> _entriesToDetach = new();
	private readonly string _userId;

	public AuditableEntitiesHandler(HttpContext context) {
		_userId = context.GetUserId();
	}
	public void OnSavingChanges(DbContext dbContext) {
		// Takes a snapshot, so the audits added inside the loop are neither visited nor added to a
		// collection that is being enumerated.
		var modifiedEntries = dbContext.ChangeTracker.Entries().ToList();
		foreach (var modifiedEntry in modifiedEntries) {
			if (modifiedEntry.Entity is not IAuditedEntity auditedEntity) {continue;}
			switch (modifiedEntry.State) {
				case EntityState.Added:
					// This continue moves to the next tracked entry, not out of the switch.
					if (modifiedEntry.Entity is not ICreationAuditedEntity) {continue;}
					var createdAudit = CreateAudit(AuditType.Create, modifiedEntry, auditedEntity);
					dbContext.Entry(createdAudit).State = EntityState.Added;
					_entriesToDetach.Add(modifiedEntry);
					break;
				case EntityState.Modified:
					if (modifiedEntry.Entity is not IUpdationAuditedEntity) {continue;}
					var updatedAudit = CreateAudit(AuditType.Update, modifiedEntry, auditedEntity);
					dbContext.Entry(updatedAudit).State = EntityState.Added;
					_entriesToDetach.Add(modifiedEntry);
					break;
				case EntityState.Deleted:
					if (modifiedEntry.Entity is not IDeletionAuditedEntity) {continue;}
					var deletedAudit = CreateAudit(AuditType.Delete, modifiedEntry, auditedEntity);
					dbContext.Entry(deletedAudit).State = EntityState.Added;
					_entriesToDetach.Add(modifiedEntry);
					break;
			}
		}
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
	/// GetDatabaseValues queries the row by key, and if the row no longer exists the old values
	/// stay null. Table comes from the relational mapping of the entry's entity type.
	/// </summary>
	private Audit<TUser> CreateAudit(AuditType auditType, EntityEntry entry, IAuditedEntity entity) {
		var entityId = entity.Id;
		// Create audits have no old values and delete audits have no new values. Updates get both,
		// as property name to value maps serialized to JSON.
		// Old values come from the database: the stores save untracked entities, whose original
		// values are their current ones.
		var originalValues = (auditType == AuditType.Create) ? null : entry.GetDatabaseValues() is { } valores ? valores.Properties.ToDictionary(p => p.Name, p => valores[p]) : null;
		var currentValues = auditType == AuditType.Delete ? null : entry.Properties.ToDictionary(p => p.Metadata.Name, p => p.CurrentValue);
		return new Audit<TUser>() {
			Id =  ShortGuid.New().ToString(),
			Date = DateTimeOffset.UtcNow,
			UserId = _userId,
			Type = auditType,
			EntityId = entityId,
			Table = entry.Metadata.GetTableName(),
			OldValues = originalValues != null ? JsonSerializer.Serialize(originalValues!) : null,
			NewValues = currentValues != null ? JsonSerializer.Serialize(currentValues!) : null
		};
	}
}
