/*
 * Carries out list, read, create, update and delete of roles. Each public method runs its body
 * through TryCatchAsync, with TratarExcepcion as the handler for failures. The body validates its
 * input, calls the role service, and turns Role<TUser> entities into Rol<TUsuario> values through
 * the mapper and any OData query options. Invalid input is collected in a ModelStateDictionary and
 * thrown as ExcepcionModeloNoValido, and an empty result is thrown as ExcepcionModeloNoExiste.
 * TratarExcepcion sorts exceptions into validation, dependency or service exceptions. The only
 * state is the three dependencies, set once by the constructor.
 */
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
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
public class CasosDeUsoRoles<TUsuario, TUser> : ICasosDeUsoRoles<TUsuario>, ILoggable
    where TUsuario : Usuario<TUsuario>
    where TUser : User<TUser>, new()
{
    /// <summary>
    /// Translates between the service's Role&lt;TUser&gt; entities and the Rol&lt;TUsuario&gt;
    /// values returned to callers.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly IServicioRoles<TUser> _servicioRoles;
    /// <summary>
    /// Backs the Logs property, which the CreaYRegistra helpers used by TratarExcepcion reach
    /// through ILoggable.
    /// </summary>
    private readonly IServicioLogs _logs;

    /// <summary>
    /// Constructor simple de la clase <see cref="CasosDeUsoRoles{TUsuario, TUser}"/>.
    /// </summary>
    /// <param name="logs">El servicio de logs de la aplicación.</param>
    /// <param name="mapper">El mapper de entidades de Automapper.</param>
    /// <param name="servicioRoles">El servicio del manejo de roles.</param>
    public CasosDeUsoRoles(
        IServicioLogs logs,
        IMapper mapper,
        IServicioRoles<TUser> servicioRoles)
    {
        // Each dependency is checked here, so a null dependency fails at construction rather than
        // on the first call.
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _servicioRoles = servicioRoles ?? throw new ArgumentNullException(nameof(servicioRoles));
    }

    /// <summary>
    /// Propiedad que funciona como punto de acceso al servicio de logs centralizado.
    /// </summary>
    public IServicioLogs Logs => _logs;

    ///<inheritdoc/>
    public Task<IQueryable<Rol<TUsuario>>> GetRolesAsync(
        ODataQueryOptions<Rol<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // Maps and filters the whole role set through the OData options, so $filter,
                // $select and similar apply to Rol fields. A null query is passed on unchanged.
                return await _servicioRoles.GetRoles()
                    .ApplyQueryAsync<Rol<TUsuario>, Role<TUser>>(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task<Rol<TUsuario>> GetRolAsync(
        string id,
        ODataQueryOptions<Rol<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // Runs before the query is built, so a null id becomes a validation error and not
                // a query over a null value.
                ValidaId(id);
                var rol = await _servicioRoles.GetRoles()
                    .Where(u => u.Id == id)
                    .ApplyQueryAsync(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
                // If no role has this id, FirstOrDefaultAsync yields null, and the next line turns
                // that into ExcepcionModeloNoExiste.
                var resultado = await rol.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
                ValidaExistencia(resultado);
                return resultado;
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task<Rol<TUsuario>> PostRolAsync(
        Rol<TUsuario> rol,
        ODataQueryOptions<Rol<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // Rejects a null model, a caller-set Id, an empty name, or an entity id with no
                // entity type, before anything is created.
                ValidaModelo(rol);
                // Only name, entity type and entity id are copied. The Id stays with the service,
                // since ValidaModelo rejects one set by the caller.
                var data = new Role<TUser>
                {
                    Name = rol.Nombre,
                    EntitySet = rol.TipoEntidad,
                    EntityId = rol.IdEntidad
                };
                // The service's returned entity replaces the local one, so the mapped result holds
                // whatever the service filled in.
                data = await _servicioRoles.CreateRoleAsync(data, cancellationToken).ConfigureAwait(false);
                // The single stored entity is mapped to a Rol, with the same query options as the
                // read methods.
                var resultado = await data
                    .ApplyQueryAsync<Role<TUser>, Rol<TUsuario>>(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
                ValidaExistencia(resultado);
                return resultado;
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task<Rol<TUsuario>> PutRolAsync(
        string id,
        Rol<TUsuario> rol,
        ODataQueryOptions<Rol<TUsuario>>? query = null,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                ValidaId(id);
                ValidaModelo(rol);

                // Loads the stored role first, so the update changes only these three fields of an
                // existing entity.
                var data = await _servicioRoles.GetRoleAsync(id, cancellationToken)
                    .ConfigureAwait(false);

                data.Name = rol.Nombre;
                data.EntitySet = rol.TipoEntidad;
                data.EntityId = rol.IdEntidad;
                data = await _servicioRoles.UpdateRoleAsync(data, cancellationToken)
                     .ConfigureAwait(false);
                var resultado = await data
                    .ApplyQueryAsync<Role<TUser>, Rol<TUsuario>>(
                        _mapper,
                        query,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Mapping with a $filter that the role does not match gives null, reported as not
                // existing.
                ValidaExistencia(resultado);
                return resultado;
            },
            TratarExcepcion);

    ///<inheritdoc/>
    public Task DeleteRolAsync(
        string id,
        CancellationToken cancellationToken = default) =>
         this.TryCatchAsync(
            async () =>
            {
                // Only null is rejected. An empty or blank id is passed on to the service.
                ValidaId(id);
                await _servicioRoles.RemoveRoleAsync(id, cancellationToken);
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
    /// <param name="rol">El rol a validar.</param>
    /// <exception cref="ExcepcionModeloNoValido">Cuando el rol no es válido.</exception>
    private void ValidaModelo([NotNull] Rol<TUsuario> rol)
    {
        // Gathers every field error, so one exception reports all problems at once.
        var errores = new ModelStateDictionary();

        // A null model is reported alone and at once, because the later checks read its
        // properties.
        if (rol == null)
        {
            errores.AddModelError(string.Empty, "El rol no puede ser nulo.");
            throw new ExcepcionModeloNoValido(errores);
        }

        // An Id on input is an error, so a create cannot choose its own key and an update cannot
        // change the key in the path.
        if (rol.Id != null && !string.IsNullOrWhiteSpace(rol.Id))
        {
            errores.AddModelError(nameof(rol.Id), $"El id del rol no se pude fijar externamente");
        }

        if (string.IsNullOrWhiteSpace(rol.Nombre))
        {
            errores.AddModelError(nameof(rol.Nombre), $"El nombre no puede ser vacío.");
        }

        // An entity id needs an entity type, but a type alone is allowed. For example, TipoEntidad
        // null with IdEntidad "5" adds an error, while TipoEntidad "x" with IdEntidad null adds
        // none.
        if (string.IsNullOrWhiteSpace(rol.TipoEntidad)
          && !string.IsNullOrWhiteSpace(rol.IdEntidad))
        {
            errores.AddModelError(nameof(rol.TipoEntidad), $"La entidad tipo no puede ser vacía si la id de entidad se ha definido.");
        }

        // With a blank Nombre and the entity-id case above, the count is 2, and both errors travel
        // in one ExcepcionModeloNoValido.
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

        // Null is the only failing case. The [NotNull] attribute lets the compiler treat id as
        // non-null after a normal return.
        if (id == null)
        {
            errores.AddModelError(string.Empty, "El id no puede ser nulo.");
            throw new ExcepcionModeloNoValido(errores);
        }
    }

    /// <summary>
    /// Valida la existencia del rol.
    /// </summary>
    /// <param name="rol">El rol a validar.</param>
    /// <exception cref="ExcepcionModeloNoExiste">Cuando el rol no existe.</exception>
    private void ValidaExistencia([NotNull] Rol<TUsuario>? rol)
    {
        // Shared by the read, create and update paths, so a null result from the mapping or the
        // query is always reported the same way.
        if (rol == null)
        {
            throw new ExcepcionModeloNoExiste();
        }
    }
}
