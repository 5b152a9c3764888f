/*
 * Subscribes to one DbContext's SavingChanges, SavedChanges and SaveChangesFailed events and
 * forwards each event to every handler in enumeration order. Handlers receive the attached
 * context, not the event sender.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers;

public class SaveChangesHandler {
	private DbContext? _context;
	private readonly IEnumerable<ISaveChangesHandler> _handlers;

	public SaveChangesHandler(IEnumerable<ISaveChangesHandler> handlers) {
		_handlers = handlers;
	}

	/// <summary>
	/// Unsubscribes from any earlier context first, so only the latest context drives the handlers;
	/// nothing is forwarded until this is called.
	/// </summary>
	public void AttachContext(DbContext context) {
		if(_context != null) {
			_context.SavingChanges -= OnSavingChanges;
			_context.SavedChanges -= OnSavedChanges;
			_context.SaveChangesFailed -= OnSaveChangesFailed;
		}
		_context = context;
		_context.SavingChanges += OnSavingChanges;
		_context.SavedChanges += OnSavedChanges;
		_context.SaveChangesFailed += OnSaveChangesFailed;
	}

	private void OnSavingChanges(object? sender, SavingChangesEventArgs args) {
		foreach (var handler in _handlers) {
			handler.OnSavingChanges(_context!);
		}
	}
	private void OnSavedChanges(object? sender, SavedChangesEventArgs args) {
		foreach (var handler in _handlers) {
			handler.OnSavedChanges(_context!);
		}
	}
	private void OnSaveChangesFailed(object? sender, SaveChangesEventArgs args)
	{
		foreach (var handler in _handlers)
		{
			handler.OnSaveChangesFailed(_context!);
		}
	}
}
