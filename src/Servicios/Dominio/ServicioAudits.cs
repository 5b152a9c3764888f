/*
 * Wraps the database broker's audit set with read, create, update and delete operations. Each one
 * runs inside TryCatch or TryCatchAsync, with TratarExcepcion supplied as the handler that maps
 * caught exceptions to logged validation, service or dependency exceptions. Inputs are checked
 * first by ValidaId or ValidaModelo, which throw ExcepcionModeloNoValido. Lookups and broker
 * results are then passed to ValidaExistencia, which throws ExcepcionModeloNoExiste when they are
 * null. Reads use AsNoTracking, so the audits they return are not held by the context's change
 * tracker. No state is kept besides the two injected dependencies.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Dalrazo.Identity.Brokers.BasesDeDatos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Mvc;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using static System.Net.Mime.MediaTypeNames;
using static Dalrazo.Mvc.Extensiones.ExtensionesServicios;
using Excepciones = Dalrazo.Mvc.Excepciones;

namespace Dalrazo.Identity.Servicios.Dominio
{
    /// <summary>
    /// Servicio de dominio para auditar entidades.
    /// </summary>
    /// <typeparam name="TUser">Type for the user.</typeparam>
    public class ServicioAudits<TUser> : IServicioAudits<TUser>, ILoggable
        where TUser : User<TUser>
    {
        /// <summary>
        /// Returned through the Logs property that this class provides as an ILoggable.
        /// </summary>
        private readonly IServicioLogs _logs;
        /// <summary>
        /// Provides the Audits query set and the insert, update and delete operations that every
        /// method here delegates to.
        /// </summary>
        private readonly IBrokerBaseDeDatos<TUser> _baseDeDatos;


        /// <summary>
        /// Construye un <see cref="ServicioAudits{TUser}"/>.
        /// </summary>
        /// <param name="logs">Instancia de Registro de Eventos.</param>
        /// <param name="baseDeDatos">Instancia de la base de datos.</param>
        public ServicioAudits(IServicioLogs logs, IBrokerBaseDeDatos<TUser> baseDeDatos)
        {
            // A missing dependency fails at construction, instead of showing up later as a
            // NullReferenceException inside a wrapped call, where TratarExcepcion would reclassify
            // it.
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _baseDeDatos = baseDeDatos ?? throw new ArgumentNullException(nameof(baseDeDatos));
        }


        /// <inheritdoc/>
        public IServicioLogs Logs => _logs;


        /// <inheritdoc />
        public IQueryable<Audit<TUser>> GetAudits()
        {
            // The returned query is deferred and only runs when the caller enumerates it, so only
            // errors raised while building it reach TratarExcepcion here.
            return this.TryCatch(() =>
            {
                return _baseDeDatos.Audits.AsNoTracking();
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<bool> ExistAuditAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                // Only a null id is rejected; an empty or whitespace id goes on to the query.
                ValidaId(id);
                // AnyAsync asks only whether a matching row exists, so no audit is materialized.
                return await _baseDeDatos.Audits
                    .AsNoTracking()
                    .Where(r => r.Id == id)
                    .AnyAsync(cancellationToken)
                    .ConfigureAwait(false);
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Audit<TUser>> GetAuditAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                // FirstOrDefaultAsync yields null when no audit has this id.
                var resultado = await _baseDeDatos.Audits
                    .AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                    .ConfigureAwait(false);

                // A missing audit becomes ExcepcionModeloNoExiste, so callers never receive null.
                ValidaExistencia(resultado);
                return resultado;
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Audit<TUser>> CreateAuditAsync(Audit<TUser> audit, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                // The model check runs before the broker call, so an audit that fails validation
                // never reaches the database.
                ValidaModelo(audit);
                return await _baseDeDatos.InsertAuditAsync(audit, cancellationToken).ConfigureAwait(false);
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Audit<TUser>> UpdateAuditAsync(Audit<TUser> audit, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaModelo(audit);
                // The broker's result is checked rather than the input, so a null result from the
                // update is reported as not found.
                var resultado = await _baseDeDatos.UpdateAuditAsync(audit, cancellationToken).ConfigureAwait(false);
                ValidaExistencia(resultado);
                return resultado;
            }, TratarExcepcion);
        }


        /// <inheritdoc />
        public Task<Audit<TUser>> RemoveAuditAsync(string id, CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync(async () =>
            {
                ValidaId(id);
                // The stored audit is loaded first because the broker deletes by entity, not by
                // id, and so that a missing id stops at ValidaExistencia before any delete is
                // attempted.
                var audit = await _baseDeDatos.Audits
                    .AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                    .ConfigureAwait(false);

                ValidaExistencia(audit);
                // The ! only silences the nullable warning, since ValidaExistencia has already
                // thrown if audit was null.
                var resultado = await _baseDeDatos.DeleteAuditAsync(audit!, cancellationToken).ConfigureAwait(false);
                ValidaExistencia(resultado);
                return resultado;
            }, TratarExcepcion);
        }



        /// <summary>
        /// Trata las excepciones lanzadas por el sistema.
        /// </summary>
        /// <param name="exception">Excepción a tratar.</param>
        /// <returns>Excepción envuelta.</returns>
        private Exception TratarExcepcion(Exception exception)
        {
            // Arms are tried top to bottom, and the first match wins. For a validation exception,
            // the inner exception picks the outcome. An invalid model becomes a service exception,
            // while not-found and already-exists are rewrapped in new model exceptions of the same
            // kind around the original. Service and dependency exceptions both become dependency
            // exceptions, and anything unrecognised becomes a service exception.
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
        /// A null audit throws at once because its fields cannot be read. Otherwise all field
        /// errors are collected before one exception is thrown. For example, an audit with Id ""
        /// and Table " " yields two entries, under Id and Table.
        /// </summary>
        private void ValidaModelo([NotNull] Audit<TUser>? audit)
        {
            ModelStateDictionary model = new();
            if (audit is null)
            {
                model.AddModelError(String.Empty, "Audit model cannot be null.");
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }

            if (String.IsNullOrWhiteSpace(audit.Id))
            {
                model.AddModelError("Id", "Id cannot be empty.");
            }

            if (String.IsNullOrWhiteSpace(audit.EntityId))
            {
                model.AddModelError("EntityId",  "Entity id cannot be empty.");
            }

            if (String.IsNullOrWhiteSpace(audit.Table))
            {
                model.AddModelError("Table", "Table cannot be empty.");
            }
            // An exception is thrown only when at least one field check added an error.
            if (model.Count > 0)
            {
                throw new Excepciones.Modelos.ExcepcionModeloNoValido(model);
            }
        }


        /// <summary>
        /// Turns a null lookup or broker result into the not-found exception that TratarExcepcion
        /// maps separately.
        /// </summary>
        private void ValidaExistencia([NotNull] Audit<TUser>? audit)
        {
            if (audit is null)
            {
                throw new Excepciones.Modelos.ExcepcionModeloNoExiste();
            }
        }

    }
}
