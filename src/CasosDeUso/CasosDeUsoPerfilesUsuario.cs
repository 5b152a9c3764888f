/*
 * Reads and updates user profiles, looked up either by profile id or by the user found in the
 * current HTTP context. Reads filter the stored profiles and project them to
 * PerfilUsuario<TUsuario> with the caller's OData options, and an empty result becomes
 * ExcepcionModeloNoExiste. Updates first check the id or the caller and the incoming model, then
 * load the stored profile entity. Both updates then share _PutPerfilUsuario, which copies fields,
 * saves through the service and projects the saved profile back. Every public body runs through
 * TryCatchAsync with TratarExcepcion, which maps exception types, culture lookup failures
 * included, onto the library's exception kinds.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Dalrazo.Eventos;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.CasosDeUso;
public class CasosDeUsoPerfilesUsuario<TUsuario, TUser> :
   ICasosDeUsoPerfilesUsuario<TUsuario>,
   ILoggable
   where TUsuario : Usuario<TUsuario>
   where TUser : User<TUser>, new()
{
    private readonly IMapper _mapper;
    private readonly IServicioUserProfiles<TUser> _servicioUserProfiles;
    private readonly IServicioLogs _logs;
    /// <summary>
    /// May be null, and unlike the other fields it is stored without a check. The result of
    /// GetUserId is checked afterwards by ValidaUserId.
    /// </summary>
    private readonly HttpContext? _httpContext;

    /// <summary>
    /// logs, mapper and servicioUserProfiles are null-checked, and a null one throws
    /// ArgumentNullException at construction. httpContext is accepted as null.
    /// </summary>
    public CasosDeUsoPerfilesUsuario(
            IServicioLogs logs,
            IMapper mapper,
            IServicioUserProfiles<TUser> servicioUserProfiles,
            HttpContext? httpContext,
            IBrokerEventos brokerEventos,
            IOptions<OpcionesDeEventosDalrazoIdentity> opciones)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _servicioUserProfiles =
            servicioUserProfiles ?? throw new ArgumentNullException(nameof(servicioUserProfiles));
        _httpContext = httpContext;
    }

    public IServicioLogs Logs => _logs;

    public Task<IQueryable<PerfilUsuario<TUsuario>>> GetPerfilesUsuarioAsync(
           ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
           CancellationToken cancellationToken = default)
    {
        // The projected query is returned without running it. Errors raised when the caller
        // enumerates it are not handled by TratarExcepcion.
        return this.TryCatchAsync<IQueryable<PerfilUsuario<TUsuario>>>(
            async () =>
            {
                return await _servicioUserProfiles.GetUserProfiles()
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false);
            },
            TratarExcepcion);
    }

    public Task<PerfilUsuario<TUsuario>?> GetPerfilUsuarioAsync(
           string id,
           ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
           CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<PerfilUsuario<TUsuario>?>(
            async () =>
            {
                // Only null is rejected, so an empty id still reaches the query.
                ValidaId(id);
                // The id filter runs before projection, so OData options apply to matching rows
                // only. FirstOrDefaultAsync gives null when none match, and ValidaExistencia turns
                // that null into ExcepcionModeloNoExiste.
                var perfilUsuario = await (await _servicioUserProfiles.GetUserProfiles()
                     .Where(u => u.Id == id)
                     .ApplyQueryAsync(_mapper, query, cancellationToken)
                     .ConfigureAwait(false))
                      .FirstOrDefaultAsync(cancellationToken)
             .ConfigureAwait(false);
                ValidaExistencia(perfilUsuario);
                return perfilUsuario;
            },
            TratarExcepcion);
    }

    public Task<PerfilUsuario<TUsuario>?> PutPerfilUsuarioAsync(
            string id,
            PerfilUsuario<TUsuario> perfilUsuario,
            ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
            CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<PerfilUsuario<TUsuario>?>(
            async () =>
            {
                // Id and model are validated before any read, so an invalid request never reaches
                // the service.
                ValidaId(id);
                ValidaModelo(perfilUsuario);

                // The stored profile is loaded as an entity, not a projection, because
                // _PutPerfilUsuario writes to it and passes it to UpdateUserProfileAsync.
                var userProfile = await _servicioUserProfiles.GetUserProfileAsync(id, cancellationToken).ConfigureAwait(false);

                return await _PutPerfilUsuario(perfilUsuario, userProfile, query, cancellationToken);
            },
            TratarExcepcion);
    }

    /// <summary>
    /// Copies every editable field from the request onto the entity, so a null in the request
    /// replaces the stored value instead of keeping it. IdUsuario is not copied. The profile
    /// returned by UpdateUserProfileAsync replaces the local reference before projection, so the
    /// response is built from what the service returned.
    /// </summary>
    private async Task<PerfilUsuario<TUsuario>?> _PutPerfilUsuario(
            PerfilUsuario<TUsuario> perfilUsuario,
            UserProfile<TUser> userProfile,
            ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
            CancellationToken cancellationToken = default)
    {
        userProfile.Avatar = perfilUsuario.Avatar;
        userProfile.Culture = perfilUsuario.Cultura;
        userProfile.TimeZone = perfilUsuario.ZonaHoraria;
        userProfile.Name = perfilUsuario.Nombre;
        userProfile.Surname = perfilUsuario.Apellido;
        userProfile.PublicProfile = perfilUsuario.EsPublico;
        userProfile.Email = perfilUsuario.Email;
        userProfile.PhoneNumber = perfilUsuario.Telefono;
        // Genero maps one-to-one onto Gender, and null stays null. Any other value, for example
        // (Genero)7 cast from an integer, throws ArgumentOutOfRangeException, which
        // TratarExcepcion sends to its last arm, CreaYRegistraExcepcionDeServicio.
        userProfile.Gender = perfilUsuario.Genero switch
        {
            Genero.Hombre => Gender.Male,
            Genero.Mujer => Gender.Female,
            Genero.Otro => Gender.Other,
            null => null,
            _ => throw new ArgumentOutOfRangeException(nameof(perfilUsuario))
        };
        userProfile.JobTitle = perfilUsuario.TituloProfesional;
        userProfile.Organization = perfilUsuario.Organizacion;
        userProfile = await _servicioUserProfiles.UpdateUserProfileAsync(userProfile, cancellationToken).ConfigureAwait(false);

        // ApplyQueryAsync is called on the single saved entity rather than on a query. A null
        // result is reported as ExcepcionModeloNoExiste.
        var userProfiledto = await userProfile
             .ApplyQueryAsync(_mapper, query, cancellationToken)
             .ConfigureAwait(false);
        ValidaExistencia(userProfiledto);

        return userProfiledto;
    }

    public Task<PerfilUsuario<TUsuario>?> GetMiPerfilUsuarioAsync(
           ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
           CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<PerfilUsuario<TUsuario>?>(
            async () =>
            {
                // The caller's user id comes from the HTTP context. ValidaUserId rejects a null id
                // before any query runs.
                var userId = _httpContext.GetUserId();
                ValidaUserId(userId);
                // Filters by UserId, the owning user, not by the profile Id that
                // GetPerfilUsuarioAsync uses.
                var userProfile = await (await _servicioUserProfiles.GetUserProfiles()
                     .Where(u => u.UserId == userId)
                     .ApplyQueryAsync(_mapper, query, cancellationToken)
                     .ConfigureAwait(false))
                      .FirstOrDefaultAsync(cancellationToken)
             .ConfigureAwait(false);
                ValidaExistencia(userProfile);
                return userProfile;
            },
            TratarExcepcion);
    }

    public Task<PerfilUsuario<TUsuario>?> PutMiPerfilUsuarioAsync(
            PerfilUsuario<TUsuario> perfilUsuario,
            ODataQueryOptions<PerfilUsuario<TUsuario>>? query = null,
            CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<PerfilUsuario<TUsuario>?>(
            async () =>
            {
                var userId = _httpContext.GetUserId();
                ValidaUserId(userId);
                // The user id is checked before the model, so an unidentified caller gets only
                // that error, even when the body is also invalid.
                ValidaModelo(perfilUsuario);

                // No projection here because the entity itself is updated. A caller with no stored
                // profile gets ExcepcionModeloNoExiste; no new profile is created.
                var userProfile = await _servicioUserProfiles.GetUserProfiles()
                     .Where(u => u.UserId == userId)
                     .FirstOrDefaultAsync(cancellationToken)
              .ConfigureAwait(false);

                ValidaExistencia(userProfile);

                return await _PutPerfilUsuario(perfilUsuario, userProfile, query, cancellationToken);
            },
            TratarExcepcion);
    }

    /// <summary>
    /// Same arms as the audit use cases, plus one that turns CultureNotFoundException into
    /// ExcepcionModeloNoValido with a Cultura error. An unknown culture name therefore surfaces as
    /// a validation error instead of a service error. That arm comes after the library exception
    /// arms, so it only sees exceptions they did not match.
    /// </summary>
    private Exception TratarExcepcion(Exception exception)
    {
        return exception switch
        {
            ExcepcionDeModelo
                => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion ex
                => ex.InnerException switch
                {
                    ExcepcionModeloNoValido _ex
                        => this.CreaYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloNoValido(_ex.Errores, exception)),

                    ExcepcionModeloNoExiste _
                        => this.CreaYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloNoExiste(exception)),
                    ExcepcionModeloYaExiste _
                        => this.CreaYRegistraExcepcionDeValidacion(
                            new ExcepcionModeloYaExiste(exception)),
                    _ => this.CreaYRegistraExcepcionDeValidacion(exception)
                },
            ExcepcionDeServicio
                => this.CreaYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia
                => this.CreaYRegistraExcepcionDeDependencia(exception),
            CultureNotFoundException ex
                => this.CreaYRegistraExcepcionDeValidacion(
                    new ExcepcionModeloNoValido(ErroresDeValidacion(ex))),
            _ => this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// The exception's details are not used: every culture failure yields the same single error
    /// under the Cultura key.
    /// </summary>
    private ModelStateDictionary ErroresDeValidacion(CultureNotFoundException e)
    {
        ModelStateDictionary modelState = new();
        modelState.AddModelError("Cultura", "Cultura no válida");
        return modelState;
    }

    /// <summary>
    /// A null model throws at once with one error under an empty key. Otherwise the checks collect
    /// their errors so that one exception reports them all. For example, with IdUsuario set and
    /// Cultura set to spaces, the exception carries two errors, under IdUsuario and Cultura.
    /// </summary>
    private void ValidaModelo([NotNull] PerfilUsuario<TUsuario>? perfilUsuario)
    {
        ModelStateDictionary modelState = new();
        if (perfilUsuario == null)
        {
            modelState.AddModelError(string.Empty, "El perfil de usuario no puede ser nulo.");
            throw new ExcepcionModeloNoValido(modelState);
        }

        if (perfilUsuario.IdUsuario != null)
        {
            modelState.AddModelError("IdUsuario", "El id de usuario no se pude fijar externamente");
        }


        if (string.IsNullOrWhiteSpace(perfilUsuario.Cultura))
        {
            modelState.AddModelError("Cultura", "La cultura no puede ser vacio.");
        }

        if (string.IsNullOrWhiteSpace(perfilUsuario.ZonaHoraria))
        {
            modelState.AddModelError("ZonaHoraria", "La zona horaria  no puede ser vacio.");
        }

        // Any error added above makes Count non-zero, so a single failed check is enough to throw.
        if (modelState.Count > 0)
        {
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    private void ValidaId([NotNull] string? id)
    {
        ModelStateDictionary modelState = new();
        if (id == null)
        {
            modelState.AddModelError(string.Empty, "El id no puede ser nulo.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }
    /// <summary>
    /// Unlike ValidaId, the message says the user could not be identified. This covers a context
    /// that yields no user id.
    /// </summary>
    private void ValidaUserId([NotNull] string? userId)
    {
        ModelStateDictionary modelState = new();
        if (userId == null)
        {
            modelState.AddModelError(string.Empty, "Usuario no identificado.");
            throw new ExcepcionModeloNoValido(modelState);
        }
    }

    /// <summary>
    /// Overload for the projected DTO, used after reads and after _PutPerfilUsuario projects the
    /// saved profile.
    /// </summary>
    private void ValidaExistencia([NotNull] PerfilUsuario<TUsuario>? perfilUsuario)
    {
        if (perfilUsuario == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    /// <summary>
    /// Overload for the stored entity, used in PutMiPerfilUsuarioAsync before the update so that
    /// _PutPerfilUsuario never receives null.
    /// </summary>
    private void ValidaExistencia([NotNull] UserProfile<TUser>? userProfile)
    {
        if (userProfile == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }

    /// <summary>
    /// A failed AuthorizationResult becomes ExcepcionDeAutorizacion, and a succeeded one returns
    /// with no effect.
    /// </summary>
    private void ValidaAuthorizationResult(AuthorizationResult result)
    {
        if (!result.Succeeded) throw new ExcepcionDeAutorizacion();
    }
}
