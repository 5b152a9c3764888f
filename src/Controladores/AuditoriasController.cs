/*
 * Offers read-only HTTP access to audit records under identity/auditorias, with a listing and a
 * detail by id, both guarded by the same view permission string. Each action forwards its OData
 * query options and cancellation token to the injected ICasosDeUsoAuditorias and returns what it
 * gets with 200.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Mvc.Extensiones;
using Microsoft.Extensions.Hosting;
using Dalrazo.OData.Atributos;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.CasosDeUso;
using Microsoft.AspNetCore.OData.Routing.Attributes;

namespace Dalrazo.Identity.Controladores;

[ApiController]
public class AuditoriasController<TUsuario>(ICasosDeUsoAuditorias<TUsuario> casosDeUsoAuditorias) : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// If this dependency is null, construction throws ArgumentNullException, so the actions never
    /// meet a null field.
    /// </summary>
    private readonly ICasosDeUsoAuditorias<TUsuario> _casosDeUsoAuditorias = casosDeUsoAuditorias ?? throw new ArgumentNullException(nameof(casosDeUsoAuditorias));

    /// <summary>
    /// The bound OData options go straight to the use case, and its result, empty or not, is
    /// returned with 200.
    /// </summary>
    [HttpGet("identity/auditorias", Name = "GetAuditorias")]
    [FiltrosOData(AllowedQueryOptions.All)]
    [Permiso("identity.auditorias.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de auditorias", "Obtiene el listado de las auditorias")]
    public async Task<ActionResult<IQueryable<Auditoria<TUsuario>>>> GetAuditorias([ODataQueryParameterBinding] ODataQueryOptions<Auditoria<TUsuario>> query, CancellationToken cancellationToken)
    {
        var auditorias = await _casosDeUsoAuditorias.GetAuditoriasAsync(query, cancellationToken);

        return Ok(auditorias);
    }

    /// <summary>
    /// The id stays a string from the route; only this detail endpoint names Expand and Select as
    /// Permitidos.
    /// </summary>
    [HttpGet("identity/auditorias/{id}", Name = "GetAuditoria")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [Permiso("identity.auditorias.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de auditoria", "Obtiene la auditoria")]
    public async Task<ActionResult<Auditoria<TUsuario>>> GetAuditoria([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Auditoria<TUsuario>> query, CancellationToken cancellationToken)
    {
        var auditoria = await _casosDeUsoAuditorias.GetAuditoriaAsync(id, query, cancellationToken);

        return Ok(auditoria);
    }
}
