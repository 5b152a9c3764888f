using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Eventos;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;
namespace Dalrazo.Identity.Servicios.Dominio;
/// <summary>
/// Service for handling user profile operations.
/// </summary>
/// <typeparam name="TUser">Type of the user.</typeparam>
public class ServicioUserProfiles<TUser>(
    IServicioLogs logs,
    IBrokerBaseDeDatos<TUser> baseDeDatos,
    IBrokerEventosInternos eventos) : IServicioUserProfiles<TUser>, ILoggable where TUser : User<TUser>
{
    private readonly IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
    private readonly IBrokerEventosInternos _eventos = eventos;
    /// <summary>
    /// Gets the logging service.
    /// </summary>
    public IServicioLogs Logs => _logs;
    /// <summary>
    /// Gets all user profiles.
    /// </summary>
    /// <returns>Queryable list of user profiles.</returns>
    public IQueryable<UserProfile<TUser>> GetUserProfiles()
    {
        // The query is only built here and runs when the caller enumerates it, so errors raised
        // during enumeration are not mapped by TratarExcepcion. AsNoTracking means edits to
        // returned profiles are never saved implicitly.
        return this.TryCatch(() => _baseDeDatos.UserProfiles.AsNoTracking(), TratarExcepcion);
    }
    /// <summary>
    /// Checks if a user profile exists by ID.
    /// </summary>
    /// <param name="id">User profile ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task indicating if user profile exists.</returns>
    public Task<bool> ExistUserProfileAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            return await _baseDeDatos.UserProfiles.AsNoTracking().Where(r => r.Id == id).AnyAsync(cancellationToken).ConfigureAwait(false);
        }, TratarExcepcion);
    }
    /// <summary>
    /// Gets a user profile by ID.
    /// </summary>
    /// <param name="id">User profile ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the user profile.</returns>
    public Task<UserProfile<TUser>> GetUserProfileAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // AsNoTracking keeps the returned profile detached from the context, so later changes
            // to it are not saved unless it is passed to the update.
            UserProfile<TUser>? result = await _baseDeDatos.UserProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, cancellationToken).ConfigureAwait(false);
            ValidaResultado(result);
            return result!;
        }, TratarExcepcion);
    }
    /// <summary>
    /// Updates an existing user profile.
    /// </summary>
    /// <param name="userProfile">User profile to update.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the updated user profile.</returns>
    public Task<UserProfile<TUser>> UpdateUserProfileAsync(UserProfile<TUser> userProfile, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaModelo(userProfile);
            await _baseDeDatos.UserProfiles.AsNoTracking().AnyAsync(u => u.UserId == userProfile.UserId, cancellationToken).ConfigureAwait(false);
            UserProfile<TUser> result = await _baseDeDatos.UpdateUserProfileAsync(userProfile, cancellationToken).ConfigureAwait(false);
            ValidaExistencia(result);
            // The event is raised only after the update returned a profile and is filled from that
            // returned profile, so listeners see the stored values. If publishing throws, the
            // update has already been persisted and the caller still gets an error.
            await _eventos.PublishAsync(new EventoUserProfileUpdated
            {
                Id = result.Id,
                UserId = result.UserId,
                TimeZone = result.TimeZone,
                Culture = result.Culture,
                Name = result.Name,
                Surname = result.Surname,
                Email = result.Email,
                Avatar = result.Avatar,
                Gender = result.Gender,
                JobTitle = result.JobTitle,
                Organization = result.Organization,
                PhoneNumber = result.PhoneNumber,
                PublicProfile = result.PublicProfile,
            }).ConfigureAwait(false);
            return result!;
        }, TratarExcepcion);
    }
    /// <summary>
    /// Removes a user profile by ID.
    /// </summary>
    /// <param name="id">User profile ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the removed user profile.</returns>
    public Task<UserProfile<TUser>> RemoveUserProfileAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // The profile is looked up first so that an unknown id reports "does not exist" before
            // any delete is attempted.
            UserProfile<TUser>? userProfile = await _baseDeDatos.UserProfiles.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
            ValidaExistencia(userProfile);
            userProfile = await _baseDeDatos.DeleteUserProfileAsync(userProfile!, cancellationToken).ConfigureAwait(false);
            // The delete result is checked again, so a null from the broker also reports "does not
            // exist". A successful call returns the removed profile.
            ValidaExistencia(userProfile);
            return userProfile!;
        }, TratarExcepcion);
    }
    #region Exception handling
    /// <summary>
    /// Handles exceptions that occur during 
    /// user profile operations.
    /// </summary>
    /// <param name="exception">Exception to be handled.</param>
    /// <returns>Handled exception.</returns>
    private Exception TratarExcepcion(Exception exception)
    {
        // The first matching arm wins, so the guarded ExcepcionDeValidacion arms must stay above
        // the unguarded one or they are never reached. ExcepcionDeServicio from a lower layer is
        // reported here as a dependency failure, and any unlisted exception becomes a service
        // exception.
        return exception switch
        {
            ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion when exception.InnerException is ExcepcionModeloNoValido => this.CreaYRegistraExcepcionDeServicio(exception),
            ExcepcionDeValidacion when exception.InnerException is ExcepcionModeloNoExiste => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
            ExcepcionDeValidacion when exception.InnerException is ExcepcionModeloYaExiste => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
            ExcepcionDeValidacion => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),
            _ => this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }
    #endregion
    #region Validation methods
    /// <summary>
    /// Validates the ID.
    /// </summary>
    /// <param name="id">User profile ID.</param>
    private void ValidaId([NotNull] string id)
    {
        ModelStateDictionary modelState = [];
        // Only null is rejected here. An empty or whitespace id passes, matches no row, and ends
        // up as false from the exists check or as "does not exist" from the other calls.
        if (id is null)
        {
            modelState.AddModelError(string.Empty, "Id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }
    /// <summary>
    /// Validates the user 
    /// profile model.
    /// </summary>
    /// <param name="userProfile">User profile to validate.</param>
    private void ValidaModelo([NotNull] UserProfile<TUser> userProfile)
    {
        ModelStateDictionary modelState = [];
        if (userProfile is null)
        {
            modelState.AddModelError(string.Empty, "User profile model cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
        else
        {
            // Every field check runs before throwing, so the caller gets all failing fields at
            // once. The errors are keyed by UserId, Culture and TimeZone.
            if (string.IsNullOrWhiteSpace(userProfile.UserId))
            {
                modelState.AddModelError(nameof(userProfile.UserId), "User id cannot be null or empty.");
            }
            // Culture is reported under the Culture key, but the check is on CultureInfo.
            if (userProfile.CultureInfo is null)
            {
                modelState.AddModelError(nameof(userProfile.Culture), "Culture is not valid.");
            }
            if (userProfile.TimeZoneInfo is null)
            {
                modelState.AddModelError(nameof(userProfile.TimeZone), "Time zone is not valid.");
            }
            if (modelState.Count > 0)
            {
                throw new ExcepcionModeloNoValido(modelState);
            }
        }
    }
    /// <summary>
    /// Validates the result.
    /// </summary>
    /// <param name="userProfile">User profile to validate.</param>
    private void ValidaResultado([NotNull] UserProfile<TUser>? userProfile)
    {
        if (userProfile is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    /// <summary>
    /// Validates existence.
    /// </summary>
    /// <param name="userProfile">User profile to validate.</param>
    private void ValidaExistencia([NotNull] UserProfile<TUser>? userProfile)
    {
        if (userProfile is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    #endregion
}
