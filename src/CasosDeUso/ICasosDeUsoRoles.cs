using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

/// <summary>
/// Contrato de casos de uso para roles.
/// </summary>
/// <typeparam name="TUsuario">Tipo de usuario.</typeparam>
public interface ICasosDeUsoRoles<TUsuario> where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Retorna un <see cref="IQueryable{T}"/> con los roles, opcionalmente puede encapsularse en un <see cref="Task{T}"/> hasta el materializado.
    /// </summary>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Roles.</returns>
    Task<IQueryable<Rol<TUsuario>>> GetRolesAsync(
        ODataQueryOptions<Rol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retorna un rol.
    /// </summary>
    /// <param name="id">Identificador del rol.</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Rol.</returns>
    Task<Rol<TUsuario>> GetRolAsync(
        string id,
        ODataQueryOptions<Rol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Crea un rol, y lo retorna.
    /// </summary>
    /// <param name="rol">Rol a crear.</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Rol.</returns>
    Task<Rol<TUsuario>> PostRolAsync(
        Rol<TUsuario> rol,
        ODataQueryOptions<Rol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Modifica un rol, y lo retorna.
    /// </summary>
    /// <param name="id">Identificador del rol.</param>
    /// <param name="rol">Rol a modificar.</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Rol.</returns>
    Task<Rol<TUsuario>> PutRolAsync(
        string id,
        Rol<TUsuario> rol,
        ODataQueryOptions<Rol<TUsuario>>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Elimina un rol.
    /// </summary>
    /// <param name="id">Identificador del rol.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Sin retorno.</returns>
    Task DeleteRolAsync(
        string id,
        CancellationToken cancellationToken = default);
}
