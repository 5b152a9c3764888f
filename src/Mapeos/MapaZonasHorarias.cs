using AutoMapper;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaZonasHorarias:Profile
{
	public MapaZonasHorarias()
	{
		// Id takes the time zone id; members appear only when explicitly expanded.
		this.CreateMap<TimeZoneInfo, ZonaHoraria>(MemberList.None)
			.ForMember(d=>d.Id, o=>o.MapFrom(s=>s.Id))
			.ForMember(d=>d.Nombre, o=>o.MapFrom(s=>s.DisplayName))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
