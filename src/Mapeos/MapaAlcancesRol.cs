/*
 * AutoMapper profile mapping a role-scope link to its DTO, carrying both the foreign-key ids and
 * the navigation objects for role and scope, plus the inherited flag.
 */
using AutoMapper;

using Microsoft.AspNetCore.Mvc;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos
{
    public class MapaAlcancesRol<TUser, TUsuario> : Profile where TUser : User<TUser>
                                                            where TUsuario : Usuario<TUsuario>
    {
        public MapaAlcancesRol()
        {
            // Every member needs explicit expansion under ProjectTo, so navigations such as Rol
            // and Alcance stay out of the projection unless requested.
            CreateMap<RoleScope<TUser>, AlcanceRol<TUsuario>>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.IdEntidad, o => o.MapFrom(s => s.EntityId))
            .ForMember(d => d.IdRol, o => o.MapFrom(s => s.RoleId))
            .ForMember(d => d.Rol, o => o.MapFrom(s => s.Role))
            .ForMember(d => d.IdAlcance, o => o.MapFrom(s => s.ScopeId))
            .ForMember(d => d.Alcance, o => o.MapFrom(s => s.Scope))
            .ForMember(d => d.Heredado, o => o.MapFrom(s => s.Inherited))

            .ForAllMembers(o => o.ExplicitExpansion(true));
        }
    }
}
