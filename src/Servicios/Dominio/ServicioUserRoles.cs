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
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;
namespace Dalrazo.Identity.Servicios.Dominio;
/// <summary>
/// Service for handling user role operations.
/// </summary>
/// <typeparam name="TUser">Type of the user.</typeparam>
public class ServicioUserRoles<TUser>(
    IServicioLogs logs,
    IBrokerBaseDeDatos<TUser> baseDeDatos) : IServicioUserRoles<TUser>, ILoggable where TUser : User<TUser>
{
    private readonly IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
    /// <summary>
    /// Gets the logging service.
    /// </summary>
    public IServicioLogs Logs => _logs;
    /// <summary>
    /// Gets all user roles.
    /// </summary>
    /// <returns>Queryable list of user roles.</returns>
    public IQueryable<UserRole<TUser>> GetUserRoles()
    {
        // The query runs only when the caller enumerates it, so exceptions raised then bypass
        // TratarExcepcion.
        return this.TryCatch(() => _baseDeDatos.UserRoles.AsNoTracking(), TratarExcepcion);
    }
    /// <summary>
    /// Checks if a user role exists by ID.
    /// </summary>
    /// <param name="id">User role ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task indicating if user role exists.</returns>
    public Task<bool> ExistUserRoleAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            return await _baseDeDatos.UserRoles.AsNoTracking().Where(u => u.Id == id).AnyAsync(cancellationToken).ConfigureAwait(false);
        }, TratarExcepcion);
    }
    /// <summary>
    /// Gets a user role by ID.
    /// </summary>
    /// <param name="id">User role ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the user role.</returns>
    public Task<UserRole<TUser>> GetUserRoleAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            UserRole<TUser>? result = await _baseDeDatos.UserRoles.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
            ValidaExistencia(result);
            return result!;
        }, TratarExcepcion);
    }
    /// <summary>
    /// Creates a new user role.
    /// </summary>
    /// <param name="userRole">User role to create.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the created user role.</returns>
    public Task<UserRole<TUser>> CreateUserRoleAsync(UserRole<TUser> userRole, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaModelo(userRole);
            // No duplicate check is made before the insert. Any rejection of an existing user and
            // role pair comes from the broker and is mapped by TratarExcepcion.
            return await _baseDeDatos.InsertUserRoleAsync(userRole, cancellationToken).ConfigureAwait(false);
        }, TratarExcepcion);
    }
    /// <summary>
    /// Updates an existing user role.
    /// </summary>
    /// <param name="userRole">User role to update.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the updated user role.</returns>
    public Task<UserRole<TUser>> UpdateUserRoleAsync(UserRole<TUser> userRole, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaModelo(userRole);
            UserRole<TUser>? result = await _baseDeDatos.UpdateUserRoleAsync(userRole, cancellationToken).ConfigureAwait(false);
            ValidaExistencia(result);
            return result!;
        }, TratarExcepcion);
    }
    /// <summary>
    /// Removes a user role by ID.
    /// </summary>
    /// <param name="id">User role ID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task containing the removed user role.</returns>
    public Task<UserRole<TUser>> RemoveUserRoleAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // The role is read first so that an unknown id reports "does not exist" instead of
            // reaching the delete.
            UserRole<TUser>? userRole = await _baseDeDatos.UserRoles.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
            ValidaExistencia(userRole);
            userRole = await _baseDeDatos.DeleteUserRoleAsync(userRole!, cancellationToken).ConfigureAwait(false);
            // The delete result is checked again, so a null from the broker also reports "does not
            // exist". On success the removed role is returned.
            ValidaExistencia(userRole);
            return userRole!;
        }, TratarExcepcion);
    }
    #region Exception handling
    /// <summary>
    /// Handles exceptions that occur during 
    /// user role operations.
    /// </summary>
    /// <param name="exception">Exception to be handled.</param>
    /// <returns>Handled exception.</returns>
    private Exception TratarExcepcion(Exception exception)
    {
        // The first matching arm wins, so the guarded ExcepcionDeValidacion arms must stay above
        // the unguarded one. A duplicate reported as ExcepcionModeloYaExiste inside a validation
        // exception is rewrapped here as a validation error.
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
    /// <param name="id">User role ID.</param>
    private void ValidaId([NotNull] string id)
    {
        ModelStateDictionary modelState = [];
        // Only null is rejected. An empty id passes and simply matches no row.
        if (id is null)
        {
            modelState.AddModelError(string.Empty, "Id cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }
    /// <summary>
    /// Validates the user 
    /// role model.
    /// </summary>
    /// <param name="userRole">User role to validate.</param>
    private void ValidaModelo([NotNull] UserRole<TUser> userRole)
    {
        ModelStateDictionary modelState = [];
        if (userRole is null)
        {
            modelState.AddModelError(string.Empty, "User role model cannot be null.");
            throw new ExcepcionModeloNoValido(modelState);
        }
        else
        {
            // Both ids are checked before throwing, so one exception lists every missing id.
            if (string.IsNullOrWhiteSpace(userRole.UserId))
            {
                // Both role errors go under the same "UserRole" key from nameof, not under
                // per-field keys. A model missing both ids therefore holds two messages under that
                // one key.
                modelState.AddModelError(nameof(UserRole<TUser>), "User id cannot be empty.");
            }
            if (string.IsNullOrWhiteSpace(userRole.RoleId))
            {
                modelState.AddModelError(nameof(UserRole<TUser>), "Role id cannot be empty.");
            }
            if (modelState.Count > 0)
            {
                throw new ExcepcionModeloNoValido(modelState);
            }
        }
    }
    /// <summary>
    /// Validates existence.
    /// </summary>
    /// <param name="entity">Entity to validate.</param>
    private void ValidaExistencia([NotNull] UserRole<TUser>? entity)
    {
        if (entity is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
    #endregion
}
