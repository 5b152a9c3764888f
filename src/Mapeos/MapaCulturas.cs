/*
 * AutoMapper profile that maps a CultureInfo to a Cultura DTO, taking Id from the culture name,
 * such as "es-ES", and Nombre from DisplayName.
 */
using AutoMapper;
using System.Globalization;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaCulturas:Profile
{
	public MapaCulturas()
	{
		this.CreateMap<CultureInfo, Cultura>(MemberList.None)
			.ForMember(d=>d.Id, o=>o.MapFrom(s=>s.Name))
			.ForMember(d=>d.Nombre, o=>o.MapFrom(s=>s.DisplayName))
			.ForAllMembers(o=>o.ExplicitExpansion());
	}
}
