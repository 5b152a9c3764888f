/*
 * Exposes create, read, update and delete operations on user scopes as AlcanceUsuario DTOs,
 * storing UserScope entities through IServicioUserScopes and projecting them with AutoMapper under
 * optional OData query options. Every public method wraps its body in TryCatchAsync with
 * TratarExcepcion as the handler, so what escapes is translated into validation, dependency or
 * service exceptions. Ids and bodies are checked before the service is touched, and a null
 * projection after a read or write is reported as ExcepcionModeloNoExiste. POST and PUT copy four
 * DTO fields onto the entity, save it, and return the saved entity mapped through the caller's
 * query options.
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

/// <inheritdoc cref="ICasosDeUsoAlcancesUsuario{TUsuario}"/>
public class CasosDeUsoAlcancesUsuario<TUsuario, TUser>
                    : ICasosDeUsoAlcancesUsuario<TUsuario>, ILoggable
    where TUsuario : Usuario<TUsuario>
    where TUser : User<TUser>, new()
{
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies the UserScope queryable for reads and the create, fetch, update and remove calls
    /// for writes.
    /// </summary>
    private readonly IServicioUserScopes<TUser> _servicioUserScopes;
    private readonly IServicioLogs _logs;

    public CasosDeUsoAlcancesUsuario(IServicioLogs logs,
        IMapper mapper,
        IServicioUserScopes<TUser> servicioUserScopes
        )
    {
        // Null dependencies fail here at construction rather than later inside a request.
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));

        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _servicioUserScopes = servicioUserScopes ??
            throw new ArgumentNullException(nameof(servicioUserScopes));
    }

    /// <inheritdoc/>
    public IServicioLogs Logs => _logs;

    /// <inheritdoc cref="ICasosDeUsoAlcancesUsuario.GetAlcancesUsuarioAsync"/>
    public Task<IQueryable<AlcanceUsuario<TUsuario>>> GetAlcancesUsuarioAsync(
        ODataQueryOptions<AlcanceUsuario<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () => await _servicioUserScopes.GetUserScopes()
            .ApplyQueryAsync(_mapper, query, cancellationToken).ConfigureAwait(false)
        , TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesUsuario.GetAlcanceUsuarioAsync"/>
    public Task<AlcanceUsuario<TUsuario>> GetAlcanceUsuarioAsync(
        string id,
        ODataQueryOptions<AlcanceUsuario<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Empty or whitespace ids are accepted; only null throws.
            ValidaId(id);

            // The inner await gets the mapped, query-shaped IQueryable from ApplyQueryAsync after
            // filtering by Id; the outer await runs FirstOrDefaultAsync on it, giving null when no
            // user scope has that id.
            AlcanceUsuario<TUsuario>? alcanceUsuario = await (await _servicioUserScopes.GetUserScopes()
                .Where(s => s.Id == id)
                .ApplyQueryAsync(_mapper, query, cancellationToken).ConfigureAwait(false))
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

            // Turns the null from an unmatched id into ExcepcionModeloNoExiste so callers never
            // receive a null DTO.
            ValidaExistencia(alcanceUsuario);

            return alcanceUsuario;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesUsuario.PostAlcanceUsuarioAsync"/>
    public Task<AlcanceUsuario<TUsuario>> PostAlcanceUsuarioAsync(
        AlcanceUsuario<TUsuario> alcanceUsuario,
        ODataQueryOptions<AlcanceUsuario<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Stops before building the entity if the body is null, carries an Id, or lacks
            // IdAlcance or IdUsuario.
            ValidaModelo(alcanceUsuario);

            // The entity gets no Id; ValidaModelo has ensured the caller sent none.
            UserScope<TUser> dominio = new UserScope<TUser>
            {
                UserId = alcanceUsuario.IdUsuario,
                ScopeId = alcanceUsuario.IdAlcance,
                Inherited = alcanceUsuario.Heredado,
                EntityId = alcanceUsuario.IdEntidad
            };

            dominio = await _servicioUserScopes
                .CreateUserScopeAsync(dominio, cancellationToken)
                .ConfigureAwait(false);


            // The saved entity, not the request body, is projected, so the response shows what
            // CreateUserScopeAsync returned, shaped by the caller's $select or $expand.
            AlcanceUsuario<TUsuario>? alcanceUsuarioRespuesta = 
                await dominio
                .ApplyQueryAsync(_mapper, query, cancellationToken).ConfigureAwait(false);

            ValidaExistencia(alcanceUsuarioRespuesta);

            return alcanceUsuarioRespuesta;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesUsuario.PutAlcanceUsuarioAsync"/>
    public Task<AlcanceUsuario<TUsuario>> PutAlcanceUsuarioAsync(
        string id,
        AlcanceUsuario<TUsuario> alcanceUsuario,
        ODataQueryOptions<AlcanceUsuario<TUsuario>>? query = default,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Both checks run before the fetch, so a bad body fails without a read.
            ValidaId(id);
            ValidaModelo(alcanceUsuario);

            var dominio = await _servicioUserScopes
                .GetUserScopeAsync(id, cancellationToken).ConfigureAwait(false);

            // The four fields are replaced wholesale from the body; IdEntidad and Heredado are not
            // validated, so whatever they carry is stored.
            dominio.UserId = alcanceUsuario.IdUsuario;
            dominio.ScopeId = alcanceUsuario.IdAlcance;
            dominio.Inherited = alcanceUsuario.Heredado;
            dominio.EntityId = alcanceUsuario.IdEntidad;

            // The entity returned by UpdateUserScopeAsync replaces the local one, and that
            // returned copy is what gets projected.
            dominio = await _servicioUserScopes.UpdateUserScopeAsync(dominio, cancellationToken)
                .ConfigureAwait(false);

            AlcanceUsuario<TUsuario>? alcanceUsuarioRespuesta = await dominio
                .ApplyQueryAsync(_mapper, query, cancellationToken)
                .ConfigureAwait(false);

            ValidaExistencia(alcanceUsuarioRespuesta);

            return alcanceUsuarioRespuesta;
        }, TratarExcepcion);

    /// <inheritdoc cref="ICasosDeUsoAlcancesUsuario.DeleteAlcanceUsuarioAsync"/>
    public Task DeleteAlcanceUsuarioAsync(string id,
        CancellationToken cancellationToken = default)
        => this.TryCatchAsync(async () =>
        {
            // Only null is refused; the outcome for an unknown id is left to RemoveUserScopeAsync.
            ValidaId(id);

            await _servicioUserScopes.RemoveUserScopeAsync(id, cancellationToken);
        }, TratarExcepcion);

    /// <summary>
    /// Trata la excepción capturada
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        // Checked in order, so the first matching type wins. A validation exception is rebuilt
        // from its inner exception when that is a known model exception, with the outer one kept
        // as cause and Errores carried over for ExcepcionModeloNoValido; other inner types pass
        // the outer exception on. Service and dependency exceptions map to a dependency exception,
        // and all else to a service exception.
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
    /// <param name="alcanceUsuario"></param>
    /// <exception cref="ExcepcionModeloNoValido">El id del modelo no es valido</exception>
    private void ValidaModelo([NotNull] AlcanceUsuario<TUsuario>? alcanceUsuario)
    {
        // One bag collects every field error so the caller sees them all in a single
        // ExcepcionModeloNoValido: Id "u1" with IdUsuario "" adds two entries before one throw.
        ModelStateDictionary bag = new();

        // A null body throws immediately with an error under the empty key, before any property is
        // read.
        if (alcanceUsuario is null)
        {
            bag.AddModelError(string.Empty, $"El alcance de usuario no puede ser nulo.");

            throw new ExcepcionModeloNoValido(bag);
        }

        // An Id counts as supplied only when it has non-whitespace text, so null, "" or "  " pass.
        if (alcanceUsuario.Id is not null && !string.IsNullOrWhiteSpace(alcanceUsuario.Id))
            bag.AddModelError(nameof(alcanceUsuario.Id), $"El id no se pude fijar externamente");

        if (string.IsNullOrWhiteSpace(alcanceUsuario.IdAlcance))
            bag.AddModelError(nameof(alcanceUsuario.IdAlcance),
                $"El id de alcance no puede ser vacio.");

        if (string.IsNullOrWhiteSpace(alcanceUsuario.IdUsuario))
            bag.AddModelError(nameof(alcanceUsuario.IdUsuario),
                $"El id de usuario no puede ser vacio.");

        // Throws only after all checks, and only when at least one error was added.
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

        // No format or emptiness check is made; only null fails.
        if (id is null)
        {
            bag.AddModelError(string.Empty, $"El id no puede ser nulo.");

            throw new ExcepcionModeloNoValido(bag);
        }
    }

    /// <summary>
    /// Valida las entidades
    /// </summary>
    private void ValidaExistencia([NotNull] AlcanceUsuario<TUsuario>? alcanceUsuario)
    {
        if (alcanceUsuario is null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
