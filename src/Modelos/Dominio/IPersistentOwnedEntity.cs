namespace Dalrazo.Identity.Modelos.Dominio;

/// <summary>
/// Entidad persistente propiedad de un usuario
/// </summary>
public interface IPersistentOwnedEntity<TUser> : IOwnedEntity<TUser>, IPersistentChildEntity
    where TUser : User<TUser>
{
}
