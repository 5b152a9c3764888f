/*
 * A domain service for identity users that wraps UserManager for queries, creation, update and
 * deletion. Each public operation runs inside TryCatch or TryCatchAsync with TratarExcepcion, so
 * failures are turned into this library's validation, dependency or service exceptions and logged
 * through Logs. Private guards throw model exceptions for a null id, a null user, a missing user
 * or a failed IdentityResult. Creation and update publish an internal event through the broker
 * only after UserManager has succeeded.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Eventos;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Excepciones = Dalrazo.Mvc.Excepciones;

namespace Dalrazo.Identity.Servicios.Dominio;

/// <summary>
/// Servicio de dominio para usuarios identity.
/// </summary>
/// <typeparam name="TUser">Type for the user.</typeparam>
public class ServicioUsers<TUser>(IServicioLogs logs, UserManager<TUser> userManager, IBrokerEventosInternos eventos)
    : IServicioUsers<TUser>, ILoggable
    where TUser : User<TUser>
{
    /// <summary>
    /// Logs and the user manager are null-checked at construction, while the event broker is stored
    /// as given.
    /// </summary>
    private readonly IServicioLogs _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    private readonly UserManager<TUser> _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
    private readonly IBrokerEventosInternos _eventos = eventos;

    /// <inheritdoc/>
    public IServicioLogs Logs => _logs;

    /// <inheritdoc />
    public IQueryable<TUser> GetUsers()
    {
        // The query is deferred, so TryCatch only covers building it, and errors while enumerating
        // reach the caller unwrapped. AsNoTracking means returned users are not tracked for
        // changes.
        return this.TryCatch(() => _userManager.Users.AsNoTracking(), TratarExcepcion);
    }

    /// <inheritdoc />
    public Task<bool> ExistUserAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            // A null id throws before any database access.
            ValidaId(id);
            return await _userManager.Users.AsNoTracking().AnyAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <inheritdoc />
    public Task<TUser?> GetUserAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // Returns null rather than throwing when no user has that id.
            return await _userManager.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
        }, TratarExcepcion);
    }

    /// <inheritdoc />
    public Task<TUser> CreateUserAsync(TUser user, CancellationToken cancellationToken = default)
    {
        return CreaAsync(user, null);
    }

    /// <inheritdoc />
    public Task<TUser> CreateUserAsync(TUser user, string password, CancellationToken cancellationToken = default)
    {
        return CreaAsync(user, password);
    }

    /// <inheritdoc />
    public Task<TUser> UpdateUserAsync(TUser user, CancellationToken cancellationToken = default)
    {
        return ActualizaAsync(user, null, cancellationToken);
    }

    /// <inheritdoc />
    public Task<TUser> UpdateUserAsync(TUser user, string password, CancellationToken cancellationToken = default)
    {
        return ActualizaAsync(user, password, cancellationToken);
    }

    /// <inheritdoc />
    public Task<TUser?> RemoveUserAsync(string id, CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaId(id);
            // An unknown id deletes nothing and returns null.
            TUser? user = await _userManager.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);
            if (user != null)
            {
                // The save handlers turn the delete into a soft delete.
                ValidaResultadoIdentity(await _userManager.DeleteAsync(user).ConfigureAwait(false));
            }
            // Returns the untracked instance that was loaded before deletion.
            return user;
        }, TratarExcepcion);
    }

    private Task<TUser> CreaAsync(TUser user, string? password)
    {
        return this.TryCatchAsync(async () =>
        {
            // A null user throws before the profile default is set.
            ValidaModelo(user);
            // Every user has a profile; the e-mails and the sync listeners read it.
            user.Profile ??= new UserProfile<TUser> { UserId = user.Id, Email = user.Email, PhoneNumber = user.PhoneNumber };
            // With a password, UserManager validates and hashes it, and without one the user is
            // created with no password.
            IdentityResult resultado = password == null
                ? await _userManager.CreateAsync(user).ConfigureAwait(false)
                : await _userManager.CreateAsync(user, password).ConfigureAwait(false);
            ValidaResultadoIdentity(resultado);
            // Reached only when creation succeeded, because a failed result throws first, so no
            // event is published for failed users.
            await _eventos.PublishAsync(new EventoUserCreated { Id = user.Id }).ConfigureAwait(false);
            return user;
        }, TratarExcepcion);
    }

    private Task<TUser> ActualizaAsync(TUser user, string? password, CancellationToken cancellationToken)
    {
        return this.TryCatchAsync(async () =>
        {
            ValidaModelo(user);
            // The lookup only checks existence, and the caller's instance, not the loaded one, is
            // what gets updated.
            ValidaExistencia(await _userManager.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == user.Id, cancellationToken).ConfigureAwait(false));
            if (password != null)
            {
                // The password rules apply as on creation.
                foreach (var validador in _userManager.PasswordValidators)
                {
                    // Every password validator runs in turn, and the first failure throws before
                    // the hash is touched.
                    ValidaResultadoIdentity(await validador.ValidateAsync(_userManager, user, password).ConfigureAwait(false));
                }
                // The hash is set on the object so that the single UpdateAsync below persists it
                // with the other changes.
                user.PasswordHash = _userManager.PasswordHasher.HashPassword(user, password);
            }
            ValidaResultadoIdentity(await _userManager.UpdateAsync(user).ConfigureAwait(false));
            // Published only after UpdateAsync succeeded.
            await _eventos.PublishAsync(new EventoUserUpdated { Id = user.Id }).ConfigureAwait(false);
            return user;
        }, TratarExcepcion);
    }

    /// <summary>
    /// Trata las excepciones lanzadas por el sistema, como el resto de servicios de dominio.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        // Model and validation errors become validation exceptions, service and dependency errors
        // become dependency exceptions, and anything else becomes a service exception. Each is
        // logged through the library's helpers.
        return exception switch
        {
            Excepciones.ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),
            Excepciones.ExcepcionDeValidacion => this.CreaYRegistraExcepcionDeValidacion(exception),
            Excepciones.ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
            Excepciones.ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),
            _ => this.CreaYRegistraExcepcionDeServicio(exception),
        };
    }

    /// <summary>
    /// NotNull tells the compiler that id is non-null once this returns.
    /// </summary>
    private void ValidaId([NotNull] string? id)
    {
        if (id is null)
        {
            ModelStateDictionary model = new();
            model.AddModelError(String.Empty, "Id cannot be null.");
            throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
        }
    }

    private void ValidaModelo([NotNull] TUser? user)
    {
        if (user is null)
        {
            ModelStateDictionary model = new();
            model.AddModelError(String.Empty, "User model cannot be null.");
            throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
        }
    }

    private void ValidaExistencia([NotNull] TUser? user)
    {
        if (user is null)
        {
            throw new Excepciones.Modelos.ExcepcionModeloNoExiste();
        }
    }

    /// <summary>
    /// A failed result is turned into a single invalid-model exception that lists every error
    /// description under the empty key.
    /// </summary>
    private void ValidaResultadoIdentity(IdentityResult resultado)
    {
        if (!resultado.Succeeded)
        {
            ModelStateDictionary model = new();
            foreach (IdentityError item in resultado.Errors)
            {
                model.AddModelError(String.Empty, item.Description);
            }
            throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
        }
    }
}
