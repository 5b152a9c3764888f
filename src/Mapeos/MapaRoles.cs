/*
 * Registers the AutoMapper rule that copies a generic role entity into its role DTO, including its
 * scopes and member users.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos
{
    /// <summary>
    /// Mapa de roles
    /// </summary>
    /// <typeparam name="TUser">Tipo Usuario</typeparam>
    /// <typeparam name="TUsuario">Tipo usuario Dto</typeparam>
    public class MapaRoles<TUser, TUsuario> : Profile
        where TUser : User<TUser>
        where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MapaRoles()
        {
            // Alcances and Usuarios are collections, so their element maps must also be registered
            // in the configuration. ExplicitExpansion keeps all members, Id included, out of
            // ProjectTo queries unless they are requested.
            CreateMap<Role<TUser>, Rol<TUsuario>>(MemberList.None)
                .ForMember(d => d.Id, d => d.MapFrom(s => s.Id))
                .ForMember(d => d.Nombre, d => d.MapFrom(s => s.Name))
                .ForMember(d => d.TipoEntidad, d => d.MapFrom(s => s.EntitySet))
                .ForMember(d => d.IdEntidad, d => d.MapFrom(s => s.EntityId))
                .ForMember(d => d.Alcances, d => d.MapFrom(s => s.Scopes))
                .ForMember(d => d.Usuarios, d => d.MapFrom(s => s.Users))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
