using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;
using System.Diagnostics.CodeAnalysis;

namespace Dalrazo.Identity.CasosDeUso;

/// <inheritdoc/>
public class CasosDeUsoRolesUsuario<TUsuario, TUser> : ICasosDeUsoRolesUsuario<TUsuario>, ILoggable
    where TUsuario : Usuario<TUsuario>
    where TUser : User<TUser>, new()
{
    private readonly IMapper _mapper;
    private readonly IServicioUserRoles<TUser> _servicioUserRoles;
    private readonly IServicioRoles<TUser> _servicioRoles;
    private readonly IServicioLogs _logs;

    /// <summary>
    /// Constructor simple de la clase <see cref="CasosDeUsoRolesUsuario{TUsuario, TUser}"/>.
    /// </summary>
    /// <param name="logs">El servicio de logs de la aplicación.</param>
    /// <param name="mapper">El mapper de entidades de Automapper.</param>
    /// <param name="servicioUserRoles">El servicio del manejo de rolesUsuario.</param>
    /// <param name="servicioRoles">El servicio del manejo de roles.</param>
    public CasosDeUsoRolesUsuario(
        IServicioLogs logs,
        IMapper mapper,
        IServicioUserRoles<TUser> servicioUserRoles,
        IServicioRoles<TUser> servicioRoles)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _servicioUserRoles = servicioUserRoles ?? throw new ArgumentNullException(nameof(servicioUserRoles));
        // Unlike the other dependencies, this one is not null-checked, so a null here only fails
        // later, when PostRolUsuarioAsync looks up the role.
        _servicioRoles = servicioRoles;
    }

    /// <summary>
    /// Propiedad que funciona como punto de acceso al servicio de logs centralizado.
    /// </summary>
    public IServicioLogs Logs => _logs;

    ///<inheritdoc/>
    public Task<IQueryable<RolUsuario<TUsuario>>> GetRolesUsuarioAsync(
        ODataQueryOptions<RolUsuario<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // This is the same projection pattern as the role listing, but applied to
                // user-role assignments.
                return await _servicioUserRoles.GetUserRoles()
                    .ApplyQueryAsync<RolUsuario<TUsuario>, UserRole<TUser>>(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task<RolUsuario<TUsuario>> PostRolUsuarioAsync(
        RolUsuario<TUsuario> rolUsuario,
        ODataQueryOptions<RolUsuario<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // The basic field checks run first, so the role lookup always gets a non-empty
                // IdRol.
                ValidaModelo(rolUsuario);
                // The referenced role is loaded so the assignment's entity can be checked against
                // it; an unknown role fails here through the service.
                var rol = await _servicioRoles.GetRoleAsync(rolUsuario.IdRol, cancellationToken).ConfigureAwait(false);
                // An assignment follows its role's scope. A role with no entity type must have no
                // IdEntidad, a typed role needs one, and a role with a fixed entity id requires
                // that exact id. For example, a role with EntitySet "Proyecto" and EntityId "7"
                // accepts only IdEntidad "7".
                ValidaModelo(rolUsuario, rol);
                var data = new UserRole<TUser>
                {
                    RoleId = rolUsuario.IdRol,
                    UserId = rolUsuario.IdUsuario,
                    EntityId = rolUsuario.IdEntidad
                };
                // Any duplicate assignment is detected by the service, and it arrives wrapped in
                // an ExcepcionDeValidacion that TratarExcepcion turns into
                // ExcepcionModeloYaExiste.
                data = await _servicioUserRoles.CreateUserRoleAsync(data, cancellationToken).ConfigureAwait(false);
                var resultado = await data
                    .ApplyQueryAsync<UserRole<TUser>, RolUsuario<TUsuario>>(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
                ValidaExistencia(resultado);
                return resultado;
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task DeleteRolUsuarioAsync(
        string id,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                ValidaId(id);
                // Here the id refers to the assignment itself, not to the role or the user.
                await _servicioUserRoles.RemoveUserRoleAsync(id, cancellationToken);
            },
            TratarExcepcion);

    /// <summary>
    /// Trata la exception que se recibe del servicio de Identity.
    /// </summary>
    /// <param name="exception">La exception.</param>
    /// <returns>La exception tratada.</returns>
    private Exception TratarExcepcion(Exception exception) =>
        exception switch
        {
            ExcepcionDeModelo => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeValidacion ev when ev.InnerException is ExcepcionModeloNoValido e =>
                this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoValido(e.Errores, exception)),
            ExcepcionDeValidacion ev when ev.InnerException is ExcepcionModeloNoExiste =>
                this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloNoExiste(exception)),
            ExcepcionDeValidacion ev when ev.InnerException is ExcepcionModeloYaExiste =>
                this.CreaYRegistraExcepcionDeValidacion(new ExcepcionModeloYaExiste(exception)),
            ExcepcionDeValidacion => this.CreaYRegistraExcepcionDeValidacion(exception),
            ExcepcionDeServicio => this.CreaYRegistraExcepcionDeDependencia(exception),
            ExcepcionDeDependencia => this.CreaYRegistraExcepcionDeDependencia(exception),
            _ => this.CreaYRegistraExcepcionDeServicio(exception),
        };

    /// <summary>
    /// Valida el rol de usuario dato.
    /// </summary>
    /// <param name="rolUsuario">El rolUsuario a validar.</param>
    /// <exception cref="ExcepcionModeloNoValido">Cuando el rol no es válido.</exception>
    private void ValidaModelo([NotNull] RolUsuario<TUsuario> rolUsuario)
    {
        var errores = new ModelStateDictionary();

        if (rolUsuario == null)
        {
            errores.AddModelError(string.Empty, "El rol no puede ser nulo.");
            throw new ExcepcionModeloNoValido(errores);
        }

        if (string.IsNullOrWhiteSpace(rolUsuario.IdUsuario))
        {
            errores.AddModelError(nameof(rolUsuario.IdUsuario), $"IdUsuario no puede ser vacío.");
        }

        if (string.IsNullOrWhiteSpace(rolUsuario.IdRol))
        {
            errores.AddModelError(nameof(rolUsuario.IdRol), $"IdRol no puede ser vacío.");
        }

        if (errores.Count > 0)
        {
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Valida el rol de usuario dato con el rol real.
    /// </summary>
    /// <param name="rolUsuario">El rolUsuario a validar.</param>
    /// <param name="rol">El rol a validar.</param>
    /// <exception cref="ExcepcionModeloNoValido">Cuando el rolusuario no es válido.</exception>
    private void ValidaModelo(RolUsuario<TUsuario> rolUsuario, Role<TUser> rol)
    {
        var errores = new ModelStateDictionary();

        // These checks use IsNullOrEmpty rather than IsNullOrWhiteSpace, so a whitespace EntitySet
        // still counts as a typed role.
        if (string.IsNullOrEmpty(rol.EntitySet) && !string.IsNullOrEmpty(rolUsuario.IdEntidad))
        {
            errores.AddModelError(nameof(rolUsuario.IdEntidad), $"IdEntidad debe ser vacío.");
        }

        if (!string.IsNullOrEmpty(rol.EntitySet) && string.IsNullOrEmpty(rolUsuario.IdEntidad))
        {
            errores.AddModelError(nameof(rolUsuario.IdEntidad), $"IdEntidad no puede ser vacío.");
        }

        // The comparison is exact and case-sensitive, and it also fires when IdEntidad is empty,
        // so one input can record two errors under the same key.
        if (!string.IsNullOrEmpty(rol.EntityId) && rolUsuario.IdEntidad != rol.EntityId)
        {
            errores.AddModelError(nameof(rolUsuario.IdEntidad), $"IdEntidad no puede ser diferente a la del rol.");
        }

        if (errores.Count > 0)
        {
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Valida el id del rol de usuario dato.
    /// </summary>
    /// <param name="id">El id del rol a validar.</param>
    /// <exception cref="ExcepcionModeloNoValido">Cuando el id no es válido.</exception>
    private void ValidaId([NotNull] string? id)
    {
        var errores = new ModelStateDictionary();

        if (id == null)
        {
            errores.AddModelError(string.Empty, "El id no puede ser nulo.");
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Valida la existencia del rol.
    /// </summary>
    /// <param name="rolUsuario">El rol a validar.</param>
    /// <exception cref="ExcepcionModeloNoExiste">Cuando el rol no existe.</exception>
    private void ValidaExistencia([NotNull] RolUsuario<TUsuario>? rolUsuario)
    {
        if (rolUsuario == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
