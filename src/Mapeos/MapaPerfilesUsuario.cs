/*
 * Defines the AutoMapper rule that turns a generic user-profile entity into its profile DTO. Each
 * DTO field is copied from one entity field, and the linked user is copied using whatever map the
 * configuration holds for the two user types.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos
{
    /// <summary>
    /// Modelo que define el mapeo de la entidad <see cref="UserProfile{TUser}"/> al Dto <see cref="PerfilUsuario{TUser}"/>
    /// </summary>
    /// <typeparam name="TUser">Tipo de Usuario</typeparam>
    /// <typeparam name="TUsuario">Tipo de Dto de Usuario</typeparam>
    public class MapaPerfilesUsuario<TUser, TUsuario> : Profile
        where TUser : User<TUser>
        where TUsuario : Usuario<TUsuario>
    {
        /// <summary>
        /// Inicializa el mapeo
        /// </summary>
        public MapaPerfilesUsuario()
        {
            // MemberList.None turns off the configuration-validation check for unmapped members,
            // so DTO members without a rule here don't fail validation. ForAllMembers with
            // ExplicitExpansion means a ProjectTo query leaves out every member unless the caller
            // asks for it by name.
            CreateMap<UserProfile<TUser>, PerfilUsuario<TUsuario>>(MemberList.None)
                .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.IdUsuario, o => o.MapFrom(s => s.UserId))
                .ForMember(d => d.Usuario, o => 
                {
                    // Mapping User into Usuario needs a TUser-to-TUsuario map registered elsewhere
                    // in the same configuration.
                    o.MapFrom(s => s.User);
                    // The condition tests the source profile's Name. When Name equals this
                    // literal, the linked user is not mapped and Usuario keeps its destination
                    // value.
                    o.Condition(a => a.Name != "IBO");
                })
                .ForMember(d => d.Email, o => o.MapFrom(s => s.Email))
                .ForMember(d => d.Telefono, o => o.MapFrom(s => s.PhoneNumber))
                .ForMember(d => d.Nombre, o => o.MapFrom(s => s.Name))
                .ForMember(d => d.Apellido, o => o.MapFrom(s => s.Surname))
                .ForMember(d => d.Avatar, o => o.MapFrom(s => s.Avatar))
                .ForMember(d => d.Cultura, o => o.MapFrom(s => s.Culture))
                .ForMember(d => d.ZonaHoraria, o => o.MapFrom(s => s.TimeZone))
                .ForMember(d => d.Genero, o => o.MapFrom(s => s.Gender))
                .ForMember(d => d.Organizacion, o => o.MapFrom(s => s.Organization))
                .ForMember(d => d.TituloProfesional, o => o.MapFrom(s => s.JobTitle))
                .ForMember(d => d.EsPublico, o => o.MapFrom(s => s.PublicProfile))
                .ForAllMembers(o => o.ExplicitExpansion());
        }
    }
}
