/*
 * Serves the machine's specific .NET cultures as Cultura items filtered by OData query options,
 * built in memory on every request rather than read from storage. There is no constructor
 * dependency; the AutoMapper IMapper is injected into the action itself.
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
using Dalrazo.EF.Collections;
using System.Globalization;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.Routing;

namespace Dalrazo.Identity.Controladores;

[ApiController]
public class CulturasController<TUsuario> : ControllerBase where TUsuario : Usuario<TUsuario>
{
    [HttpGet("identity/culturas", Name = "GetCulturas")]
    [FiltrosOData(AllowedQueryOptions.All)]
    [Permiso("identity.culturas.view")]
    [ODataAttributeRouting]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Listado de culturas aceptadas", "Obtiene el listado de los culturas aceptadas")]
    public async Task<ActionResult<IQueryable<Cultura>>> GetCulturas([ODataQueryParameterBinding] ODataQueryOptions<Cultura> query, [FromServices] IMapper mapper, CancellationToken cancellationToken)
    {
        // GetCultures(SpecificCultures) yields only region-bound cultures such as es-ES, leaving
        // out neutral ones like es; the array is wrapped in AsyncQueryable so ApplyQueryAsync can
        // map each CultureInfo to Cultura and apply the query.
        var culturas = await new AsyncQueryable<CultureInfo>(CultureInfo.GetCultures(CultureTypes.SpecificCultures)).ApplyQueryAsync<Cultura, CultureInfo>(mapper, query, cancellationToken);

        return Ok(culturas);
    }
}
