/*
 * Use cases for users, where TUsuario is the model callers see and TUser is the stored identity
 * user. Reads take the TUser query from the user service and project it to TUsuario through
 * AutoMapper, applying any OData query options. Writes copy fields from the incoming TUsuario onto
 * a TUser, persist it through the service, and map the result back the same way. Every public
 * operation runs inside TryCatchAsync with TratarExcepcion, so validation helpers can throw plain
 * model exceptions that are then turned into validation, dependency or service exceptions.
 */
using System.Diagnostics.CodeAnalysis;
using AutoMapper;
using AutoMapper.AspNet.OData;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.EntityFrameworkCore;
using Dalrazo.Identity.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;
using Dalrazo.Identity.Servicios;
using Dalrazo.Identity.Servicios.Dominio;
using Dalrazo.Mvc.Excepciones;
using Dalrazo.Mvc.Excepciones.Modelos;
using Dalrazo.Mvc.Extensiones;
using Dalrazo.Mvc.Servicios;
using Dalrazo.Mvc.Servicios.Logs;

namespace Dalrazo.Identity.CasosDeUso;

/// <summary>
/// The new() constraint on TUser lets PostUsuarioAsync build the entity to be stored.
/// </summary>
public class CasosDeUsoUsuarios<TUsuario, TUser> :
	ICasosDeUsoUsuarios<TUsuario>, ILoggable
	where TUsuario : Usuario<TUsuario>
	where TUser : User<TUser>, new()
{
	private readonly IMapper _mapper;
	private readonly IServicioUsers<TUser> _servicioUsers;
	private readonly IServicioLogs _logs;
	private readonly HttpContext _httpContext;
	private readonly IServicioEmails<TUser> _servicioEmails;
	
	public CasosDeUsoUsuarios(
		IServicioUsers<TUser> servicioUsers, IServicioLogs logs,
		IMapper mapper, HttpContext httpContext,
		IServicioEmails<TUser> servicioEmails)
	{
		// Only these three dependencies are null-checked. httpContext and servicioEmails are
		// stored as given, so a null there only fails later, in GetMiUsuarioAsync or
		// PostUsuarioAsync.
		_servicioUsers = servicioUsers
			?? throw new ArgumentNullException(nameof(servicioUsers));
		_logs = logs
			?? throw new ArgumentNullException(nameof(logs));
		_mapper = mapper
			?? throw new ArgumentNullException(nameof(mapper));
		_httpContext = httpContext;
		_servicioEmails = servicioEmails;
	}

	public IServicioLogs Logs => _logs;

	public Task<IQueryable<TUsuario>> GetUsuariosAsync(
		ODataQueryOptions<TUsuario>? query = null,
		CancellationToken cancellationToken = default)
	{
		return this.TryCatchAsync(
			async () =>
			{
				// The query may be null, so the whole user set is mapped and returned without
				// filtering.
				return await _servicioUsers
					.GetUsers()
					.ApplyQueryAsync<TUsuario, TUser>(_mapper, query, cancellationToken)
					.ConfigureAwait(false);
			}, TratarExcepcion);
	}


	public Task<TUsuario> GetUsuarioAsync(string id,
		ODataQueryOptions<TUsuario>? query = null,
		CancellationToken cancellationToken = default)
	{
		return this.TryCatchAsync(
			async () =>
			{
				ValidaId(id);

				// The Id filter runs on TUser before projection, so the query options see at most
				// the one matching user. FirstOrDefaultAsync yields null when nothing matches.
				TUsuario? usuario = await (await _servicioUsers
					.GetUsers()
					.Where(u => u.Id == id)
					.ApplyQueryAsync<TUsuario, TUser>(_mapper, query, cancellationToken)
					.ConfigureAwait(false))
					.FirstOrDefaultAsync(cancellationToken)
					.ConfigureAwait(false);

				// A null from the lookup becomes ExcepcionModeloNoExiste, which TratarExcepcion
				// then handles.
				ValidaExistencia(usuario);

				return usuario;
			}, TratarExcepcion);
	}

	public Task<TUsuario> GetMiUsuarioAsync(
		ODataQueryOptions<TUsuario>? query = null,
		CancellationToken cancellationToken = default)
	{
		// The current request's user id goes through the same validation and lookup as any other
		// id.
		return GetUsuarioAsync(_httpContext
			.GetUserId(), query, cancellationToken);
	}

	public Task<TUsuario> PostUsuarioAsync(TUsuario usuario,
		ODataQueryOptions<TUsuario>? query = null,
		CancellationToken cancellationToken = default)
	{
		return this.TryCatchAsync(
			async () =>
			{
				ValidaModelo(usuario);

				// Id is not copied because ValidaModelo has already rejected any id supplied by
				// the caller.
				TUser user = new TUser()
				{
					UserName = usuario.Nombre,
					Email = usuario.Email,
					PhoneNumber = usuario.Telefono,
					LockoutEnabled = usuario.BloqueoHabilitado,
					LockoutEnd = usuario.FinBloqueo,
					// El modelo, por los momentos, no admite
					// la confirmación del Email en la creación
					// de un usuario
					EmailConfirmed = true,
				};

				user = await _servicioUsers.CreateUserAsync(user, cancellationToken)
					.ConfigureAwait(false);

				// This passes default instead of the caller's token, so cancelling the request
				// does not stop the welcome email. If sending throws, the user has already been
				// created, yet the caller still gets an exception.
				await _servicioEmails.EnviaBienvenidaAsync(user, default)
					.ConfigureAwait(false);

				TUsuario resultado = await user
					.ApplyQueryAsync<TUser, TUsuario>(_mapper, query, cancellationToken)
					.ConfigureAwait(false);

				ValidaExistencia(resultado);

				return resultado;
			}, TratarExcepcion);
	}

	public Task<TUsuario> PutUsuarioAsync(string id, TUsuario usuario,
		ODataQueryOptions<TUsuario>? query = null,
		CancellationToken cancellationToken = default)
	{
		return this.TryCatchAsync(
			async () =>
			{
				ValidaId(id);
				ValidaModelo(usuario);

				// An unknown id throws ExcepcionModeloNoExiste directly instead of returning null.
				TUser user = await _servicioUsers
					.GetUserAsync(id, cancellationToken)
					.ConfigureAwait(false) ?? throw new ExcepcionModeloNoExiste();

				// All five fields are overwritten, so a null Telefono or FinBloqueo in the
				// incoming model clears the stored value.
				user.UserName = usuario.Nombre;
				user.Email = usuario.Email;
				user.PhoneNumber = usuario.Telefono;
				user.LockoutEnabled = usuario.BloqueoHabilitado;
				user.LockoutEnd = usuario.FinBloqueo;

				user = await _servicioUsers.UpdateUserAsync(user, cancellationToken)
					.ConfigureAwait(false);

				TUsuario resultado = await user
					.ApplyQueryAsync<TUser, TUsuario>(_mapper, query, cancellationToken)
					.ConfigureAwait(false);

				ValidaExistencia(resultado);

				return resultado;
			}, TratarExcepcion);
	}

	public Task DeleteUsuarioAsync(string id,
		CancellationToken cancellationToken = default)
	{
		return this.TryCatchAsync(
			async () =>
			{
				// Only the id is checked here. Existence of the user is left to RemoveUserAsync.
				ValidaId(id);

				await _servicioUsers.RemoveUserAsync(id, cancellationToken);
			}, TratarExcepcion);
	}

	private Exception TratarExcepcion(Exception exception)
	{
		// Arms are tried top down, so the guarded ExcepcionDeValidacion arms must stay above the
		// unguarded one. For example, an ExcepcionDeValidacion whose inner exception is
		// ExcepcionModeloNoExiste is rewrapped as a new ExcepcionModeloNoExiste around it before
		// it reaches the validation helper. Anything not matched falls through to the service
		// helper.
		return exception switch
		{
			ExcepcionDeModelo => this
				.CreaYRegistraExcepcionDeValidacion(exception),
			ExcepcionDeValidacion e when (
				e.InnerException is ExcepcionModeloNoValido noValido) =>
				this.CreaYRegistraExcepcionDeValidacion(new
					ExcepcionModeloNoValido(noValido.Errores, exception)),
			ExcepcionDeValidacion e when (
				e.InnerException is ExcepcionModeloNoExiste) =>
				this.CreaYRegistraExcepcionDeValidacion(new
					ExcepcionModeloNoExiste(exception)),
			ExcepcionDeValidacion e when (
				e.InnerException is ExcepcionModeloYaExiste) =>
				this.CreaYRegistraExcepcionDeValidacion(new
					ExcepcionModeloYaExiste(exception)),
			ExcepcionDeValidacion => this
				.CreaYRegistraExcepcionDeValidacion(exception),
			ExcepcionDeServicio => this
				.CreaYRegistraExcepcionDeDependencia(exception),
			ExcepcionDeDependencia => this
				.CreaYRegistraExcepcionDeDependencia(exception),
			_ => this
				.CreaYRegistraExcepcionDeServicio(exception),
		};
	}

	private void ValidaModelo([NotNull] TUsuario? usuario)
	{
		ModelStateDictionary modelState = new();

		if (usuario == null)
		{
			modelState.AddModelError(string.Empty,
				$"El usuario no puede ser nulo.");

			throw new ExcepcionModeloNoValido(modelState);
		}

		// Errors accumulate here, so a caller who sends both an Id and a blank Email gets both
		// errors in one exception.
		if (usuario.Id != null && !string.IsNullOrWhiteSpace(usuario.Id))
		{
			modelState.AddModelError(nameof(usuario.Id),
				$"El id del usuario no se pude fijar externamente");
		}

		if (string.IsNullOrWhiteSpace(usuario.Email))
		{
			modelState.AddModelError(nameof(usuario.Email),
				$"El email no puede ser vacío.");
		}

		if (modelState.Count > 0)
		{
			throw new ExcepcionModeloNoValido(modelState);
		}
	}

	private void ValidaId([NotNull] string? id)
	{
		ModelStateDictionary modelState = new();

		// Only null is rejected, so an empty or blank id passes and simply matches no user.
		if (id == null)
		{
			modelState.AddModelError(string.Empty,
				$"El id no puede ser nulo.");

			throw new ExcepcionModeloNoValido(modelState);
		}
	}

	private void ValidaExistencia([NotNull] TUsuario? usuario)
	{
		// [NotNull] tells the compiler that usuario is non-null after this returns, which lets
		// callers return it without a null warning.
		if (usuario == null)
		{
			throw new ExcepcionModeloNoExiste();
		}

	}
	private void ValidaInexistencia(UserRole<TUser>? userRole)
	{
		if (userRole != null)
		{
			throw new ExcepcionModeloYaExiste();
		}
	}
}
