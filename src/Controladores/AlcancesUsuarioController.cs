/*
 * Exposes create, read, update and delete HTTP endpoints for user scopes under
 * identity/alcances-usuario, with each action delegating to the injected
 * ICasosDeUsoAlcancesUsuario. The controller reads the route id, body and OData options, passes
 * them with the cancellation token to the matching use-case method, and wraps the result as 200 or
 * 204. Each action is tagged with its own Permiso string, one each for view, create, edit and
 * delete, and both read actions share the view permission.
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
public class AlcancesUsuarioController<TUsuario>(ICasosDeUsoAlcancesUsuario<TUsuario> casosDeUsoAlcancesUsuario) : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// If dependency injection supplies null, construction throws ArgumentNullException, so later
    /// calls can use the field without checking it.
    /// </summary>
    private readonly ICasosDeUsoAlcancesUsuario<TUsuario> _casosDeUsoAlcancesUsuario = casosDeUsoAlcancesUsuario ?? throw new ArgumentNullException(nameof(casosDeUsoAlcancesUsuario));

    /// <summary>
    /// Lists user scopes: the OData query options are given to the use case untouched, and its
    /// result is returned with 200, including when nothing matches.
    /// </summary>
    [HttpGet("identity/alcances-usuario", Name = "GetAlcancesUsuario")]
    [FiltrosOData(AllowedQueryOptions.All)]
    [Permiso("identity.alcances-usuario.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de alcances de usuario", "Obtiene el listado de los alcances de usuario")]
    public async Task<ActionResult<IQueryable<AlcanceUsuario<TUsuario>>>> GetAlcancesUsuario([ODataQueryParameterBinding] ODataQueryOptions<AlcanceUsuario<TUsuario>> query, CancellationToken cancellationToken)
    {
        var alcancesUsuario = await _casosDeUsoAlcancesUsuario.GetAlcancesUsuarioAsync(query, cancellationToken);

        return Ok(alcancesUsuario);
    }

    /// <summary>
    /// Fetches a single user scope by its string route id, passed through without parsing;
    /// FiltrosOData here lists Expand and Select as Permitidos, which the listing does not.
    /// </summary>
    [HttpGet("identity/alcances-usuario/{id}", Name = "GetAlcanceUsuario")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Expand | AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-usuario.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de alcance de usuario", "Obtiene el alcance de usuario")]
    public async Task<ActionResult<AlcanceUsuario<TUsuario>>> GetAlcanceUsuario([FromRoute] string id, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceUsuario<TUsuario>> query, CancellationToken cancellationToken)
    {
        var alcanceUsuario = await _casosDeUsoAlcancesUsuario.GetAlcanceUsuarioAsync(id, query, cancellationToken);

        return Ok(alcanceUsuario);
    }

    [HttpPost("identity/alcances-usuario", Name = "PostAlcanceUsuario")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-usuario.create")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status201Created)]
    [SwaggerOperation("Creación de alcance de usuario", "Crea un alcance de usuario")]
    public async Task<ActionResult<AlcanceUsuario<TUsuario>>> PostAlcanceUsuario([FromBody] AlcanceUsuario<TUsuario> alcanceUsuario, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceUsuario<TUsuario>> query, CancellationToken cancellationToken)
    {
        // Called before the use case, so the posted body is checked before it is passed on to be
        // created.
        this.ValidaModelState();

        // The created entity sent back is the use case's return value, shaped with the same OData
        // options, not the incoming body.
        var creadoAlcanceUsuario = await _casosDeUsoAlcancesUsuario.PostAlcanceUsuarioAsync(alcanceUsuario, query, cancellationToken);
        return Ok(creadoAlcanceUsuario);
    }

    [HttpPut("identity/alcances-usuario/{id}", Name = "PutAlcanceUsuario")]
    [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.alcances-usuario.edit")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de alcance de usuario", "Edita el alcance de usuario")]
    public async Task<ActionResult<AlcanceUsuario<TUsuario>>> PutAlcanceUsuario([FromRoute] string id, [FromBody] AlcanceUsuario<TUsuario> alcanceUsuario, [ODataQueryParameterBinding] ODataQueryOptions<AlcanceUsuario<TUsuario>> query, CancellationToken cancellationToken)
    {
        // Happens ahead of the update call, for the same reason as in PostAlcanceUsuario.
        this.ValidaModelState();

        // The route id and the body are sent separately, and this method never checks that they
        // refer to the same scope.
        var actualizadoAlcanceUsuario = await _casosDeUsoAlcancesUsuario.PutAlcanceUsuarioAsync(id, alcanceUsuario, query, cancellationToken);
        return Ok(actualizadoAlcanceUsuario);
    }

    [HttpDelete("identity/alcances-usuario/{id}", Name = "DeleteAlcanceUsuario")]
    [Permiso("identity.alcances-usuario.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [SwaggerOperation("Borrado de alcance de usuario", "Elimina el alcance de usuario")]
    public async Task<ActionResult> DeleteAlcanceUsuario([FromRoute] string id, CancellationToken cancellationToken)
    {
        // The empty 204 response comes only after the awaited deletion completes; if the use case
        // throws, NoContent is never returned.
        await _casosDeUsoAlcancesUsuario.DeleteAlcanceUsuarioAsync(id, cancellationToken);
        return NoContent();
    }
}
