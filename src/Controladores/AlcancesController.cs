using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Extensions;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.CasosDeUso;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Atributos;
using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Scopes.
/// </summary>
/// <typeparam name="TUsuario">Tipo para el usuario.</typeparam>
[ApiController]
public class AlcancesController<TUsuario> : ControllerBase
    where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Casos de uso de alcances.
    /// </summary>
    private readonly ICasosDeUsoAlcances<TUsuario> _casosDeUsoAlcances;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="casosDeUsoAlcances">Servicio de casos de uso de alcances.</param>
    public AlcancesController(ICasosDeUsoAlcances<TUsuario> casosDeUsoAlcances)
    {
        // A missing use-case service fails at construction instead of on the first request.
        _casosDeUsoAlcances = casosDeUsoAlcances ?? throw new ArgumentNullException(nameof(casosDeUsoAlcances));
    }

    /// <summary>
    /// Listado de alcances.
    /// </summary>
    /// <param name="query">Query.</param>
    /// <param name="cancellationToken">Cancelar la tarea si se solicita.</param>
    /// <returns>Tarea en curso.</returns>
    [FiltrosOData(AllowedQueryOptions.All)]
    [Permiso("identity.alcances.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpGet("identity/alcances", Name = nameof(GetAlcances))]
    [SwaggerOperation(Summary = "Listado de alcances", Description = "Obtiene el listado de los alcances")]
    public async Task<ActionResult<IQueryable<Alcance<TUsuario>>>> GetAlcances([ODataQueryParameterBinding] ODataQueryOptions<Alcance<TUsuario>> query, CancellationToken cancellationToken)
    {
        // The full query options, with all options allowed, are handed to the use case, which
        // applies filtering, paging and ordering.
        var retorno = await _casosDeUsoAlcances.GetAlcancesAsync(query, cancellationToken);

        return Ok(retorno);
    }

    /// <summary>
    /// Ficha de alcance.
    /// </summary>
    /// <param name="id">Identificador.</param>
    /// <param name="query">Query.</param>
    /// <param name="cancellationToken">Cancelar la tarea si se solicita.</param>
    /// <returns>Tarea en curso.</returns>
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("identity.alcances.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpGet("identity/alcances/{id}", Name = nameof(GetAlcance))]
    [SwaggerOperation(Summary = "Ficha de alcance", Description = "Obtiene el alcance")]
    public async Task<ActionResult<Alcance<TUsuario>>> GetAlcance([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<Alcance<TUsuario>> query, CancellationToken cancellationToken)
    {
        // The detail endpoint only allows select and expand, so filter, order or paging options on
        // a single scope are rejected before this call.
        var retorno = await _casosDeUsoAlcances.GetAlcanceAsync(id, query, cancellationToken);

        return Ok(retorno);
    }
}
