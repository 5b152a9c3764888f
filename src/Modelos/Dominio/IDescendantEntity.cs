namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entity Descendant
/// </summary>
public interface IDescendantEntity : IChildEntity
{
    /// <summary>
    /// Ascendants
    /// </summary>
    List<string> AscendantIds { get; set; }
}
