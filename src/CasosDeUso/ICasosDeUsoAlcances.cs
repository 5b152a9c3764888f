/*
 * Declares read-only use cases for Alcance DTOs over a user type derived from Usuario. The listing
 * comes back as an IQueryable that optional OData options can shape, and a single Alcance is
 * looked up by string id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

public interface ICasosDeUsoAlcances
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    public Task<IQueryable<Alcance<TUsuario>>> GetAlcancesAsync(
        ODataQueryOptions<Alcance<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<Alcance<TUsuario>> GetAlcanceAsync(
        string id,
        ODataQueryOptions<Alcance<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
}
