/*
 * Declares read-only use cases for Auditoria DTOs, with no create, update or delete. It offers a
 * listing as an IQueryable shaped by optional OData options and a single lookup by string id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

public interface ICasosDeUsoAuditorias
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    public Task<IQueryable<Auditoria<TUsuario>>> GetAuditoriasAsync(
        ODataQueryOptions<Auditoria<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<Auditoria<TUsuario>> GetAuditoriaAsync(
        string id,
        ODataQueryOptions<Auditoria<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
}
