/*
 * Declares use cases for RolUsuario DTOs: listing as an IQueryable, creation, and deletion by
 * string id. No update or single lookup is declared, so changing an assignment means deleting it
 * and posting a new one.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

public interface ICasosDeUsoRolesUsuario
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    public Task<IQueryable<RolUsuario<TUsuario>>> GetRolesUsuarioAsync(
        ODataQueryOptions<RolUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
    
    public Task<RolUsuario<TUsuario>> PostRolUsuarioAsync(
        RolUsuario<TUsuario> rolUsuario,
        ODataQueryOptions<RolUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);

    public Task DeleteRolUsuarioAsync(
        string id,
        CancellationToken cancellationToken = default);
}
