using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;

using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;

namespace Dalrazo.Identity.Servicios.Dominio;


/// <summary>
/// Maneja el acceso a la fuente de datos que expone los recursos de los uusaurios.
/// </summary>
public class ServicioUserScopes<TUser>: IServicioUserScopes<TUser>, ILoggable
    where TUser : User<TUser>
{

  // Dependencias inyectadas:

  private readonly IServicioLogs _logs;
  private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
  private readonly IServicioScopes<TUser> _servicioScopes;



  /// <summary>
  /// Crea una nueva instacia del servicio.
  /// </summary>
  /// <param name="logs">Servicio de logs a utilizar.</param>
  /// <param name="baseDeDatos">Broker a la fuente de datos con los recursos de los usuario.</param>
  /// <param name="servicioScopes">Servicio responsable de gestionar el acceso a los scopes.</param>
  /// <exception cref="ArgumentNullException">
  /// Si <paramref name="logs"/> es <c>null</c>.
  /// Si <paramref name="baseDeDatos"/> es <c>null</c>.
  /// Si <paramref name="servicioScopes"/> es <c>null</c>.
  /// </exception>
  public ServicioUserScopes(
      IServicioLogs logs,
      IBrokerBaseDeDatos<TUser> baseDeDatos,
      IServicioScopes<TUser> servicioScopes
  )
  {
    _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
    _servicioScopes = servicioScopes ?? throw new ArgumentNullException(nameof(servicioScopes));
  }



  /// <inheritdoc />
  public IServicioLogs Logs => _logs;



  /// <inheritdoc />
  public IQueryable<UserScope<TUser>> GetUserScopes()
  {
    // The query is returned untracked and not yet executed, so any exception from the database
    // surfaces when the caller enumerates it, outside this TryCatch.
    return this.TryCatch(() =>
      _baseDeDatos.UserScopes.AsNoTracking(),
      TratarExcepcion
    );
  }



  /// <inheritdoc />
  public Task<Boolean> ExistUserScopeAsync(
      String id,
      CancellationToken cancellationToken = default
  )
  {
    return this.TryCatchAsync(async () =>
    {
      // Only null is rejected here; an empty or whitespace id passes and simply finds no row.
      ValidaId(id);

      var userScopeOrNull = await _baseDeDatos.UserScopes
          .AsNoTracking()
          .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
          .ConfigureAwait(false);

      // Absence is reported as false rather than as ExcepcionModeloNoExiste, unlike
      // GetUserScopeAsync.
      return userScopeOrNull is not null;
    },
    TratarExcepcion
    );
  }



  /// <inheritdoc />
  public Task<UserScope<TUser>> GetUserScopeAsync(
      String id,
      CancellationToken cancellationToken = default
  )
  {
    return this.TryCatchAsync(async () =>
    {
      // A null id throws ExcepcionModeloNoValido before any query runs, so TratarExcepcion maps it
      // as a model error.
      ValidaId(id);

      var retornoUserScope = await _baseDeDatos.UserScopes
          .AsNoTracking()
          .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
          .ConfigureAwait(false);

      // A missing row becomes ExcepcionModeloNoExiste, so callers never receive null from this
      // method.
      ValidaExistencia(retornoUserScope);

      return retornoUserScope;
    },
    TratarExcepcion
    );
  }



  /// <inheritdoc />
  public Task<UserScope<TUser>> CreateUserScopeAsync(
      UserScope<TUser> userScope,
      CancellationToken cancellationToken = default
  )
  {
    return this.TryCatchAsync(async () =>
    {
      // Validation runs before the insert so that no row is written for a scope that does not
      // exist or an inconsistent EntityId.
      await ValidaModeloAsync(userScope, cancellationToken);

      return await _baseDeDatos.InsertUserScopeAsync(userScope, cancellationToken).ConfigureAwait(false);
    }, TratarExcepcion);
  }



  /// <inheritdoc />
  public Task<UserScope<TUser>> UpdateUserScopeAsync(
      UserScope<TUser> userScope,
      CancellationToken cancellationToken = default
  )
  {
    // The same validation as for creation applies, including the scope lookup, so an update can
    // never point a user at an unknown scope.
    return this.TryCatchAsync(async () =>
    {
      await ValidaModeloAsync(userScope, cancellationToken);

      var retornoUserScope = await _baseDeDatos.UpdateUserScopeAsync(userScope, cancellationToken).ConfigureAwait(false);

      // A null from the broker is taken to mean the row to update was not found.
      ValidaExistencia(retornoUserScope);

      return retornoUserScope;
    }, TratarExcepcion);
  }



  /// <inheritdoc />
  public Task<UserScope<TUser>> RemoveUserScopeAsync(
      String id,
      CancellationToken cancellationToken = default
  )
  {
    return this.TryCatchAsync(async () =>
    {
      ValidaId(id);

      // The row is read untracked first so that a missing id raises ExcepcionModeloNoExiste before
      // any delete is attempted.
      var retornoUserScope = await _baseDeDatos.UserScopes.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id, cancellationToken).ConfigureAwait(false);

      ValidaExistencia(retornoUserScope);

      retornoUserScope = await _baseDeDatos.DeleteUserScopeAsync(retornoUserScope, cancellationToken).ConfigureAwait(false);

      // The delete result is checked again because the row may vanish between the read and the
      // delete.
      ValidaExistencia(retornoUserScope);

      return retornoUserScope;
    }, TratarExcepcion);
  }



  /// <summary>
  /// Captura una excepción que pueda ocurrir al procesar la petición y
  /// la convierte a una excepción controlada de tipo <see cref="Exception"/>.
  /// </summary>
  /// <param name="exception">Excepción capturada.</param>
  /// <returns>Excepción controlada y enviada al manejador de excepciones de la capa de vista.</returns>
  private Exception TratarExcepcion(Exception exception)
  {
    // Arm order matters: the guarded ExcepcionDeValidacion arms must precede the bare one, or the
    // inner exception would never be inspected.
    return exception switch
    {
      ExcepcionDeModelo
        => this.CreaYRegistraExcepcionDeValidacion(exception),

      ExcepcionDeValidacion excepcionDeValidacion
        when excepcionDeValidacion.InnerException is ExcepcionModeloNoValido
        => this.CreaYRegistraExcepcionDeServicio(exception),

      ExcepcionDeValidacion excepcionDeValidacion
        when excepcionDeValidacion.InnerException is ExcepcionModeloNoExiste
        => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),

      ExcepcionDeValidacion excepcionDeValidacion
        when excepcionDeValidacion.InnerException is ExcepcionModeloYaExiste
        => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),

      ExcepcionDeValidacion
        => this.CreaYRegistraExcepcionDeValidacion(exception),

      ExcepcionDeServicio
        => this.CreaYRegistraExcepcionDeDependencia(exception),

      ExcepcionDeDependencia
        => this.CreaYRegistraExcepcionDeDependencia(exception),

      _ => this.CreaYRegistraExcepcionDeServicio(exception),
    };
  }



  /// <summary>
  /// Evalúa si el identificador del usuario es válido.
  /// </summary>
  /// <param name="id">Identificador del usuario a revisar.</param>
  /// <exception cref="ExcepcionModeloNoValido">
  /// Si <paramref name="id"/> es <c>null</c>.
  /// </exception>
  private void ValidaId([NotNull] String id)
  {
    // The dictionary is only used to carry the single error into the exception.
    var errores = new ModelStateDictionary();

    if (id is null)
    {
      errores.AddModelError(String.Empty, "Id cannot be null.");
      throw new ExcepcionModeloNoValido(errores);
    }
  }



  /// <summary>
  /// Métodos que valida un modelo.
  /// </summary>
  /// <param name="userScope">Modelo a revisar.</param>
  /// <param name="cancellationToken">Token de cancelación.</param>
  /// <exception cref="ExcepcionModeloNoValido">
  /// La instancia <paramref name="userScope"/> no existe, o no es una instancia válida debido a:
  /// <list type="bullet">
  /// <item><description><paramref name="userScope"/> es <c>null</c>.</description></item>
  /// <item><description><see cref="UserScope{TUser}.UserId">UserId</see> es <c>null</c>, está compuesto totalmente por espacios en blanco o es vacío.</description></item>
  /// <item><description><see cref="UserScope{TUser}.ScopeId">ScopeId</see> es <c>null</c>, está compuesto totalmente por espacios en blanco o es vacío.</description></item>
  /// <item><description>El scope al que hace referencia esta instancia no existe.</description></item>
  /// <item><description><see cref="UserScope{TUser}.EntityId">EntityId</see> es <c>null</c> o vacío, y el scope al que hace referencia esta instancia tiene asociado un entity set.</description></item>
  /// <item><description><see cref="UserScope{TUser}.EntityId">EntityId</see> no es <c>null</c>, y el scope al que hace referencia esta instancia no tiene asociado un entity set.</description></item>
  /// <item><description>El scope al que hace referencia esta instancia no es heredable y <see cref="UserScope{TUser}.Inherited">Inherited</see> está activado.</description></item>
  /// </list>
  /// </exception>
  private async Task ValidaModeloAsync(
      [NotNull] UserScope<TUser> userScope,
      CancellationToken cancellationToken
  )
  {
    // Errors are accumulated so one exception reports every field problem at once, except a null
    // model or an unknown scope, which stop immediately.
    var errores = new ModelStateDictionary();

    if (userScope is null)
    {
      errores.AddModelError(String.Empty, "User scope model cannot be null.");
      throw new ExcepcionModeloNoValido(errores);
    }

    if (String.IsNullOrWhiteSpace(userScope.UserId))
    {
      errores.AddModelError(nameof(UserScope<TUser>.UserId), "User Id cannot be empty.");
    }

    if (String.IsNullOrWhiteSpace(userScope.ScopeId))
    {
      errores.AddModelError(nameof(UserScope<TUser>.ScopeId), "Scope Id cannot be empty.");
    }

    // The lookup runs even if ScopeId is blank; it then finds nothing and fails with "scope does
    // not exist", discarding the earlier field errors.
    var scopeOrNull = await _servicioScopes.GetScopes()
        .FirstOrDefaultAsync(p => p.Id == userScope.ScopeId, cancellationToken)
        .ConfigureAwait(false);

    if (scopeOrNull is null)
    {
      errores.AddModelError(String.Empty, "The specified scope does not exist.");
      throw new ExcepcionModeloNoValido(errores);
    }

    // An empty string counts as defined here, yet as missing in the next check; with an entity set
    // both null and "" are rejected.
    if (scopeOrNull.EntitySet is null && userScope.EntityId is not null)
    {
      errores.AddModelError(nameof(UserScope<TUser>.EntityId), "Entity Id cannot be defined for that scope id.");
    }

    if (scopeOrNull.EntitySet is not null && String.IsNullOrEmpty(userScope.EntityId))
    {
      errores.AddModelError(nameof(UserScope<TUser>.EntityId), "Entity Id cannot be empty for that scope id.");
    }

    if (!scopeOrNull.Heritable && userScope.Inherited)
    {
      errores.AddModelError(nameof(UserScope<TUser>.Inherited), "User scope cannot be inherited for that scope id.");
    }

    // Reached only with a resolved scope, so every remaining error is reported together.
    if (errores.Count > 0)
    {
      throw new ExcepcionModeloNoValido(errores);
    }
  }



  /// <summary>
  /// Evalúa si una instancia <paramref name="userScope"/> existe.
  /// </summary>
  /// <param name="userScope">La instancia a revisar.</param>
  /// <exception cref="ExcepcionModeloNoExiste">
  /// Si <paramref name="userScope"/> es <c>null</c>.
  /// </exception>
  private void ValidaExistencia([NotNull] UserScope<TUser>? userScope)
  {
    // The NotNull attribute tells the compiler the argument is non-null once this returns.
    if (userScope is null)
    {
      throw new ExcepcionModeloNoExiste();
    }
  }
}
