/*
 * Exercises the host's own-account endpoints end to end: registration, e-mail confirmation and
 * resending, login and refresh, password recovery, changes of name, e-mail and password, and
 * two-factor set-up. Links are taken from the e-mail files the host writes, found by address, and
 * each flow parses the query of the last message sent there. Every test makes fresh accounts, and
 * those that call info or two-factor first receive the own-account scope from the administrator.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using Example;
using OtpNet;

namespace Dalrazo.Identity.Tests;

[Collection("host")]
public class MiCuentaTests(HostIdentity host)
{
    private const string Password = "Cuenta123!";
    /// <summary>
    /// No Authorization header, so it serves the anonymous routes and the check for a 401.
    /// </summary>
    private readonly HttpClient _anonimo = host.CreateClient();

    /// <summary>
    /// "mc" plus the first 12 hex digits of a Guid, 14 characters in all, for example
    /// "mc1a2b3c4d5e6f". RegistraAsync reuses those 14 characters as the name.
    /// </summary>
    private static string Nuevo() => $"mc{Guid.NewGuid():N}"[..14];

    private Task<HttpResponseMessage> Post(string ruta, object cuerpo, HttpClient? cliente = null)
        => (cliente ?? _anonimo).PostAsJsonAsync($"identity/{ruta}", cuerpo);

    private static async Task<JsonElement> Json(HttpResponseMessage respuesta)
    {
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The trailing newline stops an address from also matching a longer address that starts with
    /// it.
    /// </summary>
    private string[] Emails(string para) => [.. host.Emails().Where(m => m.Contains($"To: {para}\n"))];

    /// <summary>The query of the (HTML-encoded) link in the last e-mail written to this address.</summary>
    private NameValueCollection Enlace(string para)
        => HttpUtility.ParseQueryString(new Uri(WebUtility.HtmlDecode(Regex.Match(Emails(para)[^1], "href=\"([^\"]+)\"").Groups[1].Value)).Query);

    private AppUser Usuario(string email) => EventosTests.Usuario(host, email)!;

    /// <summary>
    /// Registers the account and, unless confirma is false, confirms it with the userId and code
    /// from the link in the confirmation e-mail.
    /// </summary>
    private async Task<string> RegistraAsync(bool confirma = true)
    {
        var email = Nuevo() + "@example.com";
        (await Post("register", new { email, password = Password, name = email[..14] })).EnsureSuccessStatusCode();
        if (confirma)
        {
            var q = Enlace(email);
            (await Post("confirm-email", new { userId = q["userId"], code = q["code"] })).EnsureSuccessStatusCode();
        }
        return email;
    }

    /// <summary>A confirmed account granted the own-account scope before its first authenticated request.</summary>
    private async Task<string> CuentaConAlcanceAsync()
    {
        // The userId comes from the same confirmation link, still the last e-mail to this address.
        // The grant is posted with the admin's client.
        var email = await RegistraAsync();
        (await Post("alcances-usuario", new { IdUsuario = Enlace(email)["userId"], IdAlcance = ConstantesIdentity.Alcances.MiCuenta },
            await host.ClienteAsync())).EnsureSuccessStatusCode();
        return email;
    }

    [Fact]
    public async Task RegisterEscribeLaConfirmacionCuyoCodigoConfirmaElEmail()
    {
        var email = await RegistraAsync(confirma: false);
        var q = Enlace(email);

        // A code with an extra leading character must be refused with 401 and leave the e-mail
        // unconfirmed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("confirm-email", new { userId = q["userId"], code = "x" + q["code"] })).StatusCode);
        Assert.False(Usuario(email).EmailConfirmed);
        Assert.Equal(HttpStatusCode.OK, (await Post("confirm-email", new { userId = q["userId"], code = q["code"] })).StatusCode);
        Assert.True(Usuario(email).EmailConfirmed);
    }

    [Fact]
    public async Task RegisterConEmailVacioOPasswordDebilResponde400ConLosMotivos()
    {
        var vacio = await Post("register", new { email = "", password = Password, name = Nuevo() });
        var debil = await Post("register", new { email = Nuevo() + "@example.com", password = "abc", name = Nuevo() });

        // Both rejections come back as 400 with the reason in the body: "InvalidEmail" for the
        // empty address and the length rule for "abc".
        Assert.Equal(HttpStatusCode.BadRequest, vacio.StatusCode);
        Assert.Contains("InvalidEmail", await vacio.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, debil.StatusCode);
        Assert.Contains("at least 6 characters", await debil.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ResendConfirmEmailEscribeOtraConfirmacionQueConfirmaElEmail()
    {
        // The profile name contains "&" so the resent message can be checked for the name
        // HTML-encoded.
        var email = await RegistraAsync(confirma: false);
        (await (await host.ClienteAsync()).PutAsJsonAsync($"identity/perfiles/{Usuario(email).Profile!.Id}", new { ZonaHoraria = "UTC", Cultura = "es-ES", Nombre = "Ana & Luis" })).EnsureSuccessStatusCode();

        Assert.Equal(HttpStatusCode.OK, (await Post("resend-confirmation-email", new { email })).StatusCode);
        // Registration wrote the first message and the resend wrote the second; the link is read
        // from the newer one.
        Assert.Equal(2, Emails(email).Length);
        Assert.Contains("Hola Ana &amp; Luis,", Emails(email)[^1]);
        var q = Enlace(email);
        (await Post("confirm-email", new { userId = q["userId"], code = q["code"] })).EnsureSuccessStatusCode();
        Assert.True(Usuario(email).EmailConfirmed);
        // An unknown address gets the same answer.
        Assert.Equal(HttpStatusCode.OK, (await Post("resend-confirmation-email", new { email = Nuevo() + "@example.com" })).StatusCode);
    }

    [Fact]
    public async Task LoginDevuelveTokenYConPasswordErroneaResponde401()
    {
        var email = await RegistraAsync();

        var token = await Json(await Post("login", new { email, password = Password }));
        Assert.NotEmpty(token.GetProperty("accessToken").GetString()!);
        Assert.NotEmpty(token.GetProperty("refreshToken").GetString()!);
        Assert.True(token.GetProperty("expiresIn").GetInt64() > 0);
        // A wrong password and an unknown address both give the same 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("login", new { email, password = "Mala123!" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("login", new { email = Nuevo() + "@example.com", password = Password })).StatusCode);
    }

    [Fact]
    public async Task RefreshDevuelveUnTokenNuevoQueAutentica()
    {
        // A scoped account is needed because identity/info answers 403 without the scope.
        var email = await CuentaConAlcanceAsync();
        var login = await Json(await Post("login", new { email, password = Password }));

        var nuevo = await Json(await Post("refresh", new { refreshToken = login.GetProperty("refreshToken").GetString() }));
        var cliente = host.CreateClient();
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", nuevo.GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("identity/info")).StatusCode);
        // An unknown refresh token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("refresh", new { refreshToken = "x" })).StatusCode);
    }

    [Fact]
    public async Task ForgotPasswordEscribeLaRecuperacionCuyoCodigoCambiaLaPassword()
    {
        var email = await RegistraAsync();

        Assert.Equal(HttpStatusCode.OK, (await Post("forgot-password", new { email })).StatusCode);
        var q = Enlace(email);
        // The recovery link carries the address as well as the code.
        Assert.Equal(email, q["email"]);
        // A weak new password is refused with 400, and the same code still works right after it.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("reset-password", new { email, resetCode = q["code"], newPassword = "abc" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("reset-password", new { email, resetCode = q["code"], newPassword = "Nueva123!" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("login", new { email, password = Password })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("login", new { email, password = "Nueva123!" })).StatusCode);
    }

    [Fact]
    public async Task InfoLeeYCambiaLaCuentaYElEmailTrasConfirmarlo()
    {
        var email = await CuentaConAlcanceAsync();
        var cliente = await host.ClienteAsync(email, Password);
        string? Campo(JsonElement info, string nombre) => info.GetProperty(nombre).GetString();
        Assert.Equal(email, Campo(await Json(await cliente.GetAsync("identity/info")), "email"));

        var (nombre, nuevoEmail) = (Nuevo(), Nuevo() + "@example.com");
        // A new password without the old one is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("info", new { newPassword = "Otra123!" }, cliente)).StatusCode);
        var info = await Json(await Post("info", new { newUserName = nombre, newEmail = nuevoEmail, newPassword = "Otra123!", oldPassword = Password }, cliente));
        // The answer still shows the old e-mail, because the new address is pending until its link
        // is followed.
        Assert.Equal((nombre, email), (Campo(info, "userName"), Campo(info, "email")));

        // The new address applies once the link sent to it is followed.
        var q = Enlace(nuevoEmail);
        Assert.Equal(nuevoEmail, q["changedEmail"]);
        (await Post("confirm-email", new { userId = q["userId"], code = q["code"], changedEmail = q["changedEmail"] })).EnsureSuccessStatusCode();
        Assert.Equal(nuevoEmail, Campo(await Json(await cliente.GetAsync("identity/info")), "email"));
        Assert.Equal(HttpStatusCode.OK, (await Post("login", new { email = nuevoEmail, password = "Otra123!" })).StatusCode);
    }

    [Fact]
    public async Task TwoFactorSeHabilitaConElCodigoDelAutenticadorYLuegoLoginLoExige()
    {
        var email = await CuentaConAlcanceAsync();
        var cliente = await host.ClienteAsync(email, Password);
        // An empty body only reads the state, including the Base32 shared key that the
        // authenticator codes are computed from.
        var estado = await Json(await Post("two-factor", new { }, cliente));
        Assert.False(estado.GetProperty("isTwoFactorEnabled").GetBoolean());
        var totp = new Totp(Base32Encoding.ToBytes(estado.GetProperty("sharedKey").GetString()));

        Assert.Equal(HttpStatusCode.BadRequest, (await Post("two-factor", new { enable = true, twoFactorCode = "x" }, cliente)).StatusCode);
        // ComputeTotp gives the code for the current time step from the shared key, and a valid
        // code switches two-factor on.
        estado = await Json(await Post("two-factor", new { enable = true, twoFactorCode = totp.ComputeTotp() }, cliente));
        Assert.True(estado.GetProperty("isTwoFactorEnabled").GetBoolean());

        var sinCodigo = await Post("login", new { email, password = Password });
        Assert.Equal(HttpStatusCode.Unauthorized, sinCodigo.StatusCode);
        Assert.Contains("Se requiere el código de segundo factor.", await sinCodigo.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("login", new { email, password = Password, twoFactorCode = "x" })).StatusCode);
        // The count is expected at 1 after both failed attempts, so only the wrong code counts as
        // a failed access, not the missing one. The good code then resets the count to 0.
        Assert.Equal(1, Usuario(email).AccessFailedCount);
        Assert.Equal(HttpStatusCode.OK, (await Post("login", new { email, password = Password, twoFactorCode = totp.ComputeTotp() })).StatusCode);
        Assert.Equal(0, Usuario(email).AccessFailedCount);
        // A recovery code from the enable answer also completes a login in place of the
        // authenticator code.
        Assert.Equal(HttpStatusCode.OK, (await Post("login", new { email, password = Password,
            twoFactorRecoveryCode = estado.GetProperty("recoveryCodes")[0].GetString() })).StatusCode);
    }

    [Fact]
    public async Task TwoFactorRenuevaLosCodigosDeRecuperacionYLaClave()
    {
        var email = await CuentaConAlcanceAsync();
        var cliente = await host.ClienteAsync(email, Password);
        var totp = new Totp(Base32Encoding.ToBytes((await Json(await Post("two-factor", new { }, cliente))).GetProperty("sharedKey").GetString()));
        var codigos = (await Json(await Post("two-factor", new { enable = true, twoFactorCode = totp.ComputeTotp() }, cliente))).GetProperty("recoveryCodes");

        // Asking for new recovery codes gives a fresh set of ten, different from the first.
        var nuevos = (await Json(await Post("two-factor", new { enable = true, twoFactorCode = totp.ComputeTotp(), resetRecoveryCodes = true }, cliente))).GetProperty("recoveryCodes");
        Assert.Equal(10, nuevos.GetArrayLength());
        Assert.NotEqual(codigos.ToString(), nuevos.ToString());
        // Resetting the shared key needs a new enable with a code from the new key. After that,
        // codes computed from the old key fail at login.
        var totpNuevo = new Totp(Base32Encoding.ToBytes((await Json(await Post("two-factor", new { resetSharedKey = true }, cliente))).GetProperty("sharedKey").GetString()));
        (await Post("two-factor", new { enable = true, twoFactorCode = totpNuevo.ComputeTotp() }, cliente)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post("login", new { email, password = Password, twoFactorCode = totp.ComputeTotp() })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post("login", new { email, password = Password, twoFactorCode = totpNuevo.ComputeTotp() })).StatusCode);
    }

    [Fact]
    public async Task TwoFactorEInfoExigenElAlcanceDeLaCuenta()
    {
        // The account is confirmed but lacks the scope, so it is authenticated yet refused with
        // 403. A request with no token at all gives 401.
        var sinAlcance = await host.ClienteAsync(await RegistraAsync(), Password);

        Assert.Equal(HttpStatusCode.Forbidden, (await sinAlcance.GetAsync("identity/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("info", new { }, sinAlcance)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("two-factor", new { }, sinAlcance)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _anonimo.GetAsync("identity/info")).StatusCode);
    }

    [Fact]
    public async Task PostUsuarioEscribeLaBienvenida()
    {
        var email = Nuevo() + "@example.com";

        (await Post("usuarios", new { Nombre = Nuevo(), Email = email }, await host.ClienteAsync())).EnsureSuccessStatusCode();
        // Creating a user through the admin API writes exactly one e-mail to the new address, with
        // the welcome subject.
        Assert.Contains("Subject: Bienvenido", Assert.Single(Emails(email)));
    }
}
