using Dalrazo.Identity.Modelos.Dominio;

namespace Example;

/// <summary>
/// Usuario de dominio de la aplicación.
/// </summary>
public class AppUser : User<AppUser>
{
}
