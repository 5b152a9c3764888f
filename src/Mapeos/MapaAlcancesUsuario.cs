/*
 * AutoMapper profile that copies a user-scope domain record into its DTO field by field, for any
 * pair of user types.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaAlcancesUsuario<TUser,TUsuario>:Profile where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
	public MapaAlcancesUsuario()
	{
		// MemberList.None skips validation of unmapped members, AllowNull keeps a missing Scope as
		// null, and in ProjectTo queries each member is filled only when the caller expands it.
		this.CreateMap<UserScope<TUser>, AlcanceUsuario<TUsuario>>(MemberList.None)
			.ForMember(d=>d.Id, o=>o.MapFrom(s=>s.Id))
			.ForMember(d=>d.IdEntidad, o=>o.MapFrom(s=>s.EntityId))
			.ForMember(d=>d.IdUsuario, o=>o.MapFrom(s=>s.UserId))
			.ForMember(d=>d.Usuario, o=>o.MapFrom(s=>s.User))
			.ForMember(d=>d.IdAlcance, o=>o.MapFrom(s=>s.ScopeId))
			.ForMember(d=>d.Alcance, o=>{ o.AllowNull(); o.MapFrom(s=>s.Scope); })
			.ForMember(d=>d.Heredado, o=>o.MapFrom(s=>s.Inherited))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
