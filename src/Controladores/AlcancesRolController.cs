/*
 * Exposes create, read, update and delete HTTP endpoints for role scopes under
 * identity/alcances-rol, handing all real work to the injected ICasosDeUsoAlcancesRol use cases.
 * Each action passes its route id, body, OData query options and cancellation token on unchanged,
 * and only turns the result into an HTTP response. The controller is generic over the user type,
 * so AlcanceRol<TUsuario> and the use case interface are closed over the same TUsuario.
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
public class AlcancesRolController<TUsuario>(ICasosDeUsoAlcancesRol<TUsuario> casosDeUsoAlcancesRol) : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Construction fails with ArgumentNullException if dependency injection supplies null, so no
    /// action needs its own null check on this field.
    /// </summary>
    private readonly ICasosDeUsoAlcancesRol<TUsuario> _casosDeUsoAlcancesRol = casosDeUsoAlcancesRol ?? throw new ArgumentNullException(nameof(casosDeUsoAlcancesRol));

    /// <summary>
    /// Lists role scopes by handing the OData options bound from the query string to the use case
    /// as they are; whatever comes back, even an empty result, is sent with 200.
    /// </summary>
    [HttpGet("identity/alcances-rol", Name = "GetAlcancesRol")]
    [FiltrosOData(AllowedQueryOptions.All)]
    [Permiso("identity.alcances-rol.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de alcances de rol", "Obtiene el listado de los alcances de rol")]
    public async Task<ActionResult<IQueryable<AlcanceRol<TUsuario>>>> GetAlcancesRol([ODataQueryParameterBinding] ODataQueryOptions<AlcanceRol<TUsuario>> query, CancellationToken cancellationToken)
    {
        var alcancesRol = await _casosDeUsoAlcancesRol.GetAlcancesRolAsync(query, cancellationToken);

        return Ok(alcancesRol);
    }

    /// <summary>
    /// Reads one role scope by its route id, which stays a string and is never parsed here; unlike
    /// the listing, its FiltrosOData attribute names Expand and Select as Permitidos.
    /// </summary>
    [HttpGet("identity/alcances-rol/{id}", Name = "GetAlcanceRol")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-rol.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de alcance de rol", "Obtiene el alcance de rol")]
    public async Task<ActionResult<AlcanceRol<TUsuario>>> GetAlcanceRol([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceRol<TUsuario>> query, CancellationToken cancellationToken)
    {
        var alcanceRol = await _casosDeUsoAlcancesRol.GetAlcanceRolAsync(id, query, cancellationToken);

        return Ok(alcanceRol);
    }

    [HttpPost("identity/alcances-rol", Name = "PostAlcanceRol")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-rol.create")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status201Created)]
    [SwaggerOperation("Creación de alcance de rol", "Crea un alcance de rol")]
    public async Task<ActionResult<AlcanceRol<TUsuario>>> PostAlcanceRol([FromBody] AlcanceRol<TUsuario> alcanceRol, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceRol<TUsuario>> query, CancellationToken cancellationToken)
    {
        // Runs before the use case is called, so the body is checked before anything is created
        // from it.
        this.ValidaModelState();

        // The OData options travel with the entity, and the response carries the use case's return
        // value rather than the posted body.
        var creadoAlcanceRol = await _casosDeUsoAlcancesRol.PostAlcanceRolAsync(alcanceRol, query, cancellationToken);
        return Ok(creadoAlcanceRol);
    }

    [HttpPut("identity/alcances-rol/{id}", Name = "PutAlcanceRol")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-rol.edit")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de alcance de rol", "Edita el alcance de rol")]
    public async Task<ActionResult<AlcanceRol<TUsuario>>> PutAlcanceRol([FromRoute] string id, [FromBody] AlcanceRol<TUsuario> alcanceRol, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceRol<TUsuario>> query, CancellationToken cancellationToken)
    {
        this.ValidaModelState();

        // Both the route id and the body reach the use case, and no rule tying the id to the
        // body's own key is applied in this method.
        var actualizadoAlcanceRol = await _casosDeUsoAlcancesRol.PutAlcanceRolAsync(id, alcanceRol, query, cancellationToken);
        return Ok(actualizadoAlcanceRol);
    }

    [HttpDelete("identity/alcances-rol/{id}", Name = "DeleteAlcanceRol")]
    [Permiso("identity.alcances-rol.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [SwaggerOperation("Borrado de alcance de rol", "Elimina el alcance de rol")]
    public async Task<ActionResult> DeleteAlcanceRol([FromRoute] string id, CancellationToken cancellationToken)
    {
        // The 204 with no body is returned only after the use case completes; if the use case
        // throws, the request ends before NoContent is reached.
        await _casosDeUsoAlcancesRol.DeleteAlcanceRolAsync(id, cancellationToken);
        return NoContent();
    }
}
