namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad hija
/// </summary>
public interface IChildEntity : IEntity
{
    /// <summary>
    /// Identificador del padre
    /// </summary>
    string ParentId { get; set; }

    /// <summary>
    /// Padre
    /// </summary>
    IEntity Parent { get; set; }
}
