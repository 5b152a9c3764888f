using AutoMapper;
using AutoMapper.AspNet.OData;

using Dalrazo.EF.Collections;
using Dalrazo.Identity.Autorizacion;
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
    /// Controlador para el listado de zonas horarias.
    /// </summary>
    /// <typeparam name="TUsuario">El tipo de usuario.</typeparam>
    [ApiController]
    public class ZonasHorariasController<TUsuario> : ControllerBase
        where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Obtiene las zonas horarias aceptadas.
        /// </summary>
        /// <param name="query">La query de OData.</param>
        /// <param name="mapper">El mapper.</param>
        /// <param name="cancellationToken">
        /// El token para cancelar la operación.
        /// </param>
        /// <returns>Colección de zonas horarias.</returns>
        [HttpGet("identity/zonas-horarias", Name = "GetZonasHorarias")]
        [FiltrosOData(AllowedQueryOptions.All)]
        [Permiso(new[] { "identity.zonas-horarias.view" })]
        [ODataAttributeRouting]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [SwaggerOperation(
            Summary = "Listado de zonas horarias aceptadas",
            Description = "Obtiene el listado de los zonas horarias aceptadas")]
        public async Task<ActionResult<IQueryable<ZonaHoraria>>> GetZonasHorarias(
            [ODataQueryParameterBinding] ODataQueryOptions<ZonaHoraria> query,
            [FromServices] IMapper mapper,
            CancellationToken cancellationToken)
        {
            // The list comes from the host's operating system each time, so its content depends on
            // the machine. Wrapping it in AsyncQueryable lets the same async OData pipeline used
            // for database queries run over an in-memory list, with AutoMapper projecting
            // TimeZoneInfo to ZonaHoraria.
            var respuesta = await new AsyncQueryable<TimeZoneInfo>(TimeZoneInfo.GetSystemTimeZones())
                .ApplyQueryAsync<ZonaHoraria, TimeZoneInfo>(mapper, query, cancellationToken);
            
            return Ok(respuesta);
        }
    }
}
