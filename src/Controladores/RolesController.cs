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
/// Controlador de gestión de roles.
/// </summary>
/// <typeparam name="TUsuario">Tipo del usuario de autenticación</typeparam>
[ApiController]
public class RolesController<TUsuario> : ControllerBase where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Every role rule and all storage access sit behind this interface. Each action here only
    /// binds, validates and maps the result to a status code.
    /// </summary>
    private readonly ICasosDeUsoRoles<TUsuario> _casosDeUsoRoles;

    /// <summary>
    /// Constructor del controlador.
    /// </summary>
    /// <param name="casosDeUsoRoles">Casos de uso de gestión de roles</param>
    public RolesController(ICasosDeUsoRoles<TUsuario> casosDeUsoRoles)
    {
        // Fails at construction instead of on the first request if dependency injection supplies
        // no role use cases.
        _casosDeUsoRoles = casosDeUsoRoles ??
            throw new ArgumentNullException(nameof(casosDeUsoRoles));
    }

    /// <summary>
    /// GET para obtener el listado de roles.
    /// </summary>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpGet("identity/roles", Name = "GetRoles")]
    [FiltrosOData]
    [Permiso("identity.roles.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de roles", "Obtiene el listado de los roles")]
    public async Task<ActionResult<IQueryable<Rol<TUsuario>>>> GetRoles(
        [ODataQueryParameterBinding] ODataQueryOptions<Rol<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // The list endpoint uses the default OData filter, so $filter, $orderby and paging options
        // reach the use case. The single-role endpoints narrow this to $select and $expand.
        var resultado = await _casosDeUsoRoles.GetRolesAsync(query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// GET para obtener el rol.
    /// </summary>
    /// <param name="id">Identificador del rol</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpGet("identity/roles/{id}", Name = "GetRol")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
    [Permiso("identity.roles.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Ficha de rol", "Obtiene lel rol")]
    public async Task<ActionResult<Rol<TUsuario>>> GetRol([FromRoute] string id,
        [ODataQueryParameterBinding] ODataQueryOptions<Rol<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // The route id is passed through unchecked and the result is not null-checked here, so any
        // not-found response depends on the use case.
        var resultado = await _casosDeUsoRoles.GetRolAsync(id, query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// POST para crear un rol.
    /// </summary>
    /// <param name="rol">Rol</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpPost("identity/roles", Name = "PostRol")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.roles.create")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status201Created)]
    [SwaggerOperation("Creación de rol", "Crea un rol")]
    public async Task<ActionResult<Rol<TUsuario>>> PostRol([FromBody] Rol<TUsuario> rol,
        [ODataQueryParameterBinding] ODataQueryOptions<Rol<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        this.ValidaModelState();

        // Creation allows only $select, not $expand, so the returned role can be trimmed but its
        // relations cannot be expanded in the response.
        var resultado = await _casosDeUsoRoles.PostRolAsync(rol, query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// PUT para editar un rol.
    /// </summary>
    /// <param name="id">Identificador del rol</param>
    /// <param name="rol">Rol</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpPut("identity/roles/{id}", Name = "PutRol")]
    [FiltrosOData(Permitidos = AllowedQueryOptions.Select)]
    [Permiso("identity.roles.edit")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de rol", "Edita el rol")]
    public async Task<ActionResult<Rol<TUsuario>>> PutRol([FromRoute] string id, [FromBody] Rol<TUsuario> rol,
        [ODataQueryParameterBinding] ODataQueryOptions<Rol<TUsuario>> query,
        CancellationToken cancellationToken)
    {
        // Validation runs before the use case so an invalid role body never reaches the update.
        // Like the profile endpoints, this method does not compare the route id with the body.
        this.ValidaModelState();

        // Edit also allows only $select. Any $expand sent is rejected by the filter attribute
        // rather than reaching the use case.
        var resultado = await _casosDeUsoRoles.PutRolAsync(id, rol, query, cancellationToken);

        return Ok(resultado);
    }

    /// <summary>
    /// DELETE para eliminar un rol.
    /// </summary>
    /// <param name="id">Identificador del rol</param>
    /// <param name="cancellationToken">Cancelador de la tarea</param>
    /// <returns>Acción con el resultado de la operación</returns>
    [HttpDelete("identity/roles/{id}", Name = "DeleteRol")]
    [Permiso("identity.roles.delete")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [SwaggerOperation("Borrado de rol", "Elimina el rol")]
    public async Task<ActionResult> DeleteRol([FromRoute] string id, CancellationToken cancellationToken)
    {
        // Delete takes no OData options because it returns no body. NoContent is sent only after
        // the use case finishes, so any exception it throws prevents the 204.
        await _casosDeUsoRoles.DeleteRolAsync(id, cancellationToken);

        return NoContent();
    }
}
