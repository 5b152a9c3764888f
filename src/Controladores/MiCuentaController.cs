/*
 * Serves the endpoints a user calls on their own account: registration, login with an optional
 * second factor, token refresh, confirmation and change of email, password recovery, authenticator
 * setup and profile edits. Users are read and changed through UserManager and SignInManager, while
 * creation and each email sent here go through the library's user and email services. Confirmed
 * email changes and user-name changes are announced through the internal event broker. CreaToken
 * issues access and refresh tokens with the bearer scheme's protectors, and Refresh reads them
 * back with the same scheme's options.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.Annotations;
using Dalrazo.Eventos;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Eventos;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Recursos;
using Dalrazo.Identity.Servicios;
using Dalrazo.Identity.Servicios.Dominio;

namespace Dalrazo.Identity.Controladores;

/// <summary>
/// Controlador de la cuenta del propio usuario: registro, autenticación, confirmación de email,
/// recuperación de contraseña, segundo factor e información básica.
/// </summary>
/// <typeparam name="TUser">Tipo del usuario de dominio</typeparam>
[ApiController]
public class MiCuentaController<TUser> : ControllerBase where TUser : User<TUser>, new()
{
    private readonly UserManager<TUser> _userManager;
    private readonly SignInManager<TUser> _signInManager;
    private readonly IServicioUsers<TUser> _servicioUsers;
    private readonly IServicioEmails<TUser> _servicioEmails;
    /// <summary>
    /// Options are looked up by the bearer scheme name on each use, so the protectors and
    /// expirations are the ones configured for that scheme.
    /// </summary>
    private readonly IOptionsMonitor<BearerTokenOptions> _opcionesToken;
    private readonly IBrokerEventosInternos _eventos;

    /// <summary>
    /// Constructor del controlador.
    /// </summary>
    public MiCuentaController(UserManager<TUser> userManager, SignInManager<TUser> signInManager,
        IServicioUsers<TUser> servicioUsers, IServicioEmails<TUser> servicioEmails,
        IOptionsMonitor<BearerTokenOptions> opcionesToken, IBrokerEventosInternos eventos)
    {
        // A null dependency fails when the controller is built rather than partway through a
        // request.
        _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
        _signInManager = signInManager ?? throw new ArgumentNullException(nameof(signInManager));
        _servicioUsers = servicioUsers ?? throw new ArgumentNullException(nameof(servicioUsers));
        _servicioEmails = servicioEmails ?? throw new ArgumentNullException(nameof(servicioEmails));
        _opcionesToken = opcionesToken ?? throw new ArgumentNullException(nameof(opcionesToken));
        _eventos = eventos ?? throw new ArgumentNullException(nameof(eventos));
    }

    /// <summary>
    /// Registra un usuario y le envía el email de confirmación.
    /// </summary>
    [HttpPost("identity/register", Name = "Register")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Registro", "Registra un nuevo usuario")]
    public async Task<ActionResult> Register([FromBody] RegisterRequest request, CancellationToken cancellationToken)
    {
        // A null, empty or malformed address is refused before any user is created, and the answer
        // is the describer's InvalidEmail error under its code.
        if (string.IsNullOrEmpty(request.Email) || !new EmailAddressAttribute().IsValid(request.Email))
        {
            return ProblemaDeValidacion(_userManager.ErrorDescriber.InvalidEmail(request.Email));
        }

        // The profile and the user-created event come from the user service.
        TUser user = await _servicioUsers.CreateUserAsync(new TUser { UserName = request.Name, Email = request.Email },
            request.Password, cancellationToken);
        // A null new address asks for confirmation of the address just registered; the response is
        // Ok once the email service returns.
        await _servicioEmails.EnviaConfirmacionDeEmailAsync(user, null, cancellationToken);
        return Ok();
    }

    /// <summary>
    /// Autentica al usuario y devuelve su token de acceso.
    /// </summary>
    [HttpPost("identity/login", Name = "Login")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Login", "Autentica al usuario")]
    public async Task<ActionResult<AccessTokenResponse>> Login([FromBody] LoginRequest request)
    {
        // An unknown address gets the same "Failed" text and 401 as a wrong password, so the
        // answer does not reveal whether the account exists.
        TUser? user = await _userManager.FindByEmailAsync(request.Email);
        if (user == null)
        {
            return Problem(Microsoft.AspNetCore.Identity.SignInResult.Failed.ToString(), statusCode: StatusCodes.Status401Unauthorized);
        }

        // With lockoutOnFailure each wrong password counts toward lockout, and a locked-out
        // account is refused before its password is checked.
        var resultado = await _signInManager.CheckPasswordSignInAsync(user, request.Password, lockoutOnFailure: true);
        // The second factor is asked for only after the password is right and only for users who
        // enabled it; when both codes are sent, the authenticator code is used.
        if (resultado.Succeeded && await _userManager.GetTwoFactorEnabledAsync(user))
        {
            bool valido;
            if (!string.IsNullOrEmpty(request.TwoFactorCode))
            {
                valido = await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, request.TwoFactorCode);
            }
            else if (!string.IsNullOrEmpty(request.TwoFactorRecoveryCode))
            {
                valido = (await _userManager.RedeemTwoFactorRecoveryCodeAsync(user, request.TwoFactorRecoveryCode)).Succeeded;
            }
            else
            {
                // A right password sent without any code gets 401 RequiresTwoFactor, so the client
                // can ask for the code and post the login again.
                return Problem(IdentityResource.RequiresTwoFactor, statusCode: StatusCodes.Status401Unauthorized);
            }

            if (!valido)
            {
                // A wrong second factor counts as a failed access and feeds the same lockout as
                // wrong passwords.
                await _userManager.AccessFailedAsync(user);
                return Problem(IdentityResource.InvalidTwoFactorCode, statusCode: StatusCodes.Status401Unauthorized);
            }
            // The password check leaves the failed attempts of a two-factor user until the second factor passes.
            await _userManager.ResetAccessFailedCountAsync(user);
        }

        // The 401 detail is the result's text, such as "Lockedout", "NotAllowed" or "Failed", so
        // the caller can tell a lockout from a bad password.
        if (!resultado.Succeeded)
        {
            return Problem(resultado.ToString(), statusCode: StatusCodes.Status401Unauthorized);
        }

        // The principal is built from the stored user, so the token carries the user's current
        // claims.
        return Ok(CreaToken(await _signInManager.CreateUserPrincipalAsync(user)));
    }

    /// <summary>
    /// Devuelve un nuevo token de acceso a partir del token de refresco.
    /// </summary>
    [HttpPost("identity/refresh", Name = "Refresh")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Refresco", "Refresca el token de acceso")]
    public async Task<ActionResult<AccessTokenResponse>> Refresh([FromBody] RefreshRequest request)
    {
        // Unprotect gives null for a token it cannot read, and the check below refuses that like
        // an expired ticket.
        var ticket = _opcionesToken.Get(IdentityConstants.BearerScheme).RefreshTokenProtector.Unprotect(request.RefreshToken);

        // An expired ticket, or one whose security stamp no longer matches the user, is refused.
        if (ticket?.Properties?.ExpiresUtc is not { } expira || TimeProvider.System.GetUtcNow() >= expira ||
            await _signInManager.ValidateSecurityStampAsync(ticket.Principal) is not TUser user)
        {
            return Unauthorized();
        }

        // Rebuilding the principal from the user puts claim changes made since the last token into
        // the new pair, and a new refresh token is issued as well.
        return Ok(CreaToken(await _signInManager.CreateUserPrincipalAsync(user)));
    }

    /// <summary>
    /// Confirma el email del usuario, o el cambio de email, con el código enviado por email.
    /// </summary>
    [HttpPost("identity/confirm-email", Name = "ConfirmEmail")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Confirmación de email", "Confirma el email del usuario")]
    public async Task<ActionResult> ConfirmEmail([FromBody] ConfirmEmailRequest request)
    {
        // An unknown user id and each later failure answer a bare 401, so the caller cannot tell
        // which step failed.
        TUser? user = await _userManager.FindByIdAsync(request.UserId);
        if (user == null)
        {
            return Unauthorized();
        }

        string code;
        try
        {
            // The code travels Base64Url-encoded; a malformed one throws FormatException and also
            // ends as 401.
            code = Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(request.Code));
        }
        catch (FormatException)
        {
            return Unauthorized();
        }

        // With ChangedEmail the code confirms the switch to that address, leaving it confirmed;
        // without it the current address is confirmed.
        IdentityResult resultado = string.IsNullOrEmpty(request.ChangedEmail)
            ? await _userManager.ConfirmEmailAsync(user, code)
            : await _userManager.ChangeEmailAsync(user, request.ChangedEmail, code);

        if (!resultado.Succeeded)
        {
            return Unauthorized();
        }

        // The event is raised only after the change has been stored, for both a confirmation and
        // an address change.
        await _eventos.PublishAsync(new EventoUserUpdated { Id = user.Id });
        return Ok();
    }

    /// <summary>
    /// Reenvía el email de confirmación. Responde igual exista o no la cuenta.
    /// </summary>
    [HttpPost("identity/resend-confirmation-email", Name = "ResendConfirmEmail")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Reenvío de confirmación", "Reenvía el email de confirmación")]
    public async Task<ActionResult> ResendConfirmEmail([FromBody] ResendConfirmationEmailRequest request, CancellationToken cancellationToken)
    {
        // Unlike ForgotPassword, the account's confirmation state is not checked before sending.
        if (await _userManager.FindByEmailAsync(request.Email) is { } user)
        {
            await _servicioEmails.EnviaConfirmacionDeEmailAsync(user, null, cancellationToken);
        }

        return Ok();
    }

    /// <summary>
    /// Envía el email de recuperación de contraseña. Responde igual exista o no la cuenta.
    /// </summary>
    [HttpPost("identity/forgot-password", Name = "ForgotPassword")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Recuperación de contraseña", "Envía el email de recuperación de contraseña")]
    public async Task<ActionResult> ForgotPassword([FromBody] ForgotPasswordRequest request, CancellationToken cancellationToken)
    {
        TUser? user = await _userManager.FindByEmailAsync(request.Email);
        // Only confirmed addresses get the recovery email, so this endpoint sends no reset link to
        // an address whose ownership was not proved.
        if (user != null && await _userManager.IsEmailConfirmedAsync(user))
        {
            await _servicioEmails.EnviaRecuperacionDePasswordAsync(user, cancellationToken);
        }

        return Ok();
    }

    /// <summary>
    /// Cambia la contraseña con el código de recuperación enviado por email.
    /// </summary>
    [HttpPost("identity/reset-password", Name = "ResetPassword")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Cambio de contraseña", "Cambia la contraseña con el código de recuperación")]
    public async Task<ActionResult> ResetPassword([FromBody] ResetPasswordRequest request)
    {
        TUser? user = await _userManager.FindByEmailAsync(request.Email);
        if (user == null || !await _userManager.IsEmailConfirmedAsync(user))
        {
            // Same answer as a wrong code, so the address is not disclosed.
            return ProblemaDeValidacion(_userManager.ErrorDescriber.InvalidToken());
        }

        IdentityResult resultado;
        try
        {
            // The code is decoded as in ConfirmEmail before UserManager checks it and applies the
            // new password, whose validators may add their own errors to the result.
            resultado = await _userManager.ResetPasswordAsync(user,
                Encoding.UTF8.GetString(WebEncoders.Base64UrlDecode(request.ResetCode)), request.NewPassword);
        }
        catch (FormatException)
        {
            // A code that is not valid Base64Url gives the same InvalidToken error as a wrong
            // code.
            resultado = IdentityResult.Failed(_userManager.ErrorDescriber.InvalidToken());
        }

        // Every error is listed, so a new password that is too weak returns each failed rule under
        // its own code.
        return resultado.Succeeded ? Ok() : ProblemaDeValidacion([.. resultado.Errors]);
    }

    /// <summary>
    /// Gestiona el segundo factor de autenticación del propio usuario.
    /// </summary>
    [HttpPost("identity/two-factor", Name = "TwoFactor")]
    [Permiso(ConstantesIdentity.Permisos.MiCuentaTwoFactor)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Segundo factor", "Gestiona el segundo factor de autenticación")]
    public async Task<ActionResult<TwoFactorResponse>> TwoFactor([FromBody] TwoFactorRequest request)
    {
        // The user comes from the authenticated principal, and a token whose user no longer exists
        // gets 404.
        if (await _userManager.GetUserAsync(User) is not { } user)
        {
            return NotFound();
        }

        // Enabling needs a valid code from the current key, and it cannot be combined with a key
        // reset, which would replace the key that code came from.
        if (request.Enable == true)
        {
            if (request.ResetSharedKey)
            {
                return ProblemaDeValidacion(nameof(IdentityResource.CannotResetSharedKeyAndEnable), IdentityResource.CannotResetSharedKeyAndEnable);
            }
            if (string.IsNullOrEmpty(request.TwoFactorCode))
            {
                return ProblemaDeValidacion(nameof(IdentityResource.RequiresTwoFactor), IdentityResource.RequiresTwoFactor);
            }
            if (!await _userManager.VerifyTwoFactorTokenAsync(user, _userManager.Options.Tokens.AuthenticatorTokenProvider, request.TwoFactorCode))
            {
                return ProblemaDeValidacion(nameof(IdentityResource.InvalidTwoFactorCode), IdentityResource.InvalidTwoFactorCode);
            }
            await _userManager.SetTwoFactorEnabledAsync(user, true);
        }
        else if (request.Enable == false || request.ResetSharedKey)
        {
            // A null Enable changes nothing unless the key is reset, and a reset always disables
            // the second factor, so the user must enable it again with a code from the new key.
            await _userManager.SetTwoFactorEnabledAsync(user, false);
        }

        if (request.ResetSharedKey)
        {
            await _userManager.ResetAuthenticatorKeyAsync(user);
        }

        string[]? codigos = null;
        // New codes are made on request, or when enabling with none left; enabling again while
        // codes are still stored keeps them.
        if (request.ResetRecoveryCodes || (request.Enable == true && await _userManager.CountRecoveryCodesAsync(user) == 0))
        {
            // Ten codes are generated, and this response is the only place they are returned;
            // later calls report just how many remain.
            codigos = (await _userManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 10))?.ToArray();
        }

        string? clave = await _userManager.GetAuthenticatorKeyAsync(user);
        // A user without a key gets one here, so a first call with an empty request returns a key
        // to load into the authenticator before enabling. For example, {} gives the new key, no
        // codes, RecoveryCodesLeft 0 and IsTwoFactorEnabled false; then {Enable: true,
        // TwoFactorCode} gives 10 codes and true.
        if (string.IsNullOrEmpty(clave))
        {
            await _userManager.ResetAuthenticatorKeyAsync(user);
            clave = await _userManager.GetAuthenticatorKeyAsync(user);
        }

        return Ok(new TwoFactorResponse
        {
            SharedKey = clave!,
            RecoveryCodes = codigos,
            RecoveryCodesLeft = codigos?.Length ?? await _userManager.CountRecoveryCodesAsync(user),
            IsTwoFactorEnabled = await _userManager.GetTwoFactorEnabledAsync(user),
        });
    }

    /// <summary>
    /// Obtiene la información básica de la cuenta del propio usuario.
    /// </summary>
    [HttpGet("identity/info", Name = "GetInfo")]
    [Permiso(ConstantesIdentity.Permisos.MiCuentaInfoView)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Información de la cuenta", "Obtiene la información de la cuenta")]
    public async Task<ActionResult> GetInfo()
    {
        // This returns the same projection as PostInfo, read from the stored user.
        if (await _userManager.GetUserAsync(User) is not { } user)
        {
            return NotFound();
        }

        return Ok(Info(user));
    }

    /// <summary>
    /// Cambia el nombre, el email (previa confirmación) o la contraseña del propio usuario.
    /// </summary>
    [HttpPost("identity/info", Name = "PostInfo")]
    [Permiso(ConstantesIdentity.Permisos.MiCuentaInfoEdit)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [SwaggerOperation("Edición de la cuenta", "Cambia la información de la cuenta")]
    public async Task<ActionResult> PostInfo([FromBody] InfoRequest request, CancellationToken cancellationToken)
    {
        if (await _userManager.GetUserAsync(User) is not { } user)
        {
            return NotFound();
        }

        // The new email is validated before anything is changed, so a bad address leaves the
        // password and name untouched.
        if (!string.IsNullOrEmpty(request.NewEmail) && !new EmailAddressAttribute().IsValid(request.NewEmail))
        {
            return ProblemaDeValidacion(_userManager.ErrorDescriber.InvalidEmail(request.NewEmail));
        }

        // Changes run in the order password, name, email, and each is saved on its own: if the
        // name change fails after a password change, the new password stays.
        if (!string.IsNullOrEmpty(request.NewPassword))
        {
            if (string.IsNullOrEmpty(request.OldPassword))
            {
                return ProblemaDeValidacion(nameof(IdentityResource.OldPasswordRequired), IdentityResource.OldPasswordRequired);
            }
            // ChangePasswordAsync checks the old password and updates the security stamp, so
            // refresh tokens issued earlier then fail in Refresh.
            var cambio = await _userManager.ChangePasswordAsync(user, request.OldPassword, request.NewPassword);
            if (!cambio.Succeeded)
            {
                return ProblemaDeValidacion([.. cambio.Errors]);
            }
        }

        if (!string.IsNullOrEmpty(request.NewUserName) && request.NewUserName != user.UserName)
        {
            // Renaming also updates the security stamp, and the event is raised only when the name
            // really changed.
            var cambio = await _userManager.SetUserNameAsync(user, request.NewUserName);
            if (!cambio.Succeeded)
            {
                return ProblemaDeValidacion([.. cambio.Errors]);
            }
            await _eventos.PublishAsync(new EventoUserUpdated { Id = user.Id });
        }

        // The new address is applied only once confirmed through the link sent to it.
        if (!string.IsNullOrEmpty(request.NewEmail) && request.NewEmail != user.Email)
        {
            // The response built below still shows the old address, since the change waits for
            // ConfirmEmail.
            await _servicioEmails.EnviaConfirmacionDeEmailAsync(user, request.NewEmail, cancellationToken);
        }

        return Ok(Info(user));
    }

    /// <summary>
    /// This anonymous projection is what GetInfo and PostInfo return; it holds no id and no token.
    /// </summary>
    private static object Info(TUser user) => new { user.UserName, user.Email, IsEmailConfirmed = user.EmailConfirmed };

    /// <summary>
    /// Crea los tokens de acceso y de refresco con los protectores del esquema bearer.
    /// </summary>
    private AccessTokenResponse CreaToken(ClaimsPrincipal principal)
    {
        // Both tokens share one principal and one timestamp. For example, a bearer expiration of
        // one hour gives ExpiresIn 3600 and an access token that expires one hour from now, while
        // the refresh token expires after RefreshTokenExpiration.
        var opciones = _opcionesToken.Get(IdentityConstants.BearerScheme);
        var ahora = TimeProvider.System.GetUtcNow();

        // The access token matches the bearer scheme registered in Program, and the refresh token
        // is read back by Refresh through the same scheme's RefreshTokenProtector.
        return new AccessTokenResponse
        {
            AccessToken = opciones.BearerTokenProtector.Protect(new AuthenticationTicket(principal,
                new AuthenticationProperties { ExpiresUtc = ahora + opciones.BearerTokenExpiration }, $"{IdentityConstants.BearerScheme}:AccessToken")),
            ExpiresIn = (long)opciones.BearerTokenExpiration.TotalSeconds,
            RefreshToken = opciones.RefreshTokenProtector.Protect(new AuthenticationTicket(principal,
                new AuthenticationProperties { ExpiresUtc = ahora + opciones.RefreshTokenExpiration }, $"{IdentityConstants.BearerScheme}:RefreshToken")),
        };
    }

    /// <summary>
    /// Each error goes under its Code as the key, so errors that share a code are grouped, and
    /// ValidationProblem answers 400 with those entries.
    /// </summary>
    private ActionResult ProblemaDeValidacion(params IdentityError[] errores)
    {
        var estado = new Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary();
        foreach (var error in errores)
        {
            estado.AddModelError(error.Code, error.Description);
        }
        return ValidationProblem(estado);
    }

    /// <summary>
    /// Wraps a resource message as an IdentityError, so the controller's own checks reach the
    /// client in the same shape as UserManager failures.
    /// </summary>
    private ActionResult ProblemaDeValidacion(string codigo, string descripcion)
        => ProblemaDeValidacion(new IdentityError { Code = codigo, Description = descripcion });
}
