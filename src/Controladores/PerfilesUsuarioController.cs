using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;
using Swashbuckle.AspNetCore.Annotations;
using Dalrazo.Identity.CasosDeUso;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.OData.Atributos;
using Dalrazo.Identity.Autorizacion;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Controlador de gestión de los perfiles de usuario.
/// </summary>
/// <typeparam name="TUsuario">Tipo del usuario de autenticación</typeparam>
[ApiController]
public class PerfilesUsuarioController<TUsuario> : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// All data access and rules live in the use cases. The controller only binds input, checks the
    /// model and wraps the result.
    /// </summary>
    private readonly ICasosDeUsoPerfilesUsuario<TUsuario> _casosDeUsoPerfilesUsuario;

    /// <summary>
    /// Constructor del controlador.
    /// </summary>
    /// <param name="casosDeUsoPerfilesUsuario">Casos de uso de gestión de perfiles de usuario</param>
    public PerfilesUsuarioController(ICasosDeUsoPerfilesUsuario<TUsuario> casosDeUsoPerfilesUsuario)
    {
        // Fails at construction instead of on the first request if dependency injection supplies
        // no use cases.
        _casosDeUsoPerfilesUsuario = casosDeUsoPerfilesUsuario ??
            throw new ArgumentNullException(nameof(casosDeUsoPerfilesUsuario));
    }

    /// <summary>
    /// GET para obtener el listado de perfiles de usuario.
    /// </summary>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpGet("identity/perfiles", Name = "GetPerfilesUsuario")]
    [FiltrosOData]
    [Permiso("identity.perfiles.privados.view", "identity.perfiles.publicos.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de perfiles de usuario", "Obtiene el listado de los perfiles de usuario")]
    public async Task<ActionResult<IQueryable<PerfilUsuario<TUsuario>>>> GetPerfilesUsuario(
        [ODataQueryParameterBinding] ODataQueryOptions<PerfilUsuario<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // The OData options go to the use case so filtering, ordering and paging run there. This
        // list endpoint allows every option, while the single-profile endpoints allow only $select
        // and $expand.
        var resultado = await _casosDeUsoPerfilesUsuario.GetPerfilesUsuarioAsync(query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// GET para obtener el perfil de usuario.
    /// </summary>
    /// <param name="id">Identificador del perfil de usuario</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpGet("identity/perfiles/{id}", Name = "GetPerfilUsuario")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("identity.perfiles.privados.view", "identity.perfiles.publicos.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de perfil de usuario", "Obtiene el perfil de usuario")]
    public async Task<ActionResult<PerfilUsuario<TUsuario>>> GetPerfilUsuario([FromRoute] string id,
        [ODataQueryParameterBinding] ODataQueryOptions<PerfilUsuario<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // The id arrives as any string and the result is wrapped without a null check, so any
        // not-found outcome has to come from the use case.
        var resultado = await _casosDeUsoPerfilesUsuario.GetPerfilUsuarioAsync(id, query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// PUT para editar un perfil de usuario.
    /// </summary>
    /// <param name="id">Identificador del perfil de usuario</param>
    /// <param name="perfilUsuario">Perfil de usuario</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpPut("identity/perfiles/{id}", Name = "PutPerfilUsuario")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("identity.perfiles.edit")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de perfil de usuario", "Edita el perfil de usuario")]
    public async Task<ActionResult<PerfilUsuario<TUsuario>>> PutPerfilUsuario([FromRoute] string id,
        [FromBody] PerfilUsuario<TUsuario> perfilUsuario,
        [ODataQueryParameterBinding] ODataQueryOptions<PerfilUsuario<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // Model state has to be checked before the use case runs. If this call moved after it, an
        // unchecked body could reach the update.
        this.ValidaModelState();

        // The route id and the id inside the body are passed separately and are not compared here,
        // so any rule that they must match belongs to the use case.
        var resultado = await _casosDeUsoPerfilesUsuario.PutPerfilUsuarioAsync(id, perfilUsuario, query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// GET para obtener el perfil de usuario del usuario logado.
    /// </summary>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpGet("identity/yo/perfil", Name = "GetMiPerfilUsuario")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("yo.identity.perfiles.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de perfil de usuario del usuario", "Obtiene el perfil de usuario del usuario")]
    public async Task<ActionResult<PerfilUsuario<TUsuario>>> GetMiPerfilUsuario(
        [ODataQueryParameterBinding] ODataQueryOptions<PerfilUsuario<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // No id is taken here. The use case works out the signed-in user itself, and the "yo."
        // permission lets a user read their own profile without holding the general profile view
        // permissions.
        var resultado = await _casosDeUsoPerfilesUsuario.GetMiPerfilUsuarioAsync(query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// PUT para editar el perfil de usuario del usuario logado.
    /// </summary>
    /// <param name="perfilUsuario">Perfil de usuario</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpPut("identity/yo/perfil", Name = "PutMiPerfilUsuario")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("yo.identity.perfiles.edit")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de perfil de usuario del usuario", "Edita el perfil de usuario del usuario")]
    public async Task<ActionResult<PerfilUsuario<TUsuario>>> PutMiPerfilUsuario(
        [FromBody] PerfilUsuario<TUsuario> perfilUsuario,
        [ODataQueryParameterBinding] ODataQueryOptions<PerfilUsuario<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // Kept before the use case call for the same reason as in PutPerfilUsuario: an unchecked
        // body must not reach the update.
        this.ValidaModelState();

        // No id is taken here either. The use case picks the signed-in user, and
        // "yo.identity.perfiles.edit" is enough, so users without "identity.perfiles.edit" can
        // still change their own profile.
        var resultado = await _casosDeUsoPerfilesUsuario.PutMiPerfilUsuarioAsync(perfilUsuario, query, cancellationToken);

        return Ok(resultado);
    }
}
