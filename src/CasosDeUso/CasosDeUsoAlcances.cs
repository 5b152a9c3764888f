/*
 * Serves read-only queries over scopes as Alcance DTOs. Each public method takes the scope
 * queryable from the scope service and calls ApplyQueryAsync, which uses the mapper to project
 * scopes to Alcance and applies the OData options. Each runs inside TryCatchAsync, with
 * TratarExcepcion passed as the exception handler. The single-item lookup first checks the id,
 * then filters by Id, takes the first result and throws a not-exists error when nothing matches.
 */
using AutoMapper;
using AutoMapper.AspNet.OData;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;

namespace Dalrazo.Identity.CasosDeUso
{
    /// <summary>
    /// Casos de Uso para los alcances.
    /// </summary>
    /// <typeparam name="TUsuario">El tipo usuario.</typeparam>
    /// <typeparam name="TUser">El tipo de user.</typeparam>
    public class CasosDeUsoAlcances<TUsuario, TUser>
        : ICasosDeUsoAlcances<TUsuario>, ILoggable
        where TUsuario : Usuario<TUsuario>
        where TUser : User<TUser>, new()
    {
        #region Propiedades
        private readonly IMapper _mapper;
        private readonly IServicioScopes<TUser> _servicioScopes;
        private readonly IServicioLogs _logs;
        /// <include file='IBC.xml' path='docs/members[@name="mvc"]/Logs/*'/>
        public IServicioLogs Logs { get => _logs; }
        #endregion

        #region "Constructor"
        /// <include file='IBC.xml' path='docs/members[@name="mvc"]/CasosDeUso/*'/>
        public CasosDeUsoAlcances(
            IServicioLogs logs,
            IMapper mapper,
            IServicioScopes<TUser> servicioScopes)
        {
            // The constructor rejects missing dependencies straight away, so later calls can use
            // the fields without null checks.
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _servicioScopes = servicioScopes ?? throw new ArgumentNullException(nameof(servicioScopes));
        }
        #endregion

        #region ICasosDeUsoAlcances implementation

        /// <include file='IBC.xml' path='doc/members[@name="icasosdeusoalcances"]/GetAlcancesAsync/*'/>
        public Task<IQueryable<Alcance<TUsuario>>> GetAlcancesAsync(
            ODataQueryOptions<Alcance<TUsuario>>? query = default,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync<IQueryable<Alcance<TUsuario>>>(async () =>
            {
                // There is no filter here, so the result is every scope, shaped only by the OData
                // options.
                var respuesta = await _servicioScopes.GetScopes()
                    .ApplyQueryAsync<Alcance<TUsuario>, Scope<TUser>>(_mapper, query, cancellationToken)
                        .ConfigureAwait(false);

                return respuesta;

            }
            , TratarExcepcion);
        }

        /// <include file='IBC.xml' path='doc/members[@name="icasosdeusoalcances"]/GetAlcanceAsync/*'/>
        public Task<Alcance<TUsuario>?> GetAlcanceAsync(
            string id,
            ODataQueryOptions<Alcance<TUsuario>>? query = default,
            CancellationToken cancellationToken = default)
        {
            return this.TryCatchAsync<Alcance<TUsuario>?>(async () =>
            {
                ValidaId(id);
                
                // The Id filter is applied to the Scope entities before the mapping, so it runs on
                // the source query; the OData options are applied to the result afterwards.
                var respuesta = await _servicioScopes.GetScopes().Where(s => s.Id == id)
                    .ApplyQueryAsync<Alcance<TUsuario>, Scope<TUser>>(_mapper, query, cancellationToken)
                        .ConfigureAwait(false);

                // FirstOrDefaultAsync gives null when no scope has the given id, and it needs an
                // async-capable query provider.
                var alcance = await respuesta.FirstOrDefaultAsync(cancellationToken);

                // A null result here becomes a thrown ExcepcionModeloNoExiste, so callers never
                // get null back.
                ValidaExistencia(alcance);

                return alcance;

            }
            , TratarExcepcion);
        }
        #endregion

        /// <summary>
        /// Switch cases are tested from top to bottom. The ExcepcionDeValidacion cases with a when
        /// guard must come before the unguarded one at 109, or they could never match.
        /// </summary>
        private Exception TratarExcepcion(Exception exception)
        {
            switch (exception)
            {
                case ExcepcionDeModelo excepcionDeModelo:
                    return this.CreaYRegistraExcepcionDeValidacion(exception);
                // When a validation exception wraps an invalid-model error, a new
                // ExcepcionModeloNoValido is built with the inner exception's Errores and the
                // outer exception as its cause, so the field errors are kept.
                case ExcepcionDeValidacion excepcionDeValidacion when excepcionDeValidacion.InnerException is ExcepcionModeloNoValido excepcionModelo:
                    return this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoValido(excepcionModelo.Errores, exception));
                case ExcepcionDeValidacion excepcionDeValidacion when excepcionDeValidacion.InnerException is ExcepcionModeloNoExiste:
                    return this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoExiste(exception));
                case ExcepcionDeValidacion excepcionDeValidacion when excepcionDeValidacion.InnerException is ExcepcionModeloYaExiste:
                    return this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloYaExiste(exception));
                case ExcepcionDeValidacion excepcionDeValidacion:
                    return this.CreaYRegistraExcepcionDeValidacion(exception);
                // Service exceptions and dependency exceptions both become dependency exceptions.
                // Any other type falls to the default branch and becomes a service exception.
                case ExcepcionDeServicio excepcionDeServicio:
                    return this.CreaYRegistraExcepcionDeDependencia(exception);
                case ExcepcionDeDependencia excepcionDeDependencia:
                    return this.CreaYRegistraExcepcionDeDependencia(exception);
                default:
                    return this.CreaYRegistraExcepcionDeServicio(exception);
            }
        }

        /// <summary>
        /// The NotNull attribute tells nullable analysis that id is not null once this returns.
        /// Only null is rejected here; an empty string passes.
        /// </summary>
        private void ValidaId([System.Diagnostics.CodeAnalysis.NotNull] string id)
        {
            var misErrores = new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary();
            if (id is null)
            {
                // The error is stored under an empty key, which marks it as a model-level error
                // rather than a field error.
                misErrores.AddModelError(string.Empty, "El id no puede ser nulo.");
                throw new ExcepcionModeloNoValido(misErrores, null);
            }
        }

        /// <summary>
        /// The NotNull attribute here lets the caller return alcance as non-null after this check.
        /// </summary>
        private void ValidaExistencia([System.Diagnostics.CodeAnalysis.NotNull] Alcance<TUsuario>? alcance)
        {
            if (alcance is null)
            {
                throw new ExcepcionModeloNoExiste(null);
            }
        }
    }
}
