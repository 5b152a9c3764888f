/*
 * Sends three kinds of account email for an Identity user: email confirmation or email change,
 * password recovery, and welcome. Each public method first checks the configured sender, the
 * subject and message template paths and the page URL, then loads the user's profile. It then
 * builds a link by merging query parameters into the configured URL, loads templates for the
 * profile's culture, fills their placeholders and hands the result to the email sender. Subclasses
 * can add or change values through the protected virtual hooks, whose output feeds both the
 * subject and the HTML-encoded body. Template lookup falls back through several cultures and
 * throws if no template file exists.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Dalrazo.Emails.Servicios;
using Dalrazo.Identity.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using Dalrazo.Utilidades;

namespace Dalrazo.Identity.Servicios;

/// <inheritdoc />
public class ServicioEmails<TUser>
  : IServicioEmails<TUser>, ILoggable
  where TUser :
    User<TUser>
{
  private readonly IServicioLogs _logs;
  private readonly IEnvioDeEmails _envioDeEmails;
  /// <summary>
  /// Holds the options value taken once in the constructor; every send method reads its sender,
  /// template paths and URLs from this object.
  /// </summary>
  private readonly OpcionesEnvioDeEmailsIdentity _opciones;
  private readonly UserManager<TUser> _userManager;
  private readonly IServicioUserProfiles<TUser> _servicioUserProfiles;

  /// <summary>
  /// Constructor.
  /// </summary>
  /// <param name="envioDeEmails"></param>
  /// <param name="opciones"></param>
  /// <param name="userManager"></param>
  /// <param name="logs"></param>
  /// <param name="servicioUserProfiles"></param>
  public ServicioEmails(
    IEnvioDeEmails envioDeEmails,
    IOptions<OpcionesEnvioDeEmailsIdentity> opciones,
    UserManager<TUser> userManager,
    IServicioLogs logs,
    IServicioUserProfiles<TUser> servicioUserProfiles)
  {
    _opciones = opciones.Value;
    _envioDeEmails = envioDeEmails;
    _userManager = userManager;
    _logs = logs;
    _servicioUserProfiles = servicioUserProfiles;
  }

  /// <inheritdoc/>
  public IServicioLogs Logs => _logs;

  /// <inheritdoc />
  public async Task EnviaConfirmacionDeEmailAsync(TUser user, string? nuevoEmail = null, CancellationToken cancellationToken = default)
  {
    // All configuration checks run before a token is generated or the profile is queried, so
    // missing settings fail early with a message naming the setting.
    if (string.IsNullOrEmpty(_opciones.Remitente))
    {
      throw new InvalidOperationException("No se ha configurado el remitente de los emails.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.ConfirmacionDeEmail?.RutaAsunto))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de asunto de confirmación de email.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.ConfirmacionDeEmail?.RutaMensaje))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de mensaje de confirmación de email.");
    }
    if (string.IsNullOrEmpty(_opciones.Urls?.ConfirmacionDeEmail))
    {
      throw new InvalidOperationException("No se ha configurado la url de la página de confirmación de email.");
    }
    // With nuevoEmail null this is a plain confirmation token for the current address; otherwise
    // it is a change-email token bound to the new address given.
    var code = nuevoEmail == null
      ? await _userManager.GenerateEmailConfirmationTokenAsync(user)
      : await _userManager.GenerateChangeEmailTokenAsync(user, nuevoEmail);
    // The token is Base64Url-encoded from its UTF-8 bytes so it holds only URL-safe characters;
    // the receiving page must decode it the same way to get the token back.
    code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
    var userId = await _userManager.GetUserIdAsync(user);
    // The profile is matched by user.Id, and the first match is used. A missing profile throws
    // because the template culture and the name values come from it.
    var userProfile = await _servicioUserProfiles
      .GetUserProfiles()
      .Where(p => p.UserId == user.Id)
      .FirstOrDefaultAsync(cancellationToken);
    if (userProfile == null)
    {
      throw new InvalidOperationException("No se ha encontrado el perfil de usuario.");
    }
    // These entries become query parameters. changedEmail is added only for an email change, so
    // the target page can tell the two cases apart.
    var routeValues = new RouteValueDictionary();
    routeValues["userId"] = userId;
    routeValues["code"] = code;
    var email = nuevoEmail;
    if (email is not null)
    {
      routeValues.Add("changedEmail", email);
    }
    else
    {
      // For a plain confirmation the recipient is the address UserManager currently holds for the
      // user.
      email = await _userManager.GetEmailAsync(user);
    }
    // Any query already in the configured URL is parsed and kept. Keys set through the indexer
    // overwrite a same-named parameter, so a configured lang=en survives while userId and code are
    // set or replaced, and ToString re-encodes the whole query.
    var uriBuilder = new UriBuilder(_opciones.Urls.ConfirmacionDeEmail);
    var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
    foreach (var v in routeValues)
    {
      queryString[v.Key] = v.Value?.ToString();
    }
    uriBuilder.Query = queryString.ToString();
    // The values, the link among them, are HTML-encoded when they are inserted into the message
    // body, for example "a=1&b=2" becomes "a=1&amp;b=2"; the subject gets them as they are.
    var callbackURL = uriBuilder.Uri.AbsoluteUri;
    // ObtenerPlantilla returns the template file's text, so these variables hold template content
    // rather than paths.
    var rutaAsunto = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.ConfirmacionDeEmail.RutaAsunto);
    var rutaMensaje = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.ConfirmacionDeEmail.RutaMensaje);
    // The hook receives the defaults. name falls back to the user name and then the email when the
    // profile name is blank or whitespace, and year comes from the local clock.
    var valores = ValoresConfirmacionDeEmail([
      ("email", email),
      ("username", user.UserName ?? email),
      ("name", string.IsNullOrWhiteSpace(userProfile.Name) ? user.UserName ?? email : userProfile.Name),
      ("profile_name", userProfile.Name),
      ("profile_surname", userProfile.Surname),
      ("link", callbackURL),
      ("year", DateTime.Now.Year.ToString())
    ]);
    var asunto = InterpolacionDeCadenas.Interpola(rutaAsunto, valores);
    var mensaje = InterpolacionDeCadenas.Interpola(rutaMensaje, CodificaHtml(valores));
    _envioDeEmails.Envia(new Email(_opciones.Remitente), new Email(email!), asunto, mensaje);
  }

  /// <summary>
  /// Devuelve los valores del objeto y el email despues de un cambio de email o añade nuevos valores.
  /// </summary>
  /// <param name="valores"></param>
  /// <returns></returns>
  protected virtual IEnumerable<(string Key, object? Value)> ValoresConfirmacionDeEmail(IEnumerable<(string Key, object? Value)> valores) => valores;

  /// <inheritdoc />
  public async Task EnviaRecuperacionDePasswordAsync(TUser user, CancellationToken cancellationToken = default)
  {
    // These are the same early checks as for confirmation, applied to the password-recovery
    // template and URL settings.
    if (string.IsNullOrEmpty(_opciones.Remitente))
    {
      throw new InvalidOperationException("No se ha configurado el remitente de los emails.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.RecuperacionDePassword?.RutaAsunto))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de asunto de recuperación de contraseña.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.RecuperacionDePassword?.RutaMensaje))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de mensaje de recuperación de contraseña.");
    }
    if (string.IsNullOrEmpty(_opciones.Urls?.RecuperacionDePassword))
    {
      throw new InvalidOperationException("No se ha configurado la url de la página de recuperación de contraseña.");
    }
    // The reset token gets the same Base64Url encoding as the confirmation token, so the reset
    // page decodes it the same way.
    var code = await _userManager.GeneratePasswordResetTokenAsync(user);
    code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
    // The recipient and the email query parameter come straight from user.Email, not from
    // UserManager.
    var email = user.Email;
    var userProfile = await _servicioUserProfiles
      .GetUserProfiles()
      .Where(p => p.UserId == user.Id)
      .FirstOrDefaultAsync(cancellationToken);
    if (userProfile == null)
    {
      throw new InvalidOperationException("No se ha encontrado el perfil de usuario.");
    }
    // The recovery link carries the email and the encoded code, not the user id.
    var routeValues = new RouteValueDictionary();
    routeValues["email"] = email;
    routeValues["code"] = code;
    var uriBuilder = new UriBuilder(_opciones.Urls.RecuperacionDePassword);
    var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
    foreach (var v in routeValues)
    {
      queryString[v.Key] = v.Value?.ToString();
    }
    uriBuilder.Query = queryString.ToString();
    var callbackURL = uriBuilder.Uri.AbsoluteUri;
    var rutaAsunto = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.RecuperacionDePassword.RutaAsunto);
    var rutaMensaje = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.RecuperacionDePassword.RutaMensaje);
    var valores = ValoresRecuperacionDePassword([
      ("email", email),
      ("username", user.UserName ?? email),
      ("name", string.IsNullOrWhiteSpace(userProfile.Name) ? user.UserName ?? email : userProfile.Name),
      ("profile_name", userProfile.Name),
      ("profile_surname", userProfile.Surname),
      ("link", callbackURL),
      ("year", DateTime.Now.Year.ToString())
    ]);
    var asunto = InterpolacionDeCadenas.Interpola(rutaAsunto, valores);
    var mensaje = InterpolacionDeCadenas.Interpola(rutaMensaje, CodificaHtml(valores));
    _envioDeEmails.Envia(new Email(_opciones.Remitente), new Email(email!), asunto, mensaje);
  }

  /// <summary>
  /// Devuelve los valores para las plantillas de recuperación de contraseña o añade nuevos valores.
  /// </summary>
  /// <param name="valores"></param>
  /// <returns></returns>
  protected virtual IEnumerable<(string Key, object? Value)> ValoresRecuperacionDePassword(IEnumerable<(string Key, object? Value)> valores) => valores;

  /// <inheritdoc />
  public async Task EnviaBienvenidaAsync(TUser user, CancellationToken cancellationToken = default)
  {
    // The welcome email needs no token. Its link is built from the configured home URL
    // (Urls.Inicio).
    if (string.IsNullOrEmpty(_opciones.Remitente))
    {
      throw new InvalidOperationException("No se ha configurado el remitente de los emails.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.Bienvenida?.RutaAsunto))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de asunto de bienvenida.");
    }
    if (string.IsNullOrEmpty(_opciones.Plantillas?.Bienvenida?.RutaMensaje))
    {
      throw new InvalidOperationException("No se ha configurado la plantilla de mensaje de bienvenida.");
    }
    if (string.IsNullOrEmpty(_opciones.Urls?.Inicio))
    {
      throw new InvalidOperationException("No se ha configurado la url de la página de bienvenida.");
    }
    var email = user.Email;
    var userProfile = await _servicioUserProfiles
      .GetUserProfiles()
      .Where(p => p.UserId == user.Id)
      .FirstOrDefaultAsync(cancellationToken);
    if (userProfile == null)
    {
      throw new InvalidOperationException("No se ha encontrado el perfil de usuario.");
    }
    var uriBuilder = new UriBuilder(_opciones.Urls.Inicio);
    var queryString = HttpUtility.ParseQueryString(uriBuilder.Query);
    foreach (var v in new RouteValueDictionary())
    {
      queryString[v.Key] = v.Value?.ToString();
    }
    uriBuilder.Query = queryString.ToString();
    // The link is the home URL with its query passed through ParseQueryString and rebuilt, so only
    // its encoding can differ from the configured value.
    var callbackURL = uriBuilder.Uri.AbsoluteUri;
    var rutaAsunto = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.Bienvenida.RutaAsunto);
    var rutaMensaje = ObtenerPlantilla(userProfile.CultureInfo, _opciones.Plantillas.Bienvenida.RutaMensaje);
    var valores = ValoresMensajeBienvenida([
      ("email", email),
      ("username", user.UserName ?? email),
      ("name", string.IsNullOrWhiteSpace(userProfile.Name) ? user.UserName ?? email : userProfile.Name),
      ("profile_name", userProfile.Name),
      ("profile_surname", userProfile.Surname),
      ("link", callbackURL),
      ("year", DateTime.Now.Year.ToString())
    ]);
    var asunto = InterpolacionDeCadenas.Interpola(rutaAsunto, valores);
    var mensaje = InterpolacionDeCadenas.Interpola(rutaMensaje, CodificaHtml(valores));
    _envioDeEmails.Envia(new Email(_opciones.Remitente), new Email(email!), asunto, mensaje);
  }

  /// <summary>
  /// Devuelve los valores para las plantillas de bienvenida o añade nuevos valores.
  /// </summary>
  /// <param name="valores"></param>
  /// <returns></returns>
  protected virtual IEnumerable<(string Key, object? Value)> ValoresMensajeBienvenida(IEnumerable<(string Key, object? Value)> valores) => valores;

  /// <summary>
  /// Codifica en HTML los valores que se insertan en el cuerpo de los mensajes.
  /// </summary>
  private static IEnumerable<(string Key, object? Value)> CodificaHtml(IEnumerable<(string Key, object? Value)> valores)
    => valores.Select(v => (v.Key, v.Value is null ? null : (object?)HtmlEncoder.Default.Encode(v.Value.ToString()!)));

  /// <summary>
  /// Lookup order: for a profile culture fr-CA with current culture en-US, the candidates are
  /// fr-CA, fr, en-US, en, es-ES and finally es. Each candidate is tried in turn until a template
  /// file exists.
  /// </summary>
  private string ObtenerPlantilla(System.Globalization.CultureInfo? culture, string rutaPlantilla)
  {
    if (culture != null)
    {
      if (ObtenerPlantilla(culture.Name, rutaPlantilla, out var resultado))
      {
        return resultado;
      }
      // A neutral culture such as fr has the invariant culture as parent, whose Name is empty. The
      // check skips filling the placeholder with an empty string.
      if (culture.Parent.Name != string.Empty && ObtenerPlantilla(culture.Parent.Name, rutaPlantilla, out resultado))
      {
        return resultado;
      }
    }
    // The current thread culture is the fallback when the profile has no culture or neither the
    // profile culture nor its parent has a file.
    if (ObtenerPlantilla(System.Globalization.CultureInfo.CurrentCulture.Name, rutaPlantilla, out var resultadoPorDefecto))
    {
      return resultadoPorDefecto;
    }
    if (System.Globalization.CultureInfo.CurrentCulture.Parent.Name != string.Empty && ObtenerPlantilla(System.Globalization.CultureInfo.CurrentCulture.Parent.Name, rutaPlantilla, out resultadoPorDefecto))
    {
      return resultadoPorDefecto;
    }
    // es-ES and es are the last candidates, used when neither the profile culture nor the current
    // culture has a template.
    if (ObtenerPlantilla("es-ES", rutaPlantilla, out resultadoPorDefecto))
    {
      return resultadoPorDefecto;
    }
    if (ObtenerPlantilla("es", rutaPlantilla, out resultadoPorDefecto))
    {
      return resultadoPorDefecto;
    }
    // Reaching here means none of the candidate paths exists; the message names the unresolved
    // path pattern, not the individual candidates.
    throw this.CreaYRegistraExcepcionDeDependencia(new Exception($"No se ha encontrado ninguna plantilla para '{rutaPlantilla}'"));
  }

  /// <summary>
  /// rutaPlantilla is a pattern whose cultureInfo placeholder InterpolacionDeCadenas fills with
  /// cultureName, so one setting yields a different file path per culture.
  /// </summary>
  private bool ObtenerPlantilla(string cultureName, string rutaPlantilla, out string resultado)
  {
    var valores = new List<(string Key, object? Value)>() { ("cultureInfo", cultureName) };
    var rutaPlantillaCultureInfo = InterpolacionDeCadenas.Interpola(rutaPlantilla, valores);
    // Relative paths resolve against the process's current directory, and the file is read as
    // UTF-8.
    if (File.Exists(rutaPlantillaCultureInfo))
    {
      resultado = File.ReadAllText(rutaPlantillaCultureInfo, encoding: Encoding.UTF8);
      return true;
    }
    // Every missing candidate logs a warning, so a lookup that succeeds only at es leaves one
    // warning for each culture tried before it.
    this.RegistraAdvertencia($"No se ha encontrado la plantilla '{rutaPlantillaCultureInfo}'");
    // On failure the out value is empty; callers use it only when the method returns true.
    resultado = string.Empty;
    return false;
  }
}
