/*
 * Converts the domain audit kind enum to its DTO counterpart by building the destination value
 * from a switch.
 */
using AutoMapper;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Identity.Modelos.Dtos;

namespace Dalrazo.Identity.Mapeos;

public class MapaTiposAuditoria : Profile
{
    public MapaTiposAuditoria()
    {
        CreateMap<AuditType, TipoAuditoria>(MemberList.None)
            .ConstructUsing(
                (val, dest) => val switch
                {
                    AuditType.Create => TipoAuditoria.Creacion,
                    AuditType.Update => TipoAuditoria.Modificacion,
                    AuditType.Delete => TipoAuditoria.Eliminacion,
                    _ => throw new NotImplementedException("Tipo no valido")
                }
            );
    }
}
