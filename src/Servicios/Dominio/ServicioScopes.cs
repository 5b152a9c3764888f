using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Represents the scopes services.
/// </summary>
/// <typeparam name="TUser">The type of the application user.</typeparam>
public class ServicioScopes<TUser>(IServicioLogs logs, IBrokerBaseDeDatos<TUser> baseDeDatos)
    : IServicioScopes<TUser>, ILoggable
    where TUser : User<TUser>
{
    #region Services

    private readonly IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));

    /// <summary>
    /// Obtém o serviço de gravação de logs.
    /// </summary>
    public IServicioLogs Logs => _logs;

    #endregion

    #region IServicioScopes<TUser> Members

    /// <summary>
    /// Gets the scopes.
    /// </summary>
    /// <returns>The scopes.</returns>
    public IQueryable<Scope<TUser>> GetScopes()
    {
        // The query is returned unexecuted, so this wrapper only catches errors raised while
        // building it; errors from enumerating it later reach the caller unhandled.
        return this.TryCatch(() =>
        {
            //
            // Do not track the results.
            //
            return _baseDeDatos.Scopes.AsNoTracking();
        }, TratarExcepcion);
    }

    /// <summary>
    /// Checks if the scope exists.
    /// </summary>
    /// <param name="id">The scope id.</param>
    /// <param name="cancellationToken">Cancelation token.</param>
    /// <returns>True if the scope exists, false otherwise.</returns>
    public Task<bool> ExistScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // A null id fails validation before any query runs; an empty id is accepted and simply
        // matches no row, so false comes back.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaId(id);

            //
            // Do not track the result.
            //
            return await _baseDeDatos.Scopes
                .AsNoTracking()
                .Where(r => r.Id == id)
                .AnyAsync(cancellationToken)
                .ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <summary>
    /// Returns the scope with the specifieid id.
    /// </summary>
    /// <param name="id">The scope id.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The scope.</returns>
    public Task<Scope<TUser>> GetScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // A missing row surfaces as ExcepcionModeloNoExiste through TratarExcepcion, never as a
        // null result, so callers need not check for null.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaId(id);

            //
            // Get the scope from the databse.
            // Do not track the result.
            //
            var scope = await _baseDeDatos.Scopes
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(scope);

            // ValidaExistencia has already thrown on null, so the null-forgiving operator cannot
            // hide a null here.
            return scope!;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Creates a new scope.
    /// The scope.Id should be the scope name.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The scope.</returns>
    public Task<Scope<TUser>> CreateScopeAsync(
        Scope<TUser> scope,
        CancellationToken cancellationToken = default)
    {
        // Only Id and Description are checked here; duplicate ids are left to the broker and
        // database, and whatever they throw is mapped by TratarExcepcion.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaModelo(scope);

            //
            // Post the scope to the database.
            //
            return await _baseDeDatos.InsertScopeAsync(scope, cancellationToken)
                .ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <summary>
    /// Updates an existing scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The scope.</returns>
    public Task<Scope<TUser>> UpdateScopeAsync(
        Scope<TUser> scope,
        CancellationToken cancellationToken = default)
    {
        // A null result from the broker is read as "no such scope" and reported as not found, the
        // same as a failed lookup.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaModelo(scope);

            //
            // Update the scope in the database.
            //
            var result = await _baseDeDatos.UpdateScopeAsync(scope, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(result);

            // ValidaExistencia has already thrown on null, so the null-forgiving operator cannot
            // hide a null here.
            return result!;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Removes the specified scope.
    /// </summary>
    /// <param name="id">The scope id.</param>
    /// <param name="cancellationToken">Cancelation token.</param>
    /// <returns>The scope.</returns>
    public Task<Scope<TUser>> RemoveScopeAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // The scope is read first so that a missing id is reported as not found before any delete
        // is attempted.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaId(id);

            //
            // Get the scope from the databse.
            // Do not track the result.
            //
            var scope = await _baseDeDatos.Scopes
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(scope);

            //
            // Delete the scope.
            //
            scope = await _baseDeDatos.DeleteScopeAsync(scope!, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(scope);

            // Both existence checks have passed, so the returned scope is never null.
            return scope!;
        }, TratarExcepcion);
    }
    #endregion 

    #region Validações

    /// <summary>
    /// Trata as excepções geradas na camada de serviços.
    /// </summary>
    /// <param name="exception">Excepção.</param>
    /// <returns>Excepção tratada.</returns>
    private Exception TratarExcepcion(Exception exception)
    {
        // Order matters: the nested switch picks up validation errors that wrap a model error, and
        // its not-found and already-exists cases are rewrapped so callers can still tell them
        // apart from other validation errors. Everything not matched becomes a service error.
        return exception switch
        {
            ExcepcionDeModelo _ => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion e =>
                e.InnerException switch
                {
                    ExcepcionModeloNoValido _ => this.CreaYRegistraExcepcionDeServicio(exception),// Recebeu este erro da camada de serviços?
                    ExcepcionModeloNoExiste _ => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),// Queremos reenviar este erro para cima.
                    ExcepcionModeloYaExiste _ => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),// Queremos reenviar este erro para cima.
                    _ => this.CreaYRegistraExcepcionDeValidacion(exception)
                },
            ExcepcionDeServicio _ => this.CreaYRegistraExcepcionDeDependencia(exception), // Recebeu este erro da camada de serviços?
            ExcepcionDeDependencia _ => this.CreaYRegistraExcepcionDeDependencia(exception),// Recebeu este  erro da camada de serviços?
            _ => this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// Validates the id.
    /// </summary>
    /// <param name="id">The id.</param>
    private void ValidaId([NotNull] string id)
    {
        // The dictionary exists only to carry the single message; an empty or whitespace id is
        // deliberately allowed through.
        var modelState = new ModelStateDictionary();
        if (id is null)
        {
            modelState.AddModelError(string.Empty, "Id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Validates the scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    private void ValidaModelo([NotNull] Scope<TUser> scope)
    {
        // A null scope throws at once because the field checks below would dereference it.
        var modelState = new ModelStateDictionary();
        if (scope is null)
        {
            modelState.AddModelError(string.Empty, "Scope model cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        // Id and Description errors are collected together so one exception reports every empty
        // field, not just the first.
        if (string.IsNullOrWhiteSpace(scope.Id))
        {
            modelState.AddModelError(nameof(scope.Id), $"Id cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(scope.Description))
        {
            modelState.AddModelError(nameof(scope.Description), $"Description cannot be empty.");
        }

        // Any collected error fails the whole model; both fields must be non-blank.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Validates the scope.
    /// </summary>
    /// <param name="scope">The scope.</param>
    private void ValidaExistencia([NotNull] Scope<TUser>? scope)
    {
        // Shared by read, update and delete so that every absent record ends in the same exception
        // type.
        if (scope is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    #endregion
}
