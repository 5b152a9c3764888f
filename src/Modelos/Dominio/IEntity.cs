namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad basica
/// </summary>
public interface IEntity
{
    /// <summary>
    /// Identificador de la entidad
    /// </summary>
    string Id { get; set; }
}
