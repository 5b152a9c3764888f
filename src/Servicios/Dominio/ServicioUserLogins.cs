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
/// Represents the user logins services.
/// </summary>
/// <typeparam name="TUser">The type of the application user.</typeparam>
public class ServicioUserLogins<TUser>(IServicioLogs logs, IBrokerBaseDeDatos<TUser> baseDeDatos)
    : IServicioUserLogins<TUser>, ILoggable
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

    #region IServicioUserLogins<TUser> Members

    /// <summary>
    /// Gets the user logins.
    /// </summary>
    /// <returns>The user logins.</returns>
    public IQueryable<UserLogin<TUser>> GetUserLogins()
    {
        // The query is returned unexecuted, so this wrapper only catches errors raised while
        // building it; errors from enumerating it later reach the caller unhandled.
        return this.TryCatch(() =>
        {
            //
            // Do not track the results.
            //
            return _baseDeDatos.UserLogins.AsNoTracking();
        }, TratarExcepcion);
    }

    /// <summary>
    /// Checks if the user login exists.
    /// </summary>
    /// <param name="id">The user login id.</param>
    /// <param name="cancellationToken">Cancelation token.</param>
    /// <returns>True if the user login exists, false otherwise.</returns>
    public Task<bool> ExistUserLoginAsync(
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
            return await _baseDeDatos.UserLogins
                .AsNoTracking()
                .Where(u => u.Id == id)
                .AnyAsync(cancellationToken)
                .ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <summary>
    /// Returns the user login with the specifieid id.
    /// </summary>
    /// <param name="id">The user login id.</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The user login.</returns>
    public Task<UserLogin<TUser>> GetUserLoginAsync(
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
            // Get the user login from the databse.
            // Do not track the result.
            //
            var userLogin = await _baseDeDatos.UserLogins
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(userLogin);

            // ValidaExistencia has already thrown on null, so the null-forgiving operator cannot
            // hide a null here.
            return userLogin!;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Creates a new user login.
    /// </summary>
    /// <param name="userLogin">The user login.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The user login.</returns>
    public Task<UserLogin<TUser>> CreateUserLoginAsync(
        UserLogin<TUser> userLogin,
        CancellationToken cancellationToken = default)
    {
        // Only UserId, LoginProvider and ProviderKey are checked; whether an identical link
        // already exists is left to the broker and database.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaModelo(userLogin);

            //
            // Post the user login to the database.
            //
            return await _baseDeDatos.InsertUserLoginAsync(userLogin, cancellationToken)
                .ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <summary>
    /// Updates an existing user login.
    /// </summary>
    /// <param name="userLogin">The user login.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The user login.</returns>
    public Task<UserLogin<TUser>> UpdateUserLoginAsync(
        UserLogin<TUser> userLogin,
        CancellationToken cancellationToken = default)
    {
        // A null result from the broker is read as "no such user login" and reported as not found,
        // the same as a failed lookup.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaModelo(userLogin);

            //
            // Update the user login in the database.
            //
            var result = await _baseDeDatos.UpdateUserLoginAsync(userLogin, cancellationToken)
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
    /// Removes the specified user login.
    /// </summary>
    /// <param name="id">The user login id.</param>
    /// <param name="cancellationToken">Cancelation token.</param>
    /// <returns>The user login.</returns>
    public Task<UserLogin<TUser>> RemoveUserLoginAsync(
        string id,
        CancellationToken cancellationToken = default)
    {
        // The user login is read first so that a missing id is reported as not found before any
        // delete is attempted.
        return this.TryCatchAsync(async () =>
        {
            //
            // Validation.
            //
            ValidaId(id);

            //
            // Get the user login from the databse.
            // Do not track the result.
            //
            var userLogin = await _baseDeDatos.UserLogins
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(userLogin);

            //
            // Delete the user login.
            //
            userLogin = await _baseDeDatos.DeleteUserLoginAsync(userLogin!, cancellationToken)
                .ConfigureAwait(false);

            //
            // Validation.
            //
            ValidaExistencia(userLogin);

            // Both existence checks have passed, so the returned user login is never null.
            return userLogin!;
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
    /// Validates the user login.
    /// </summary>
    /// <param name="userLogin">The user login.</param>
    private void ValidaModelo([NotNull] UserLogin<TUser> userLogin)
    {
        var modelState = new ModelStateDictionary();
        // A null user login throws at once because the field checks below would dereference it.
        if (userLogin is null)
        {
            modelState.AddModelError(string.Empty, "User login model cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        // All three field errors go under the same key, the type name, so callers see them grouped
        // together rather than under each field's name.
        if (string.IsNullOrWhiteSpace(userLogin.UserId))
        {
            modelState.AddModelError(nameof(UserLogin<TUser>), $"User id cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(userLogin.LoginProvider))
        {
            modelState.AddModelError(nameof(UserLogin<TUser>), $"Provider cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(userLogin.ProviderKey))
        {
            modelState.AddModelError(nameof(UserLogin<TUser>), $"Provider key cannot be empty.");
        }

        // Any collected error fails the whole model; all three fields must be non-blank.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Validates the user login.
    /// </summary>
    /// <param name="userLogin">The user login.</param>
    private void ValidaExistencia([NotNull] UserLogin<TUser>? userLogin)
    {
        // Shared by read, update and delete so that every absent record ends in the same exception
        // type.
        if (userLogin is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    #endregion
}
