using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

/// <summary>
/// Contrato de casos de uso para usuarios.
/// </summary>
/// <typeparam name="TUsuario">Tipo de usuario.</typeparam>
public interface ICasosDeUsoUsuarios<TUsuario> where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Retorna un <see cref="IQueryable{T}"/> con los usuarios, opcionalmente puede encapsularse en un <see cref="Task{T}"/> hasta el materializado.
    /// </summary>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Usuarios.</returns>
    Task<IQueryable<TUsuario>> GetUsuariosAsync(
        ODataQueryOptions<TUsuario>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retorna un usuario.
    /// </summary>
    /// <param name="id">Identificador del usuario.</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Usuario.</returns>
    Task<TUsuario> GetUsuarioAsync(
        string id,
        ODataQueryOptions<TUsuario>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retorna el usuario de la sesión en curso.
    /// </summary>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Usuario de la sesión.</returns>
    Task<TUsuario> GetMiUsuarioAsync(
        ODataQueryOptions<TUsuario>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Crea un usuario, y lo retorna.
    /// </summary>
    /// <param name="usuario">Usuario a crear</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Usuario.</returns>
    Task<TUsuario> PostUsuarioAsync(
        TUsuario usuario,
        ODataQueryOptions<TUsuario>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Modifica un usuario, y lo retorna.
    /// </summary>
    /// <param name="id">Identificador del usuario.</param>
    /// <param name="usuario">Usuario a modificar.</param>
    /// <param name="query">Parámetros de query OData.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Usuario.</returns>
    Task<TUsuario> PutUsuarioAsync(
        string id,
        TUsuario usuario,
        ODataQueryOptions<TUsuario>? query = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Elimina un usuario.
    /// </summary>
    /// <param name="id">Identificador del usuario.</param>
    /// <param name="cancellationToken">Token de cancelación.</param>
    /// <returns>Sin retorno.</returns>
    Task DeleteUsuarioAsync(
        string id,
        CancellationToken cancellationToken = default);
}
