/*
 * AutoMapper profile that copies an audit entry into its DTO: date, user, change type, table,
 * entity id and the new and old values.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaAuditorias<TUser,TUsuario>:Profile where TUser : User<TUser> where TUsuario : Usuario<TUsuario>
{
	public MapaAuditorias()
	{
		// Every member is under explicit expansion, so a ProjectTo query fills only the members
		// the caller names.
		this.CreateMap<Audit<TUser>, Auditoria<TUsuario>>(MemberList.None)
			.ForMember(d=>d.Id, o=>o.MapFrom(s=>s.Id))
			.ForMember(d=>d.Fecha, o=>o.MapFrom(s=>s.Date))
			.ForMember(d=>d.IdUsuario, o=>o.MapFrom(s=>s.UserId))
			.ForMember(d=>d.Usuario, o=>o.MapFrom(s=>s.User))
			.ForMember(d=>d.Tipo, o=>o.MapFrom(s=>s.Type))
			.ForMember(d=>d.TablaEntidad, o=>o.MapFrom(s=>s.Table))
			.ForMember(d=>d.IdEntidad, o=>o.MapFrom(s=>s.EntityId))
			.ForMember(d=>d.ValoresNuevos, o=>o.MapFrom(s=>s.NewValues))
			.ForMember(d=>d.ValoresAntiguos, o=>o.MapFrom(s=>s.OldValues))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
