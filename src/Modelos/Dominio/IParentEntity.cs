namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad padre de las entidades <typeparamref name="TChild"/>
/// </summary>
public interface IParentEntity<TChild>
{
}
