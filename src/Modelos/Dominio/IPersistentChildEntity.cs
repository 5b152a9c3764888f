namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad persistente hija
/// </summary>
public interface IPersistentChildEntity : IChildEntity
{
    /// <summary>
    /// Es ascendant is deleted
    /// </summary>
    bool AscendantIsDeleted { get; set; }
}
