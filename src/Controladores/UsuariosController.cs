using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.CasosDeUso;
using Dalrazo.Identity.Filtros;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Cache;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.OData.Atributos;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Attributes;

using Swashbuckle.AspNetCore.Annotations;

namespace Dalrazo.Identity.Controladores
{
    /// <summary>
    /// Controlador para <see cref="Usuario{TUsuario}"/>.
    /// </summary>
    [ApiController]
    public class UsuariosController<TUsuario> : ControllerBase
        where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// <see cref="ICasosDeUsoUsuarios{TUsuario}"/>
        /// </summary>
        private readonly ICasosDeUsoUsuarios<TUsuario> _casosDeUsoUsuarios;
        /// <summary>
        /// Inicializa.
        /// </summary>
        /// <param name="casosDeUsoUsuarios">El caso de uso del usuario.</param>
        public UsuariosController(ICasosDeUsoUsuarios<TUsuario> casosDeUsoUsuarios)
        {
            // A null use case fails at construction rather than on the first request.
            _casosDeUsoUsuarios = casosDeUsoUsuarios ?? throw new ArgumentNullException(nameof(casosDeUsoUsuarios));
        }
        /// <summary>
        /// Obtiene los usuarios.
        /// </summary>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>Colección de usuarios.</returns>
        [HttpGet("identity/usuarios", Name = "GetUsuarios")]
        [FiltrosOData(
            AllowedQueryOptions.All)]
        [Permiso(new[] { "identity.usuarios.view" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Listado de usuarios",
            Description = "Obtiene el listado de los usuarios")]
        public async Task<ActionResult<IQueryable<TUsuario>>> GetUsuarios(
            [ODataQueryParameterBinding] ODataQueryOptions<TUsuario> query,
            CancellationToken cancellationToken)
        {
            // The query options go to the use case unapplied; FiltrosOData on this action admits
            // every OData option, so filter, order, top and skip all reach it.
            var respuesta = await _casosDeUsoUsuarios
                .GetUsuariosAsync(query, cancellationToken);
            
            // A query matching no users still answers 200 with an empty collection.
            return Ok(respuesta);
        }
        /// <summary>
        /// Obtiene el un <see cref="Usuario{TUsuario}"/>
        /// </summary>
        /// <param name="id">El Id.</param>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>El usuario.</returns>
        [HttpGet("identity/usuarios/{id}", Name = "GetUsuario")]
        [FiltrosOData(
            AllowedQueryOptions.All,
            Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso(new[] { "identity.usuarios.view" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Ficha de usuario",
            Description = "Obtiene el usuario")]
        public async Task<ActionResult<TUsuario>> GetUsuario(
            [FromRoute] string id,
            [ODataQueryParameterBinding] ODataQueryOptions<TUsuario> query,
            CancellationToken cancellationToken)
        {
            // Here FiltrosOData narrows the admitted options to select and expand, since this
            // returns a single user and paging or filtering a single record has no meaning.
            var respuesta = await _casosDeUsoUsuarios
                .GetUsuarioAsync(id, query, cancellationToken);
            
            // How a missing id is reported is decided by the use case; this action wraps whatever
            // it returns in 200.
            return Ok(respuesta);
        }
        /// <summary>
        /// Obtiene el un <see cref="Usuario{TUsuario}"/>
        /// </summary>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>El usuario.</returns>
        [HttpGet("identity/yo/usuario", Name = "GetYo")]
        [FiltrosOData(
            AllowedQueryOptions.All,
            Permitidos = AllowedQueryOptions.Select | AllowedQueryOptions.Expand)]
        [Permiso(new[] { "yo.identity.usuarios.view" })]
        [ODataAttributeRouting]
        [FiltroCachePayloadOData(typeof(ProveedorCachePayloadODataUsuarios))]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Ficha del propio usuario",
            Description = "Obtiene el propio usuario")]
        public async Task<ActionResult<TUsuario>> GetYo(
            [ODataQueryParameterBinding] ODataQueryOptions<TUsuario> query,
            CancellationToken cancellationToken)
        {
            // No id is taken; the use case picks the user from the caller's identity, and the
            // permission differs from the admin view permission, so any caller holding it reads
            // only their own record.
            var respuesta = await _casosDeUsoUsuarios
                .GetMiUsuarioAsync(query, cancellationToken);
            
            // The payload cache filter on this action may serve or store this response keyed by
            // the caller, so a change to the shape returned here also affects what the cache
            // holds.
            return Ok(respuesta);
        }
        /// <summary>
        /// Crea un nuevo usuario
        /// </summary>
        /// <param name="usuario">El usuario.</param>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>El<see cref="TUsuario"/> actualizado.</returns>
        [HttpPost("identity/usuarios", Name = "PostUsuario")]
        [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
        [Permiso(new[] { "identity.usuarios.create" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [SwaggerOperation(
            Summary = "Creación de usuario",
            Description = "Crea un usuario")]
        public async Task<ActionResult<TUsuario>> PostUsuario(
            [FromBody] TUsuario usuario,
            [ODataQueryParameterBinding] ODataQueryOptions<TUsuario> query,
            CancellationToken cancellationToken)
        {            
            // Model validation runs before the use case so an invalid body fails without reaching
            // the store; moving it after the call would let bad data be written.
            this.ValidaModelState();
            
            // Only select is admitted for this action, so the query can shape the returned user
            // but cannot expand relations.
            var respuesta = await _casosDeUsoUsuarios
                .PostUsuarioAsync(usuario, query, cancellationToken);

            // Ok answers 200 even though the attribute declares 201.
            return Ok(respuesta);
        }
        /// <summary>
        /// Actualiza un usuario.
        /// </summary>
        /// <param name="id">El id.</param>
        /// <param name="usuario">El usuario.</param>
        /// <param name="query">La query OData.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>El<see cref="TUsuario"/> actualizado.</returns>
        [HttpPut("identity/usuarios/{id}", Name = "PutUsuario")]
        [FiltrosOData(AllowedQueryOptions.All, Permitidos = AllowedQueryOptions.Select)]
        [Permiso(new[] { "identity.usuarios.edit" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Edición de usuario",
            Description = "Edita el usuario")]
        public async Task<ActionResult<TUsuario>> PutUsuario(
            [FromRoute] string id,
            [FromBody] TUsuario usuario,
            [ODataQueryParameterBinding] ODataQueryOptions<TUsuario> query,
            CancellationToken cancellationToken)
        {
            // Validation runs first, as in creation, so an invalid body never reaches the update.
            this.ValidaModelState();
            
            // Both the route id and the body go to the use case; matching the id against the body,
            // if done at all, happens there.
            var respuesta = await _casosDeUsoUsuarios
                .PutUsuarioAsync(id, usuario, query, cancellationToken);

            return Ok(respuesta);
        }
        /// <summary>
        /// Eliminar usuario.
        /// </summary>
        /// <param name="id">El id del usuario.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns> <see cref="ActionResult"/> </returns>
        [HttpDelete("identity/usuarios/{id}", Name = "DeleteUsuario")]
        [Permiso(new[] { "identity.usuarios.delete" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [SwaggerOperation(
            Summary = "Borrado de usuario",
            Description = "Elimina el usuario")]
        public async Task<ActionResult> DeleteUsuario(
            [FromRoute] string id,
            CancellationToken cancellationToken)
        {
            // Whether a missing user fails or is ignored is decided by the use case.
            await _casosDeUsoUsuarios.DeleteUsuarioAsync(id, cancellationToken);

            return NoContent();
        }
    }
}
