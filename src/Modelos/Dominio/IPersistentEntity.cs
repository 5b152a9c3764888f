namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad persistente
/// </summary>
public interface IPersistentEntity : IEntity
{
    /// <summary>
    /// Es borrado
    /// </summary>
    bool IsDeleted { get; set; }
}
