/*
 * Exposes create, read, update and delete operations on role scopes as AlcanceRol DTOs, storing
 * RoleScope entities through IServicioRoleScopes and projecting them with AutoMapper under
 * optional OData query options. Each public method runs its body through TryCatchAsync with
 * TratarExcepcion as the handler, so failures surface as validation, dependency or service
 * exceptions. Inputs pass ValidaId or ValidaModelo before any service call, and a null result is
 * turned into ExcepcionModeloNoExiste by ValidaExistencia. Writes copy the DTO fields onto a
 * RoleScope, persist it, then map the saved entity back through the same query options.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using AutoMapper.AspNet.OData;

using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;

using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using AutoMapper;
using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.Identity.CasosDeUso;

/// <inheritdoc cref="ICasosDeUsoAlcancesRol{TUsuario}"/>
public class CasosDeUsoAlcancesRol<TUsuario, TUser>
                    : ICasosDeUsoAlcancesRol<TUsuario>, ILoggable
    where TUsuario : Usuario<TUsuario>
    where TUser : User<TUser>, new()
{
    private readonly IMapper _mapper;
    /// <summary>
    /// Source of the RoleScope entities: reads start from its GetRoleScopes queryable, and writes
    /// go through its create, update and remove methods.
    /// </summary>
    private readonly IServicioRoleScopes<TUser> _servicioRoleScopes;
    private readonly IServicioLogs _logs;

    public CasosDeUsoAlcancesRol(IServicioLogs logs,
        IMapper mapper,
        IServicioRoleScopes<TUser> servicioRoleScopes
        )
    {
        // Each dependency is checked once here, so the methods below use the fields without null
        // guards.
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));

        _mapper = mapper ??
                  throw new ArgumentNullException(nameof(mapper));
        _servicioRoleScopes = servicioRoleScopes ??
            throw new ArgumentNullException(nameof(servicioRoleScopes));
    }

    /// <inheritdoc/>
    public IServicioLogs Logs => _logs;

    /// <inheritdoc cref="ICasosDeUsoAlcancesRol.GetAlcancesRolAsync"/>
    public Task<IQueryable<AlcanceRol<TUsuario>>> GetAlcancesRolAsync(
        ODataQueryOptions<AlcanceRol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () => await _servicioRoleScopes.GetRoleScopes()
            .ApplyQueryAsync(_mapper, query, cancellationToken).ConfigureAwait(false)
        , TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesRol.GetAlcanceRolAsync"/>
    public Task<AlcanceRol<TUsuario>> GetAlcanceRolAsync(
        string id,
        ODataQueryOptions<AlcanceRol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Only a null id is rejected; an empty or whitespace id reaches the query and simply
            // matches no row.
            ValidaId(id);

            // The Id filter runs on the entity query before the OData options and mapping, so
            // $select or $expand apply to at most the matching row; FirstOrDefaultAsync yields
            // null when nothing matches.
            AlcanceRol<TUsuario>? alcanceRol = await (await _servicioRoleScopes.GetRoleScopes()
                .Where(s => s.Id == id)
                .ApplyQueryAsync(_mapper, query, cancellationToken).ConfigureAwait(false))
                .FirstOrDefaultAsync(cancellationToken);

            // A missing row becomes ExcepcionModeloNoExiste instead of a null return.
            ValidaExistencia(alcanceRol);

            return alcanceRol;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesRol.PostAlcanceRolAsync"/>
    public Task<AlcanceRol<TUsuario>> PostAlcanceRolAsync(
        AlcanceRol<TUsuario> alcanceRol,
        ODataQueryOptions<AlcanceRol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Rejects a null body, a client-supplied Id, and a blank IdAlcance or IdRol before
            // anything is built or stored.
            ValidaModelo(alcanceRol);

            RoleScope<TUser> dominio = new RoleScope<TUser>
            {
                RoleId = alcanceRol.IdRol,
                ScopeId = alcanceRol.IdAlcance,
                Inherited = alcanceRol.Heredado,
                EntityId = alcanceRol.IdEntidad
            };

            dominio = await _servicioRoleScopes
                .CreateRoleScopeAsync(dominio, cancellationToken)
                .ConfigureAwait(false);

            // The entity returned by the service is shaped by the same mapper and query options as
            // the reads, so a POST response honors $select like a GET.
            AlcanceRol<TUsuario>? alcanceRolRespuesta = await dominio
                .ApplyQueryAsync(_mapper, query, cancellationToken)
                .ConfigureAwait(false);

            ValidaExistencia(alcanceRolRespuesta);

            return alcanceRolRespuesta;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesRol.PutAlcanceRolAsync"/>
    public Task<AlcanceRol<TUsuario>> PutAlcanceRolAsync(
        string id,
        AlcanceRol<TUsuario> alcanceRol,
        ODataQueryOptions<AlcanceRol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // The route id names the row to change; the body's own Id must be blank because
            // ValidaModelo rejects it.
            ValidaId(id);
            ValidaModelo(alcanceRol);

            var dominio = await _servicioRoleScopes
                .GetRoleScopeAsync(id, cancellationToken)
                .ConfigureAwait(false);

            // All four fields are overwritten from the body, so IdEntidad and Heredado, which
            // ValidaModelo does not check, replace the stored values exactly as sent.
            dominio.RoleId = alcanceRol.IdRol;
            dominio.ScopeId = alcanceRol.IdAlcance;
            dominio.Inherited = alcanceRol.Heredado;
            dominio.EntityId = alcanceRol.IdEntidad;

            dominio = await _servicioRoleScopes.UpdateRoleScopeAsync(dominio, cancellationToken)
                .ConfigureAwait(false);

            AlcanceRol<TUsuario>? alcanceRolRespuesta = await dominio
                .ApplyQueryAsync(_mapper, query, cancellationToken)
                .ConfigureAwait(false);

            ValidaExistencia(alcanceRolRespuesta);

            return alcanceRolRespuesta;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesRol.DeleteAlcanceRolAsync"/>
    public Task DeleteAlcanceRolAsync(
        string id,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // As in the reads, only null is refused; what an id with no row does is up to
            // RemoveRoleScopeAsync.
            ValidaId(id);

            await _servicioRoleScopes.RemoveRoleScopeAsync(id, cancellationToken);
        }, TratarExcepcion);

    /// <summary>
    /// Trata la excepción capturada
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        // Arms are tried top to bottom, so an exception matching several types takes the first.
        // For an ExcepcionDeValidacion the inner exception decides: the three known model
        // exceptions are recreated with the outer exception as inner (keeping Errores for
        // ExcepcionModeloNoValido), and any other inner type passes the outer exception on.
        // Service and dependency exceptions both become dependency exceptions; anything else
        // becomes a service exception.
        return exception switch
        {
            ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion excepcionDeValidacion => excepcionDeValidacion.InnerException switch
            {
                ExcepcionModeloNoValido excepcionModelo => this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoValido(excepcionModelo.Errores, exception)),
                ExcepcionModeloNoExiste => this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloNoExiste(exception)),
                ExcepcionModeloYaExiste => this.CreaYRegistraExcepcionDeValidacion(
                        new ExcepcionModeloYaExiste(exception)),
                _ => this.CreaYRegistraExcepcionDeValidacion(exception),
            },
            ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),
            _ => this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// Valida el modelo
    /// </summary>
    /// <param name="alcanceRol"></param>
    /// <exception cref="ExcepcionModeloNoValido">El id del modelo no es valido</exception>
    private void ValidaModelo([NotNull] AlcanceRol<TUsuario>? alcanceRol)
    {
        // Errors are gathered in one bag so a single ExcepcionModeloNoValido carries every
        // problem: Id "x", IdAlcance "" and IdRol "r" give two entries, Id and IdAlcance, and one
        // throw.
        ModelStateDictionary bag = new();

        // A null body fails at once under the empty key, since the field checks below would
        // dereference it.
        if (alcanceRol is null)
        {
            bag.AddModelError(string.Empty, $"El alcance de rol no puede ser nulo.");

            throw new ExcepcionModeloNoValido(bag);
        }

        // Only an Id holding non-whitespace text counts as set; null, empty or all-space values
        // pass.
        if (alcanceRol.Id is not null && !string.IsNullOrWhiteSpace(alcanceRol.Id))
            bag.AddModelError(nameof(alcanceRol.Id), $"El id no se pude fijar externamente");

        if (string.IsNullOrWhiteSpace(alcanceRol.IdAlcance))
            bag.AddModelError(nameof(alcanceRol.IdAlcance),
                $"El id de alcance no puede ser vacio.");

        if (string.IsNullOrWhiteSpace(alcanceRol.IdRol))
            bag.AddModelError(nameof(alcanceRol.IdRol),
                $"El id de rol no puede ser vacio.");

        if (bag.Count > 0)
        {
            throw new ExcepcionModeloNoValido(bag);
        }
    }

    /// <summary>
    /// Valida el id
    /// </summary>
    /// <param name="id"></param>
    /// <exception cref="ExcepcionModeloNoValido">El id del modelo no es valido</exception>
    private void ValidaId([NotNull] string? id)
    {
        ModelStateDictionary bag = new();

        if (id is null)
        {
            bag.AddModelError(string.Empty, $"El id no puede ser nulo.");

            throw new ExcepcionModeloNoValido(bag);
        }
    }

    /// <summary>
    /// Valida las entidades
    /// </summary>
    private void ValidaExistencia([NotNull] AlcanceRol<TUsuario>? alcanceRol)
    {
        if (alcanceRol is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
