/*
 * Declares use cases for AlcanceUsuario DTOs: listing, lookup by string id, creation, replacement
 * and deletion. Reads and writes take optional OData options that shape the returned entity, and
 * every call accepts a cancellation token.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

public interface ICasosDeUsoAlcancesUsuario
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    public Task<IQueryable<AlcanceUsuario<TUsuario>>> GetAlcancesUsuarioAsync(
        ODataQueryOptions<AlcanceUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<AlcanceUsuario<TUsuario>> GetAlcanceUsuarioAsync(
        string id,
        ODataQueryOptions<AlcanceUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<AlcanceUsuario<TUsuario>> PostAlcanceUsuarioAsync(
        AlcanceUsuario<TUsuario> alcanceUsuario,
        ODataQueryOptions<AlcanceUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default); 
    
    /// <summary>
    /// Put identifies the record by id and carries the full replacement DTO, returning an
    /// AlcanceUsuario.
    /// </summary>
    public Task<AlcanceUsuario<TUsuario>> PutAlcanceUsuarioAsync(
        string id,
        AlcanceUsuario<TUsuario> alcanceUsuario,
        ODataQueryOptions<AlcanceUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete takes only the id and yields no entity, just a completed Task.
    /// </summary>
    public Task DeleteAlcanceUsuarioAsync(
        string id,
        CancellationToken cancellationToken = default);
}
