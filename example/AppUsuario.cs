using Dalrazo.Identity.Modelos.Dtos;

namespace Example;

/// <summary>
/// Usuario expuesto por el api de la aplicación.
/// </summary>
public class AppUsuario : Usuario<AppUsuario>
{
}
