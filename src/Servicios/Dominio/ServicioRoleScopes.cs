/*
 * Provides query, create, update and remove operations for RoleScope records, which tie a role to
 * a scope and, for some scopes, to an entity id, on top of a database broker. Each public method
 * runs its body through the TryCatch or TryCatchAsync extension with TratarExcepcion as the
 * handler, which turns a caught exception into a validation, service or dependency exception and
 * logs it through Logs. Create and update first run ValidaModeloAsync, which checks the model
 * against the scope it names before the broker saves it. Remove loads the record with its role and
 * refuses to delete one whose role is the super-admin role.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.Identity.Servicios.Dominio
{
   /// <summary>
   /// Clase que provee las funcionalidades disponibles para los <see cref="RoleScope"/>.
   /// </summary>
   /// <typeparam name="TUser">El tipo de usuario de <see cref="IdentityRole"/> que son utilizados en el sistema.</typeparam>
   public class ServicioRoleScopes<TUser> : IServicioRoleScopes<TUser>, Mvc.Servicios.ILoggable
      where TUser : User<TUser>
   {
      /// <summary>
      /// Exposed through Logs, so the shared exception helpers called from TratarExcepcion can log
      /// through it.
      /// </summary>
      private readonly Mvc.Servicios.Logs.IServicioLogs _logs;
      /// <summary>
      /// Holds the RoleScopes set and the insert, update and delete operations that every public
      /// method ends in.
      /// </summary>
      private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;
      /// <summary>
      /// Used only by ValidaModeloAsync to find the scope a role scope points to.
      /// </summary>
      private readonly IServicioScopes<TUser> _servicioScopes;

      /// <summary>
      /// Inicializar en nuevo servicio para <see cref="RoleScope"/>
      /// </summary>
      /// <param name="baseDeDatos">Acceso a la base de datos.</param>
      /// <param name="logs">El loggueador de la aplicacion.</param>
      public ServicioRoleScopes(Mvc.Servicios.Logs.IServicioLogs logs, IBrokerBaseDeDatos<TUser> baseDeDatos, IServicioScopes<TUser> servicioScopes)
      {
         // All three dependencies are required, so a null one fails at construction rather than on
         // first use.
         _logs = logs ?? throw new ArgumentNullException(nameof(logs));
         _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
         _servicioScopes = servicioScopes ?? throw new ArgumentNullException(nameof(servicioScopes));
      }


      /// <summary>
      /// Obtiene el log de la aplicacion.
      /// </summary>
      public Mvc.Servicios.Logs.IServicioLogs Logs => _logs;


      ///<inheritdoc />
      public IQueryable<RoleScope<TUser>> GetRoleScopes()
      {
         // The query is only built here and is not tracked; it runs when the caller enumerates it.
         return this.TryCatch(() =>
         {
            return _baseDeDatos.RoleScopes
                               .AsNoTracking();
         }, TratarExcepcion);
      }

      ///<inheritdoc />
      public Task<bool> ExistRoleScopeAsync(string id, CancellationToken cancellationToken = default)
      {
         return this.TryCatchAsync(async () =>
         {
            // A null id fails before any query runs. An empty string passes and simply matches
            // nothing.
            ValidaId(id);
            // AnyAsync reports presence without loading the entity. A missing id gives false here
            // rather than an exception.
            return await _baseDeDatos.RoleScopes
                                     .AsNoTracking()
                                     .Where(u => u.Id == id)
                                     .AnyAsync(cancellationToken)
                                     .ConfigureAwait(false);
         }, TratarExcepcion);
      }

      ///<inheritdoc />
      public Task<RoleScope<TUser>> GetRoleScopeAsync(string id, CancellationToken cancellationToken = default)
      {
         return this.TryCatchAsync(async () =>
         {
            // Unlike ExistRoleScopeAsync, a missing record is an error here. ValidaExistencia
            // turns a null result into ExcepcionModeloNoExiste.
            ValidaId(id);
            var roleScope = await _baseDeDatos.RoleScopes
                                              .AsNoTracking()
                                              .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                                              .ConfigureAwait(false);
            ValidaExistencia(roleScope);

            return roleScope;
         }, TratarExcepcion);
      }

      ///<inheritdoc />
      public Task<RoleScope<TUser>> CreateRoleScopeAsync(RoleScope<TUser> roleScope, CancellationToken cancellationToken = default)
      {
         return this.TryCatchAsync(async () =>
         {
            // Validation must finish before the insert, so an invalid model never reaches the
            // broker.
            await ValidaModeloAsync(roleScope, cancellationToken);
            return await _baseDeDatos.InsertRoleScopeAsync(roleScope, cancellationToken)
                                     .ConfigureAwait(false);
         }, TratarExcepcion);
      }

      ///<inheritdoc />
      public Task<RoleScope<TUser>> UpdateRoleScopeAsync(RoleScope<TUser> roleScope, CancellationToken cancellationToken = default)
      {
         return this.TryCatchAsync(async () =>
         {
            // The same rules as create apply. Validation does not check that the id already
            // exists; that is inferred from the broker's result.
            await ValidaModeloAsync(roleScope, cancellationToken);
            var result = await _baseDeDatos.UpdateRoleScopeAsync(roleScope, cancellationToken)
                                           .ConfigureAwait(false);
            // A null result from the broker's update is reported as a missing record.
            ValidaExistencia(result);
            return result;
         }, TratarExcepcion);
      }

      ///<inheritdoc />
      public Task<RoleScope<TUser>> RemoveRoleScopeAsync(string id, CancellationToken cancellationToken = default)
      {
         return this.TryCatchAsync(async () =>
         {
            ValidaId(id);
            // Role is included so the super-admin guard can read its name and the loaded entity
            // carries its role when it is handed to DeleteRoleScopeAsync.
            var roleScope = await _baseDeDatos.RoleScopes
                                              .AsNoTracking()
                                              .Include(r => r.Role)
                                              .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                                              .ConfigureAwait(false);
            // A missing record must be caught before the role guard, which dereferences the loaded
            // entity's Role.
            ValidaExistencia(roleScope);
            // The super-admin check is case-insensitive, so a role named "superadmin" in any
            // casing is protected the same way.
            ValidaNoRolSuperAdmin(roleScope.Role!);
            var result = await _baseDeDatos.DeleteRoleScopeAsync(roleScope, cancellationToken)
                                           .ConfigureAwait(false);
            // A null result from the broker's delete is reported as a missing record, just as in
            // update.
            ValidaExistencia(result);
            return result;
         }, TratarExcepcion);
      }


      /// <summary>
      /// Captura todas las excepcines, y opcionalmente las envuelve, las registra y las devuelve.
      /// </summary>
      /// <param name="exception">La excepcion a tratar.</param>
      /// <returns>La excepcion a lanzar</returns>
      private Exception TratarExcepcion(Exception exception)
      {
         // Arms are tried top to bottom, so the guarded ExcepcionDeValidacion cases must stay
         // above the plain ExcepcionDeValidacion arm. For example, a validation exception wrapping
         // ExcepcionModeloNoExiste is rewrapped in a new ExcepcionModeloNoExiste before being
         // logged as a validation error. Any exception type not listed falls to the last arm and
         // becomes a service exception.
         return exception switch
         {
            ExcepcionDeModelo _ => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion modelo when modelo.InnerException is ExcepcionModeloNoValido
            => this.CreaYRegistraExcepcionDeServicio(exception),
            ExcepcionDeValidacion modelo when modelo.InnerException is ExcepcionModeloNoExiste
            => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
            ExcepcionDeValidacion modelo when modelo.InnerException is ExcepcionModeloYaExiste
            => this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
            ExcepcionDeValidacion _ => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeServicio _ => this.CreaYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia _ => this.CreaYRegistraExcepcionDeDependencia(exception),
            _ => this.CreaYRegistraExcepcionDeServicio(exception),
         };
      }



      /// <summary>
      /// Valida el id.
      /// </summary>
      /// <param name="id">El id a validar.</param>
      /// <exception cref="ExcepcionModeloNoValido" />
      private void ValidaId([NotNull] string id)
      {
         // A null id throws at once with a single model-level error under the empty key.
         var errores = new ModelStateDictionary();
         if (id is null)
         {
            errores.AddModelError(string.Empty, "Id cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
         }
      }


      /// <summary>
      /// Valida el modelo.
      /// </summary>
      /// <param name="roleScope">El modelo a validar.</param>
      /// <exception cref="ExcepcionModeloNoValido" />
      private async Task  ValidaModeloAsync([NotNull] RoleScope<TUser> roleScope, CancellationToken cancellationToken)
      {
         var errores = new ModelStateDictionary();
         // A null model throws immediately because every later check reads its properties.
         if(roleScope is null)
         {
            errores.AddModelError(string.Empty, "Role scope model cannot be null.");
            throw new ExcepcionModeloNoValido(errores);
         }
         // Blank RoleId and ScopeId are collected as errors, not thrown yet, so the caller can
         // receive them together with later errors.
         if (string.IsNullOrWhiteSpace(roleScope.RoleId))
         {
            errores.AddModelError(nameof(RoleScope<TUser>.RoleId), "Role Id cannot be empty.");
         }
         if (string.IsNullOrWhiteSpace(roleScope.ScopeId))
         {
            errores.AddModelError(nameof(RoleScope<TUser>.ScopeId), "Scope Id cannot be empty.");
         }
         // The lookup still runs when ScopeId is blank. For example, with ScopeId set to an empty
         // string, no scope normally matches, so the throw below reports both the ScopeId error
         // and the missing-scope error.
         var scope = await _servicioScopes.GetScopes()
                                           .FirstOrDefaultAsync(p => p.Id == roleScope.ScopeId, cancellationToken)
                                           .ConfigureAwait(false);
         // Missing scope throws here because the remaining rules need the scope's EntitySet and
         // Heritable values.
         if (scope is null)
         {
            errores.AddModelError(string.Empty, "The specified scope does not exist.");
            throw new ExcepcionModeloNoValido(errores);
         }
         // A scope without an EntitySet must not carry an entity id. For that check only null
         // counts as absent, so an empty string is rejected too.
         if(scope.EntitySet is null && roleScope.EntityId is not null)
         {
            errores.AddModelError(nameof(RoleScope<TUser>.EntityId), $"Entity Id cannot be defined for that scope id.");
         }
         // A scope with an EntitySet needs an entity id. Here both null and empty count as
         // missing.
         if (scope.EntitySet is not null && string.IsNullOrEmpty(roleScope.EntityId))
         {
            errores.AddModelError(nameof(RoleScope<TUser>.EntityId), "Entity Id cannot be empty for that scope id.");
         }
         // A role scope may only be marked Inherited when its scope is Heritable.
         if(!scope.Heritable && roleScope.Inherited)
         {
            errores.AddModelError(nameof(RoleScope<TUser>.Inherited), $"Role scope cannot be inherited for that scope id.");
         }

         // All collected errors are thrown together, keyed by property name or by the empty key
         // for model-level messages.
         if (errores.Count > 0) throw new ExcepcionModeloNoValido(errores);
      }

      /// <summary>
      /// Valida la existencia del modelo.
      /// </summary>
      /// <param name="roleScope">El modelo a validar.</param>
      /// <exception cref="ExcepcionModeloNoExiste" />
      private void ValidaExistencia([NotNull] RoleScope<TUser> roleScope)
      {
         // Shared by get, update and remove to turn a null entity into ExcepcionModeloNoExiste.
         if (roleScope is null)
            throw new ExcepcionModeloNoExiste();

      }

      /// <summary>
      /// Compares the role name against ConstantesIdentity.Roles.SuperAdmin and throws a
      /// model-not-valid error on a match.
      /// </summary>
      private void ValidaNoRolSuperAdmin(Role<TUser> role)
      {
         if(string.Equals(role.Name, ConstantesIdentity.Roles.SuperAdmin, StringComparison.OrdinalIgnoreCase))
         {
            var errores = new ModelStateDictionary();
            errores.AddModelError(string.Empty, $"Role 'SuperAdministrador' cannot be updated nor removed.");
            throw new ExcepcionModeloNoValido(errores);
         }
      }
   }
}
