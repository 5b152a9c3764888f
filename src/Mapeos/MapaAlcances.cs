/*
 * AutoMapper profile that maps the generic scope entity onto its Spanish-named DTO, pairing each
 * destination member with one source property, including the user-scope and role-scope
 * collections.
 */
using AutoMapper;

using Microsoft.AspNetCore.Mvc;

using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos
{
    public class MapaAlcances<TUser, TUsuario> : Profile where TUser : User<TUser>
                                                         where TUsuario : Usuario<TUsuario>
    {
        public MapaAlcances()
        {
            // MemberList.None skips configuration validation of unmapped members, and
            // ExplicitExpansion on every member means a ProjectTo query fills a member only when
            // the caller names it for expansion.
            CreateMap<Scope<TUser>, Alcance<TUsuario>>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.Permisos, o => o.MapFrom(s => s.Permissions))
            .ForMember(d => d.TipoEntidad, o => o.MapFrom(s => s.EntitySet))
            .ForMember(d => d.Descripcion, o => o.MapFrom(s => s.Description))
            .ForMember(d => d.Heredable, o => o.MapFrom(s => s.Heritable))
            .ForMember(d => d.AlcancesUsuario, o => o.MapFrom(s => s.UserScopes))
            .ForMember(d => d.AlcancesRol, o => o.MapFrom(s => s.RoleScopes))

            .ForMember(d => d.Nombre, o => o.MapFrom(s => s.DisplayName))

            .ForAllMembers(o => o.ExplicitExpansion(true));
        }
    }
}
