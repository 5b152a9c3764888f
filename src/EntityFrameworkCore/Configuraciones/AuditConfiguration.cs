/*
 * Maps the generic audit entity to a prefixed IdentityAudits table that holds each change's type
 * as text, its date, its old and new value snapshots, and an optional link to a user. The database
 * kind passed to the constructor picks the column types for the date and the two value columns.
 * The prefix and schema change only the table's name and schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    public class AuditConfiguration<TUser> : IEntityTypeConfiguration<Audit<TUser>>
        where TUser : User<TUser>
    {
        private readonly OpcionesContextoBd.TipoBd _tipoBd;
        private readonly string? _tablePrefix;
        private readonly string? _squema;

        public AuditConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tipoBd = tipoBd;
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<Audit<TUser>> builder)
        {
            builder.HasKey(r => r.Id);

            // A null prefix concatenates as an empty string, so the table is then plain
            // IdentityAudits, and a null schema leaves the database default.
            builder.ToTable(_tablePrefix + "IdentityAudits", _squema);

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            builder.Property(u => u.Table).HasMaxLength(256);

            // The type is stored through a string conversion in a required column of at most 16
            // characters.
            builder.Property(u => u.Type).HasMaxLength(16).HasConversion<string>().IsRequired();

            builder.Property(u => u.Date).IsDateTimeOffset(_tipoBd).IsRequired();

            builder.Property(u => u.OldValues).IsUnlimitedString(_tipoBd);

            builder.Property(u => u.NewValues).IsUnlimitedString(_tipoBd);

            // Mapeo de la relacion uno a muchos con AggregateRoot user, a traves de la propiedad UserId
            builder.HasOne(e => e.User).WithMany().HasForeignKey(ur => ur.UserId).IsRequired(false);
        }
    }
}
