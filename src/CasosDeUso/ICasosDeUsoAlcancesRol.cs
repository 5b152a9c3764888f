/*
 * Declares use cases for AlcanceRol DTOs: listing, lookup by string id, creation, replacement and
 * deletion. Reads and writes take optional OData options for the returned entity, and every call
 * accepts a cancellation token.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

public interface ICasosDeUsoAlcancesRol
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    public Task<IQueryable<AlcanceRol<TUsuario>>> GetAlcancesRolAsync(
        ODataQueryOptions<AlcanceRol<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<AlcanceRol<TUsuario>> GetAlcanceRolAsync(
        string id,
        ODataQueryOptions<AlcanceRol<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<AlcanceRol<TUsuario>> PostAlcanceRolAsync(
        AlcanceRol<TUsuario> alcanceRol,
        ODataQueryOptions<AlcanceRol<TUsuario>> query = null,
        CancellationToken cancellationToken = default); 
    
    /// <summary>
    /// Put names its target by id and passes the replacement DTO, and the result comes back as an
    /// AlcanceRol.
    /// </summary>
    public Task<AlcanceRol<TUsuario>> PutAlcanceRolAsync(
        string id,
        AlcanceRol<TUsuario> alcanceRol,
        ODataQueryOptions<AlcanceRol<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete needs only the id and returns no entity.
    /// </summary>
    public Task DeleteAlcanceRolAsync(
        string id,
        CancellationToken cancellationToken = default);
}
