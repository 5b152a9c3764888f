using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Inyecciones.Servicios;

namespace Dalrazo.Identity.Servicios.Seeders;

/// <summary>
/// Opciones para el Seeder de alcances.
/// </summary>
public class OpcionesSeederAlcances<TUsuario> : List<Alcance<TUsuario>> where TUsuario : Usuario<TUsuario> { }

/// <summary>
/// Seeder de alcances.
/// </summary>
/// <typeparam name="TUser">El tipo que representa un usuario.</typeparam>
public class SeederAlcances<TUser, TUsuario> : IProcesoDeArranqueEncolado
    where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
    

    private readonly RoleManager<Role<TUser>> _roleManager;
    private readonly IServicioScopes<TUser> _scopeManager;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly ILogger<SeederAlcances<TUser, TUsuario>> _logger;
    private readonly OpcionesSeederAlcances<TUsuario> _options;

    public SeederAlcances(
        RoleManager<Role<TUser>> roleManager,
        IServicioScopes<TUser> scopeManager,
        IHostEnvironment hostEnvironment,
        ILogger<SeederAlcances<TUser, TUsuario>> logger,
        IOptions<OpcionesSeederAlcances<TUsuario>> optionsAccessor)
    {
        _roleManager = roleManager;
        _scopeManager = scopeManager;
        _hostEnvironment = hostEnvironment;
        _logger = logger;
        _options = optionsAccessor.Value;
    }

    /// <summary>
    /// Creation happens only in Development; permission updates run in every environment for scopes
    /// that already exist.
    /// </summary>
    public async Task Procesar()
    {
        // Comprobación de si existe el entorno development
        if (_hostEnvironment.IsDevelopment())
        {
            // The first option with each id is used for creation.
            foreach (string alcanceId in _options.Select(alcance => alcance.Id).ToList())
            {
                //Comprobación de si no existe el alcance en la base de datos
                if (!await _scopeManager.ExistScopeAsync(alcanceId))
                {
                    //Si no existe, se crea con los datos del alcance
                    Alcance<TUsuario> s = _options.Where(alcance => alcance.Id == alcanceId).First();
                    // The scope service requires a description, so Descripcion is stored too.
                    try
                    {
                        await _scopeManager.CreateScopeAsync(new Scope<TUser>
                        {
                            Id = s.Id,
                            EntitySet = s.TipoEntidad,
                            Heritable = s.Heredable,
                            DisplayName = s.Nombre,
                            Description = s.Descripcion,
                            Permissions = s.Permisos
                        });
                    }
                    catch (Exception e)
                    {
                        //Si la creación sale mal se escribe en el logger
                        _logger.LogWarning(e, "Scope allocation creation failed: {0} : {1}", s.Id, s.Nombre);
                    }
                }
            }
        }

        // Reverse order; a scope absent in production is only logged.
        foreach (string alcanceId in _options.Select(alcance => alcance.Id).Reverse().ToList())
        {
            //Se actualizan todos los permisos de los alcances existentes.

            if (await _scopeManager.ExistScopeAsync(alcanceId))
            {
                Scope<TUser> scope = (await _scopeManager.GetScopeAsync(alcanceId))!;
                // FirstOrDefault with null Permisos throws.
                scope.Permissions = _options.Where(alcance => alcance.Id == scope.Id).FirstOrDefault()!.Permisos!;
                try
                {
                    await _scopeManager.UpdateScopeAsync(scope);
                }
                catch (Exception e)
                {
                    // The failure is logged and the remaining scopes are still processed.
                    _logger.LogWarning(e, "Scope edition failed: {0} : {1}", scope.Id, scope.DisplayName);
                }
            }
            else
            {
                _logger.LogWarning("Scope not found: {0}", alcanceId);
            }
        }
    }
}
