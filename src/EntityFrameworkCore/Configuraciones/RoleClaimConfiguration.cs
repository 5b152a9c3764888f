/*
 * Maps role claims to a prefixed IdentityRoleClaims table keyed by a required Id of up to 256
 * characters. The prefix and schema given to the constructor decide only the table name and its
 * schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    public class RoleClaimConfiguration<TUser> : IEntityTypeConfiguration<RoleClaim<TUser>>
        where TUser : User<TUser>
    {
        private readonly string? _tablePrefix;
        private readonly string? _squema;

        public RoleClaimConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<RoleClaim<TUser>> builder)
        {
            builder.HasKey(rc => rc.Id);

            builder.ToTable(_tablePrefix + "IdentityRoleClaims", _squema);

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            // EntitySet and EntityId both accept NULL, so a claim row can be saved without either
            // value.
            builder.Property(u => u.EntitySet).HasMaxLength(256).IsRequired(false);

            builder.Property(u => u.EntityId).HasMaxLength(256).IsRequired(false);
        }
    }
}
