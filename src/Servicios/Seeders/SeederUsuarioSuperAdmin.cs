/*
 * Creates the super-admin user at start-up when no user has the configured e-mail, with a private
 * profile, and then assigns it the role named by ConstantesIdentity.Roles.SuperAdmin. Failures of
 * either step are logged as warnings, not thrown. An existing user is left untouched, so the
 * password and role are not applied again.
 */
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Inyecciones.Servicios;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Identity;

namespace Dalrazo.Identity.Servicios.Seeders;

/// <summary>
/// Seeder del usuario superadministrador
/// </summary>
/// <typeparam name="TUser">El tipo que representa un usuario.</typeparam>
public class SeederUsuarioSuperAdmin<TUser> : IProcesoDeArranqueEncolado
    where TUser : User<TUser>, new()
{
    private readonly UserManager<TUser> _userManager;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly ILogger<SeederUsuarioSuperAdmin<TUser>> _logger;
    private readonly OpcionesSeederSuperAdmin _options;


    public SeederUsuarioSuperAdmin(
        UserManager<TUser> userManager,
        IHostEnvironment hostEnvironment,
        ILogger<SeederUsuarioSuperAdmin<TUser>> logger,
        IOptions<OpcionesSeederSuperAdmin> optionsAccessor
    )
    {
        _userManager = userManager;
        _hostEnvironment = hostEnvironment;
        _logger = logger;
        _options = optionsAccessor.Value;

    }

    /// <summary>
    /// Email, Nombre and Password are dereferenced with the null-forgiving operator, so each must
    /// be configured; for example, a null Nombre throws NullReferenceException at ToUpper.
    /// </summary>
    public async Task Procesar()
    {
        //Comprobación de que no existe el usuario superadministrador
        TUser? user = await _userManager.FindByEmailAsync(_options.Email!);

        if (user == null)
        {
            // UserManager.CreateAsync recomputes both normalized values through the configured
            // normalizer, so the upper-cased ones set here are replaced.
            user = new TUser()
            {
                UserName = _options.Nombre,
                NormalizedUserName = _options.Nombre!.ToUpper(),
                Email = _options.Email,
                NormalizedEmail = _options.Email!.ToUpper(),
                PhoneNumber = null,
            };
            // The profile copies the Id the new user has right after construction and is attached
            // through Profile.
            user.Profile = new UserProfile<TUser> { UserId = user.Id, PublicProfile = false };

            // CreateAsync hashes the password and runs the password and user validators, including
            // the unique e-mail rule; any failure goes to the warning branch.
            var identityResult = await _userManager.CreateAsync(user, _options.Password!);
            if (!identityResult.Succeeded)
            {
                //Se escribe en el logger que no se ha podido crear el usuario
                _logger.LogWarning("SuperAdmin user creation failed: {0} : {1}", user.Id, user.UserName);
                foreach (var error in identityResult.Errors)
                {
                    _logger.LogWarning(error.Description);
                }
            }
            else
            {
                //Se asocía el rol usuario al usuario superadministrador
                identityResult = await _userManager.AddToRoleAsync(user, ConstantesIdentity.Roles.SuperAdmin);
                // If assignment fails the user stays created without the role, and the next start
                // finds it by e-mail and skips both steps.
                if (!identityResult.Succeeded)
                {
                    _logger.LogWarning("SuperAdmin user add to role failed: {0} role to user {1} : {2}", ConstantesIdentity.Roles.SuperAdmin, user.Id, user.UserName);
                    foreach (var error in identityResult.Errors)
                    {
                        _logger.LogWarning(error.Description);
                    }
                }
            }
        }
        else
        {
            //Se muestra que el usuario ya existe
            Console.WriteLine("El usuario superadministrador ya existe");
        }
    }
}
