using AutoMapper;
using Microsoft.AspNetCore.Identity;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

/// <summary>
/// Profile de AutoMapper para mapear
/// entre <see cref="User{TUser}" />
/// y las variantes de <see cref="Usuario{TUsuario}" />
/// que requiera una aplicación.
/// </summary>
/// <typeparam name="TUser">El <see cref="Type" /> correspondiente
/// a la variante de <see cref="User{T}" /> que se desea mapear a
/// través de <paramref name="TUsuario" />.</typeparam>
/// <typeparam name="TUsuario">El <see cref="Type" /> correspondiente
/// a la variante de <see cref="Usuario{T}" /> requerida para realizar
/// la transformación de <paramref name="TUser" />.</typeparam>
public class MapaUsuarios<TUser, TUsuario> : Profile where TUser : User<TUser>
                                                     where TUsuario : Usuario<TUsuario>
{
	/// <summary>
	/// Construye dinámicamente el profile de AutoMapper a evaluar.
	/// </summary>
	public MapaUsuarios() : base()
	{
		// MemberList.None skips configuration validation of unmapped members on either side.
		var mapa = CreateMap<User<TUser>, Usuario<TUsuario>>(MemberList.None);

		// The Include makes these base member maps apply when mapping TUser to TUsuario, so
		// derived maps only add their own members.
		mapa.Include<TUser, TUsuario>();
		CreateMap<TUser, TUsuario>(MemberList.None);

		mapa.ForMember(d => d.Id,
					   o => o.MapFrom(s => s.Id));

		mapa.ForMember(d => d.Nombre,
					   o => o.MapFrom(s => s.UserName));

		mapa.ForMember(d => d.Email,
					   o => o.MapFrom(s => s.Email));

		mapa.ForMember(d => d.EmailConfirmado,
					   o => o.MapFrom(s => s.EmailConfirmed));

		mapa.ForMember(d => d.Telefono,
					   o => o.MapFrom(s => s.PhoneNumber));

		mapa.ForMember(d => d.TelefonoConfirmado,
					   o => o.MapFrom(s => s.PhoneNumberConfirmed));

		mapa.ForMember(d => d.SegundoFactorHabilitado,
					   o => o.MapFrom(s => s.TwoFactorEnabled));

		mapa.ForMember(d => d.BloqueoHabilitado,
					   o => o.MapFrom(s => s.LockoutEnabled));

		mapa.ForMember(d => d.FinBloqueo,
					   o => o.MapFrom(s => s.LockoutEnd));

		mapa.ForMember(d => d.Perfil,
					   o => o.MapFrom(s => s.Profile));

		mapa.ForMember(d => d.Alcances,
					   o => o.MapFrom(s => s.Scopes));

		mapa.ForMember(d => d.Roles,
					   o => o.MapFrom(s => s.Roles));

		// Only whether a hash exists is exposed, never the hash itself; an account with a null
		// hash, such as one created through an external login only, reports false.
		mapa.ForMember(d => d.TienePassword,
					   o => o.MapFrom(s => s.PasswordHash != null));

		mapa.ForMember(d => d.CuentasExternas,
					   o => o.MapFrom(s => s.Logins));

		// Every member is marked for explicit expansion, so in a ProjectTo query a field is
		// selected only when the caller names it (OData $select/$expand); an unrequested field
		// stays at its default, not null-checked data.
		mapa.ForAllMembers(o => o.ExplicitExpansion());
	}
}
