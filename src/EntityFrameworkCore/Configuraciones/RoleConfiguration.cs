using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    /// <summary>
    /// Maps roles, their users, claims and the unique normalized-name index.
    /// </summary>
    public class RoleConfiguration<TUser> : IEntityTypeConfiguration<Role<TUser>>
        where TUser : User<TUser>
    {
        private readonly string? _tablePrefix;
        private readonly string? _squema;

        public RoleConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<Role<TUser>> builder)
        {
            builder.HasKey(r => r.Id);

            // Index names are global in some databases, so the table prefix is also applied here
            // to keep prefixed sets apart.
            builder.HasIndex(r => r.NormalizedName).HasDatabaseName(_tablePrefix + "RoleNameIndex").IsUnique();

            builder.ToTable(_tablePrefix + "IdentityRoles", _squema);

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            // ConcurrencyStamp is the token that SetEntryModified seeds when it has no original
            // value.
            builder.Property(r => r.ConcurrencyStamp).HasMaxLength(256).IsConcurrencyToken();

            builder.Property(u => u.Name).HasMaxLength(256);

            builder.Property(u => u.NormalizedName).HasMaxLength(256);

            builder.Property(u => u.EntitySet).HasMaxLength(256).IsRequired(false);

            builder.Property(u => u.EntityId).HasMaxLength(256).IsRequired(false);

            // Mapeo de la relacion uno a muchos con UserRole, a traves de la propiedad RoleId
            builder.HasMany(e => e.Users).WithOne(e => e.Role).HasForeignKey(ur => ur.RoleId).IsRequired();

            // Mapeo de la relacion uno a muchos con RoleClaim, a traves de la propiedad RoleId
            builder.HasMany(e => e.Claims).WithOne(e => e.Role).HasForeignKey(rc => rc.RoleId).IsRequired();
        }
    }
}
