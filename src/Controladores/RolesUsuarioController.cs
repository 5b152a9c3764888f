using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.CasosDeUso;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.OData.Atributos;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;

using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores
{
    /// <summary>
    /// Controlador para <see cref="RolUsuario{TUsuario}"/>.
    /// </summary>
    /// <typeparam name="TUsuario">El tipo de usuario.</typeparam>
    [ApiController]
    public class RolesUsuarioController<TUsuario> : ControllerBase
        where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// <see cref="ICasosDeUsoRolesUsuario{TUsuario}"/>
        /// </summary>
        private readonly ICasosDeUsoRolesUsuario<TUsuario> _casosDeUsoRolesUsuario;
        /// <summary>
        /// Inicializa.
        /// </summary>
        /// <param name="casosDeUsoRolesUsuario">El caso de uso del roles del usuario.</param>
        public RolesUsuarioController(ICasosDeUsoRolesUsuario<TUsuario> casosDeUsoRolesUsuario)
        {
            // A null dependency fails here at construction, so the endpoints below never run with
            // a missing use case object.
            _casosDeUsoRolesUsuario = casosDeUsoRolesUsuario ?? throw new ArgumentNullException(nameof(casosDeUsoRolesUsuario));
        }
        /// <summary>
        /// Obtiene los roles del usuario.
        /// </summary>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>Colección de roles de usuario.</returns>
        [HttpGet("identity/roles-usuario", Name = "GetRolesUsuario")]
        [FiltrosOData(
            AllowedQueryOptions.All)]
        [Permiso(new[] { "identity.roles-usuario.view" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Listado de roles de usuarios",
            Description = "Obtiene el listado de los roles de usuarios")]
        public async Task<ActionResult<IQueryable<RolUsuario<TUsuario>>>> GetRolesUsuario(
            [ODataQueryParameterBinding] ODataQueryOptions<RolUsuario<TUsuario>> query,
            CancellationToken cancellationToken)
        {
            // The OData options go to the use case unapplied; filtering, sorting and paging happen
            // there, and this controller does nothing with them itself.
            var respuesta = await _casosDeUsoRolesUsuario
                .GetRolesUsuarioAsync(query, cancellationToken);
            
            // The result is returned as given, with no empty check, so a query matching nothing
            // answers 200 with an empty collection rather than 404.
            return Ok(respuesta);
        }
        /// <summary>
        /// Crea un nuevo rol del usuario
        /// </summary>
        /// <param name="rolUsuario">El rol del usuario.</param>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>El<see cref="RolUsuario{TUsuario}"/> actualizado.</returns>
        [HttpPost("identity/roles-usuario", Name = "PostRolUsuario")]
        [Permiso(new[] { "identity.roles-usuario.create" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [SwaggerOperation(
            Summary = "Creación de rol de usuario",
            Description = "Crea un rol de usuario")]
        public async Task<ActionResult<RolUsuario<TUsuario>>> PostRolUsuario(
            [FromBody] RolUsuario<TUsuario> rolUsuario,
            [ODataQueryParameterBinding] ODataQueryOptions<RolUsuario<TUsuario>> query,
            CancellationToken cancellationToken)
        {
            // The body goes to the use case without a ModelState check, unlike the user endpoints,
            // so any validation of the role assignment happens in the use case.
            var respuesta = await _casosDeUsoRolesUsuario
                .PostRolUsuarioAsync(rolUsuario, query, cancellationToken);
            
            // Ok answers 200 even though the attribute declares 201, and no Location header is set
            // for the new record.
            return Ok(respuesta);
        }
        /// <summary>
        /// Eliminar rol del usuario.
        /// </summary>
        /// <param name="id">El id del rol del usuario.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns> <see cref="ActionResult"/> </returns>
        [HttpDelete("identity/roles-usuario/{id}", Name = "DeleteRolUsuario")]
        [Permiso(new[] { "identity.roles-usuario.delete" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [SwaggerOperation(
            Summary = "Borrado de rol de usuario",
            Description = "Elimina un rol de usuario")]
        public async Task<ActionResult> DeleteRolUsuario(
            [FromRoute] string id,
            CancellationToken cancellationToken)
        {
            // Whether an unknown id fails or is ignored is decided by the use case; this action
            // adds no check of its own.
            await _casosDeUsoRolesUsuario.DeleteRolUsuarioAsync(id, cancellationToken);

            // The 204 is reached only when the delete completes without throwing; any failure
            // propagates before it.
            return NoContent();
        }
    }
}
