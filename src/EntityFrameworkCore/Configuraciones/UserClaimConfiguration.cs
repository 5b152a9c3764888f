/*
 * Maps user claims to a prefixed IdentityUserClaims table and keeps rows whose AscendantIsDeleted
 * flag is set out of normal queries. Code that must still see those rows has to bypass query
 * filters, which GetChildrenEntries does with IgnoreQueryFilters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    public class UserClaimConfiguration<TUser> : IEntityTypeConfiguration<UserClaim<TUser>>
        where TUser : User<TUser>
    {
        private readonly string? _tablePrefix;
        private readonly string? _squema;

        public UserClaimConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<UserClaim<TUser>> builder)
        {
            builder.ToTable(_tablePrefix + "IdentityUserClaims", _squema);

            // Mapeo de la clave primaria
            builder.HasKey(uc => uc.Id);

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            // The flag is required because the query filter below reads it on every row, and a
            // claim with it set to true drops out of filtered results.
            builder.Property(u => u.AscendantIsDeleted).IsRequired();

            builder.Property(u => u.EntitySet).HasMaxLength(256).IsRequired(false);

            builder.Property(u => u.EntityId).HasMaxLength(256).IsRequired(false);

            // Reglas para el filtrado de usuario a nivel de base de datos
            builder.HasQueryFilter(u => !u.AscendantIsDeleted);
        }
    }
}
