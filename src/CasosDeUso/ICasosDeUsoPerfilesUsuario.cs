using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.CasosDeUso;

/// <summary>
/// Profiles can be read and updated here, but not created or deleted. The "Mi" methods take no id;
/// they act on the current user. As on the other contracts, the OData query defaults to null, so
/// implementations must accept calls without one.
/// </summary>
public interface ICasosDeUsoPerfilesUsuario
<TUsuario>
    where TUsuario : Usuario<TUsuario>
{
    /// <summary>
    /// Obtiene múltiples perfiles de usuario.
    /// Acepta queries OData completas del lado del cliente.
    /// Requiere ser validado por el SistemaAutorizacion antes de utilizarse ya que ahi se aplican los filtros
    /// </summary>
    /// <param name="query">Query OData con filtros, ordenamiento, paginación, etc.</param>
    /// <param name="cancellationToken">Token de cancelación</param>
    /// <returns>Perfiles de usuario que coinciden con los criterios</returns>
    public Task<IQueryable<PerfilUsuario<TUsuario>>> GetPerfilesUsuarioAsync(
        ODataQueryOptions<PerfilUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtiene un perfil de usuario por su ID.
    /// </summary>
    /// <param name="id">Identificador del perfil de usuario</param>
    /// <param name="query">Query OData con expansiones y selecciones</param>
    /// <param name="cancellationToken">Token de cancelación</param>
    /// <returns>Perfil de usuario encontrado o null</returns>
    public Task<PerfilUsuario<TUsuario>> GetPerfilUsuarioAsync(
        string id,
        ODataQueryOptions<PerfilUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Actualiza un perfil de usuario existente.
    /// </summary>
    public Task<PerfilUsuario<TUsuario>> PutPerfilUsuarioAsync(
        string id,
        PerfilUsuario<TUsuario> perfilUsuario,
        ODataQueryOptions<PerfilUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Obtiene el perfil de usuario del usuario actual.
    /// </summary>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Token de cancelación</param>
    /// <returns>Perfil del usuario actual o null</returns>
    public Task<PerfilUsuario<TUsuario>> GetMiPerfilUsuarioAsync(
        ODataQueryOptions<PerfilUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Actualiza el perfil de usuario del usuario actual.
    /// </summary>
    /// <param name="perfilUsuario">Datos del perfil a actualizar</param>
    /// <param name="query">Query OData</param>
    /// <param name="cancellationToken">Token de cancelación</param>
    /// <returns>Perfil actualizado</returns>
    public Task<PerfilUsuario<TUsuario>> PutMiPerfilUsuarioAsync(
        PerfilUsuario<TUsuario> perfilUsuario,
        ODataQueryOptions<PerfilUsuario<TUsuario>> query = null,
        CancellationToken cancellationToken = default);
}
