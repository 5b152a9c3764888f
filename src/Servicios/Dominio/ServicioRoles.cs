/*
 * Exposes ASP.NET Core Identity's RoleManager as a role service. Queries read Roles without change
 * tracking, while create, update and delete go through RoleManager and have their IdentityResult
 * checked by ValidaResultadoIdentity. Each role operation runs inside TryCatch or TryCatchAsync,
 * with TratarExcepcion mapping caught exceptions to logged validation, service or dependency
 * exceptions. Writes follow a fixed order: validate the model, load and confirm the stored role
 * where one must exist, run the overridable permission hook, call RoleManager, then check its
 * result. Derived classes can add rules through the protected hooks, and the update and delete
 * hooks reject the super-admin role.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using static System.Net.Mime.MediaTypeNames;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;
using Excepciones = Dalrazo.Mvc.Excepciones;



namespace Dalrazo.Identity.Servicios.Dominio
{
    /// <summary>
    /// Servicio de dominio para roles identity.
    /// </summary>
    /// <typeparam name="TUser">Type for the user.</typeparam>
    public class ServicioRoles<TUser> : IServicioRoles<TUser>, ILoggable
        where TUser : User<TUser>
    {
        /// <summary>
        /// Returned through the Logs property that this class provides as an ILoggable.
        /// </summary>
        private readonly IServicioLogs _logs;
        /// <summary>
        /// Source of the Roles query set and of the create, update and delete calls, which report
        /// their outcome as an IdentityResult.
        /// </summary>
        private readonly RoleManager<Role<TUser>> _roleManager;


        /// <summary>
        /// Construye un <see cref="ServicioRoles{TUser}"/>.
        /// </summary>
        /// <param name="logs">Instancia de Registro de Eventos.</param>
        /// <param name="roleManager">Instancia del Manager de roles.</param>
        public ServicioRoles(IServicioLogs logs, RoleManager<Role<TUser>> roleManager)
        {
            // A missing dependency fails at construction rather than later inside a wrapped call.
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _roleManager = roleManager ?? throw new ArgumentNullException(nameof(roleManager));
        }


        /// <inheritdoc/>
        public IServicioLogs Logs => _logs;


        /// <inheritdoc />
        public IQueryable<Role<TUser>> GetRoles()
        {
            return this.TryCatch(() =>
            {
                // The query is deferred, so errors raised when the caller enumerates it do not
                // pass through TratarExcepcion.
                return _roleManager.Roles.AsNoTracking();
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<bool> ExistRoleAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () => 
            {
                // Only a null id is rejected; any other string is passed to the query.
                ValidaId(id);
                return await _roleManager.Roles
                    .AsNoTracking()
                    .Where(r => r.Id == id)
                    .AnyAsync(cancellationToken)
                    .ConfigureAwait(false);
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Role<TUser>> GetRoleAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                // FirstOrDefaultAsync yields null when no role has this id, and ValidaExistencia
                // turns that into ExcepcionModeloNoExiste.
                var resultado = await _roleManager.Roles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Id == id, cancellationToken)
                    .ConfigureAwait(false);

                ValidaExistencia(resultado);
                return resultado;
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Role<TUser>> CreateRoleAsync(Role<TUser> role, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaModelo(role);
                // The hook runs after the model check, so an override can rely on the role being
                // non-null with a non-blank Name.
                ValidaCreatePermitido(role);
                // RoleManager reports failure through the returned IdentityResult rather than by
                // throwing, which is why the result is checked on the next line.
                var resultado = await _roleManager.CreateAsync(role).ConfigureAwait(false);
                ValidaResultadoIdentity(resultado);
                // The incoming role object is returned, because CreateAsync yields only an
                // IdentityResult.
                return role;
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Role<TUser>> UpdateRoleAsync(Role<TUser> role, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaModelo(role);
                // The stored role is read without tracking, so this separate instance with the
                // same key is not held by the context when UpdateAsync is given role.
                Role<TUser>? old = await _roleManager.Roles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == role.Id, cancellationToken)
                    .ConfigureAwait(false);

                ValidaExistencia(old);
                // The hook receives the stored role as its first argument, so the base rule tests
                // the name as currently saved, not the incoming one.
                ValidaUpdatePermitido(old, role);
                IdentityResult resultado = await _roleManager.UpdateAsync(role).ConfigureAwait(false);
                ValidaResultadoIdentity(resultado);
                // Returns the instance that was passed in, not a fresh read from the store.
                return role;
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Role<TUser>> RemoveRoleAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
              ValidaId(id);
              // The role is loaded first because DeleteAsync takes an entity, and so that a
              // missing id stops at ValidaExistencia.
              var result = await _roleManager.Roles
                  .AsNoTracking()
                  .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                  .ConfigureAwait(false);

              ValidaExistencia(result);
              // The permission hook runs only after existence is confirmed, so it always receives
              // a loaded role.
              ValidaDeletePermitido(result);
              // The ! only silences the nullable warning, since ValidaExistencia has already
              // thrown on null. A failed delete is raised as ExcepcionModeloNoValido.
              ValidaResultadoIdentity(await _roleManager.DeleteAsync(result!).ConfigureAwait(false));
              return result!;
            }, TratarExcepcion);
        }



        /// <summary>
        /// Trata las excepciones lanzadas por el sistema.
        /// </summary>
        /// <param name="exception">Excepción a tratar.</param>
        /// <returns>Excepción envuelta.</returns>
        private Exception TratarExcepcion(Exception exception)
        {
            // Arms are tried in order, and the first match wins. For a validation exception, the
            // inner exception decides: an invalid model becomes a service exception, while
            // not-found and already-exists are rewrapped in new model exceptions of the same kind
            // around the original. Service and dependency exceptions both map to dependency
            // exceptions, and anything else maps to a service exception.
            return exception switch
            {
                Excepciones.ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),

                Excepciones.ExcepcionDeValidacion e =>
                    e.InnerException switch
                    {
                        Excepciones.Modelos.ExcepcionModeloNoValido =>
                            this.CreaYRegistraExcepcionDeServicio(exception),

                        Excepciones.Modelos.ExcepcionModeloNoExiste =>
                            this.CreaYRegistraExcepcionDeValidacion(new Excepciones.Modelos.ExcepcionModeloNoExiste(exception)),

                        Excepciones.Modelos.ExcepcionModeloYaExiste =>
                            this.CreaYRegistraExcepcionDeValidacion(new Excepciones.Modelos.ExcepcionModeloYaExiste(exception)),

                        _ => this.CreaYRegistraExcepcionDeValidacion(exception),
                    },

                Excepciones.ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
                Excepciones.ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),
                _ => this.CreaYRegistraExcepcionDeServicio(exception),
            };
        }

        /// <summary>
        /// Rejects only null, so the id's content is left to the query.
        /// </summary>
        private void ValidaId([NotNull] string? id)
        {
            ModelStateDictionary model = new();
            if (id is null)
            {
                model.AddModelError(String.Empty, "Id cannot be null.");
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }
        }


        /// <summary>
        /// A null role throws at once. Otherwise every rule is checked and all errors go out in one
        /// exception.
        /// </summary>
        private void ValidaModelo([NotNull] Role<TUser>? role)
        {
            ModelStateDictionary model = new();
            if (role is null)
            {
                model.AddModelError(String.Empty, "Role model cannot be null.");
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }

            if (String.IsNullOrWhiteSpace(role.Name))
            {
                model.AddModelError("Name", "Name cannot be empty.");
            }

            // EntityId needs an EntitySet. With EntitySet null and EntityId "abc", an error is
            // added. With EntitySet "abc" and EntityId null, or with both blank, the role passes.
            if (String.IsNullOrWhiteSpace(role.EntitySet) && !String.IsNullOrWhiteSpace(role.EntityId))
            {
                model.AddModelError("EntityId",  "EntityId cannot set be empty if EntitySet is empty.");
            }

            // An exception is thrown only when at least one rule added an error.
            if (model.Count > 0)
            {
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }
        }


        /// <summary>
        /// Valida que el resultado de identity fuese exitoso o no.
        /// </summary>
        /// <param name="resultado">Instancia con el resultado a validar.</param>
        /// <exception cref="ArgumentNullException">Si <paramref name="resultado"/> fuese <see langword="null"/>.</exception>
        /// <exception cref="Excepciones.Modelos.ExcepcionModeloNoValido">La operacion en identity resultó no exitosa.</exception>
        public void ValidaResultadoIdentity([NotNull] IdentityResult resultado)
        {
            // A null result throws ArgumentNullException. Inside a wrapped call, that lands in
            // TratarExcepcion's default arm.
            if (resultado is null)
            {
                throw new ArgumentNullException(nameof(resultado));
            }

            if (!resultado.Succeeded)
            {
                ModelStateDictionary model = new();
                // Each IdentityError becomes its own entry under the empty key, so two errors from
                // RoleManager give two model errors.
                foreach (IdentityError item in resultado.Errors)
                {
                    model.AddModelError(String.Empty, item.Description);
                }
                // Reached only when Succeeded is false, even if Errors is empty.
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }
        }


        /// <summary>
        /// Turns a null lookup into the not-found exception that TratarExcepcion handles
        /// separately.
        /// </summary>
        private void ValidaExistencia([NotNull] Role<TUser>? role)
        {
            if (role is null)
            {
                throw new Excepciones.Modelos.ExcepcionModeloNoExiste();
            }
        }


        /// <summary>
        /// Implementa las validaciones necesarias para cada aplicacion antes de crear un rol.
        /// </summary>
        /// <param name="role">Instancia con el rol a crear.</param>
        protected virtual void ValidaCreatePermitido(Role<TUser> role)
        {

        }


        /// <summary>
        /// Implementa las validaciones necesarias para cada aplicacion antes de modificar el rol con los datos nuevos.
        /// </summary>
        /// <param name="role">Instancia con el rol original.</param>
        /// <param name="newRole">Instancia con el rol nuevo.</param>
        protected virtual void ValidaUpdatePermitido(Role<TUser> role, Role<TUser> newRole)
        {
            // An override that does not call the base method drops this check.
            ValidaNoRolSuperAdmin(role);
        }


        /// <summary>
        /// Implementa las validaciones necesarias para cada aplicacion antes de eliminar el rol.
        /// </summary>
        /// <param name="role">Instancia con el rol a eliminar.</param>
        protected virtual void ValidaDeletePermitido(Role<TUser> role)
        {
            // An override that does not call the base method drops this check.
            ValidaNoRolSuperAdmin(role);
        }


        private void ValidaNoRolSuperAdmin(Role<TUser> role)
        {
            // The match is ordinal and ignores case, so any casing of the constant's value is
            // blocked. The message text is fixed here, independent of the constant.
            if (String.Equals(role.Name, ConstantesIdentity.Roles.SuperAdmin, StringComparison.OrdinalIgnoreCase))
            {
                ModelStateDictionary model = new();
                model.AddModelError(String.Empty, "Role 'SuperAdministrador' cannot be updated nor removed.");
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }
        }

    }
}
