using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Inyecciones.Servicios;

namespace Dalrazo.Identity.Servicios.Seeders;

/// <summary>
/// Opciones para el Seeder del rol superadministrador.
/// </summary>
public class OpcionesSeederSuperAdmin
{
    /// <summary>
    /// All three values are required at runtime by the user seeder; null throws there.
    /// </summary>
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? Nombre { get; set; }
}

/// <summary>
/// Seeder del rol superadministrador
/// </summary>
/// <typeparam name="TUser">El tipo que representa un usuario.</typeparam>
public class SeederRolSuperAdmin<TUser> : IProcesoDeArranqueEncolado
    where TUser : User<TUser>
{
    private readonly RoleManager<Role<TUser>> _roleManager;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly ILogger<SeederRolSuperAdmin<TUser>> _logger;
    private readonly OpcionesSeederSuperAdmin _options;

    public SeederRolSuperAdmin(
        RoleManager<Role<TUser>> roleManager,
        IHostEnvironment hostEnvironment,
        ILogger<SeederRolSuperAdmin<TUser>> logger,
        IOptions<OpcionesSeederSuperAdmin> optionsAccessor)
    {
        _roleManager = roleManager;
        _hostEnvironment = hostEnvironment;
        _logger = logger;
        _options = optionsAccessor.Value;
    }

    /// <summary>
    /// Idempotent: it checks by name and then by id before creating the super-admin role.
    /// </summary>
    public async Task Procesar()
    {
        //Se comprueba si el rol superAdmin no existe
        if (await _roleManager!.FindByNameAsync(ConstantesIdentity.Roles.SuperAdmin) == null)
        {
            var role = await _roleManager.FindByIdAsync(ConstantesIdentity.Roles.SuperAdmin);
            if (role == null)
            {
                // The id and name are both ConstantesIdentity.Roles.SuperAdmin, which the entity filters compare against.
                role = new Role<TUser>() { Id = ConstantesIdentity.Roles.SuperAdmin, Name = ConstantesIdentity.Roles.SuperAdmin };

                //Se crea el rol
                var result = await _roleManager.CreateAsync(role);
                if (!result.Succeeded)
                {
                    //Si la creación sale mal se escribe en el logger
                    _logger.LogWarning("SuperAdmin role creation failed: {0} : {1}", role.Id, role.Name);
                    foreach (var error in result.Errors)
                    {
                        _logger.LogWarning(error.Description);
                    }
                }
                else
                {
                    Console.WriteLine("El rol superadministrador se ha generado correctamente");
                }
            }
        }
        else
        {
            // When the role is found by id only, no message is printed.
            Console.WriteLine("El rol superadministrador ya existe");
        }
    }
}
