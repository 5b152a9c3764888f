using Microsoft.EntityFrameworkCore;

namespace Dalrazo.Identity.EntityFrameworkCore.Handlers;

/// <summary>
/// Interfaz para los handlers de guardado de cambios de entity framework
/// </summary>
public interface ISaveChangesHandler
{
    /// <summary>
    /// Called before Entity Framework writes the pending changes of the given context.
    /// </summary>
    void OnSavingChanges(DbContext dbContext);
    /// <summary>
    /// Called after the save succeeds; paired with OnSavingChanges.
    /// </summary>
    void OnSavedChanges(DbContext dbContext);
    /// <summary>
    /// Called when the save throws instead of completing.
    /// </summary>
    void OnSaveChangesFailed(DbContext dbContext);
}
