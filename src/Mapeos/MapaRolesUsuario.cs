/*
 * Maps a user-role link of the domain user type to the DTO role record of the matching DTO user
 * type, member by member.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaRolesUsuario<TUser, TUsuario> : Profile
    where TUser : User<TUser>
    where TUsuario : Usuario<TUsuario>
{
    public MapaRolesUsuario()
    {
        CreateMap<UserRole<TUser>, RolUsuario<TUsuario>>(MemberList.None)
            .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
            .ForMember(d => d.IdUsuario, o => o.MapFrom(s => s.UserId))
            .ForMember(d => d.Usuario, o => o.MapFrom(s => s.User))
            .ForMember(d => d.IdRol, o => o.MapFrom(s => s.RoleId))
            .ForMember(d => d.Rol, o => o.MapFrom(s => s.Role))
            .ForMember(d => d.IdEntidad, o => o.MapFrom(s => s.EntityId))
            .ForAllMembers(o => o.ExplicitExpansion());
    }
}
