/*
 * AutoMapper profile that copies an external login record into its DTO: the user id, the provider
 * id and display name, and the user's key at that provider.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaCuentasExternas<TUser,TUsuario>:Profile where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
	public MapaCuentasExternas()
	{
		// MemberList.None means DTO members not listed here raise no configuration validation
		// error.
		this.CreateMap<UserLogin<TUser>, CuentaExterna<TUsuario>>(MemberList.None)
			.ForMember(d=>d.IdUsuario, o=>o.MapFrom(s=>s.UserId))
			.ForMember(d=>d.IdProveedor, o=>o.MapFrom(s=>s.LoginProvider))
			.ForMember(d=>d.NombreProveedor, o=>o.MapFrom(s=>s.ProviderDisplayName))
			.ForMember(d=>d.IdUsuarioProveedor, o=>o.MapFrom(s=>s.ProviderKey))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
