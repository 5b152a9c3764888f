/*
 * Serves audit records read-only. It reads the audit source from the injected service and projects
 * it to Auditoria<TUsuario> through AutoMapper, using the caller's OData options. Each body runs
 * through TryCatchAsync with TratarExcepcion as the handler. The list method returns the projected
 * query without running it. The single-item method checks the id, filters before projecting and
 * takes the first match, and a missing record becomes ExcepcionModeloNoExiste. TratarExcepcion
 * then maps each failure by its exception type.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;
public class CasosDeUsoAuditorias<TUsuario, TUser> :
    ICasosDeUsoAuditorias<TUsuario>,
    ILoggable
    where TUsuario : Usuario<TUsuario>
    where TUser : User<TUser>, new()
{
    private readonly IMapper _mapper;
    private readonly IServicioAudits<TUser> _servicioAudits;
    private readonly IServicioLogs _logs;
    /// <summary>
    /// Each dependency is null-checked here, so later methods use the fields without checks. A null
    /// argument throws ArgumentNullException at construction.
    /// </summary>
    public CasosDeUsoAuditorias(
            IServicioLogs logs,
            IMapper mapper,
            IServicioAudits<TUser> servicioAudits)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _servicioAudits =
            servicioAudits ?? throw new ArgumentNullException(nameof(servicioAudits));
    }

    public IServicioLogs Logs => _logs;

    public Task<IQueryable<Auditoria<TUsuario>>> GetAuditoriasAsync(
           ODataQueryOptions<Auditoria<TUsuario>>? query = null,
           CancellationToken cancellationToken = default)
    {
        // Only failures while building the query pass through TratarExcepcion. Errors raised
        // later, when the caller enumerates the returned query, happen outside this handler.
        return this.TryCatchAsync<IQueryable<Auditoria<TUsuario>>>(
            async () =>
            {
                // The query stays deferred, so the caller enumerates it.
                return await _servicioAudits.GetAudits()
                    .ApplyQueryAsync(_mapper, query, cancellationToken)
                    .ConfigureAwait(false);
            },
            TratarExcepcion);
    }

    public Task<Auditoria<TUsuario>?> GetAuditoriaAsync(
           string id,
           ODataQueryOptions<Auditoria<TUsuario>>? query = null,
           CancellationToken cancellationToken = default)
    {
        return this.TryCatchAsync<Auditoria<TUsuario>?>(
            async () =>
            {
                // Only null is rejected here. An empty id is not rejected and goes on to the
                // query.
                ValidaId(id);
                // The id filter runs on the source before projection. FirstOrDefaultAsync yields
                // null when nothing matches, and the next line turns that null into
                // ExcepcionModeloNoExiste.
                var auditoria = await (await _servicioAudits.GetAudits()
                     .Where(s => s.Id == id)
                     .ApplyQueryAsync(_mapper, query, cancellationToken)
                     .ConfigureAwait(false))
                      .FirstOrDefaultAsync(cancellationToken);
                ValidaExistencia(auditoria);
                return auditoria;
            },
            TratarExcepcion);
    }

    /// <summary>
    /// Arms are tested in order, so the first matching type wins. An ExcepcionDeValidacion is
    /// rewrapped by its inner exception's type and keeps the original as the new inner exception,
    /// and ExcepcionModeloNoValido also carries its Errores forward. Service and dependency
    /// exceptions both go to CreaYRegistraExcepcionDeDependencia. Anything unmatched goes to
    /// CreaYRegistraExcepcionDeServicio.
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

            _ => this.CreaYRegistraExcepcionDeServicio(exception)
        };
    }

    /// <summary>
    /// [NotNull] lets the compiler treat id as non-null after this returns. The only other path
    /// throws ExcepcionModeloNoValido, with the error under an empty key.
    /// </summary>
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
    /// A null lookup result becomes ExcepcionModeloNoExiste, which TratarExcepcion then maps.
    /// </summary>
    private void ValidaExistencia([NotNull] Auditoria<TUsuario>? auditoria)
    {
        if (auditoria == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
