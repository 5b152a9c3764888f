/*
 * Maps the link between a role and a scope to a prefixed IdentityRoleScopes table, with an
 * optional EntityId and a required Inherited flag. A unique index over RoleId, ScopeId and
 * EntityId lets a role hold a given scope at most once for each EntityId value. Each link belongs
 * to exactly one role and one scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    public class RoleScopeConfiguration<TUser> : IEntityTypeConfiguration<RoleScope<TUser>>
        where TUser : User<TUser>
    {
        private readonly string? _tablePrefix;
        private readonly string? _squema;

        public RoleScopeConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tablePrefix = tablePrefix;
            _squema = squema;
        }

        public void Configure(EntityTypeBuilder<RoleScope<TUser>> builder)
        {
            builder.ToTable(_tablePrefix + "IdentityRoleScopes", _squema);

            // Definición de la clave primaria
            builder.HasKey(t => t.Id);

            // Definición del índice único compuesto
            builder.HasIndex(t => new { t.RoleId, t.ScopeId, t.EntityId }).IsUnique();

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            builder.Property(t => t.EntityId).HasMaxLength(256).IsRequired(false);

            builder.Property(t => t.Inherited).IsRequired();

            // With cascade delete, removing a role also deletes its scope links, and the Scope
            // relation below does the same when a scope is removed.
            builder.HasOne(t => t.Role).WithMany(r => r.Scopes).HasForeignKey(t => t.RoleId).OnDelete(DeleteBehavior.Cascade).IsRequired();

            builder.HasOne(t => t.Scope).WithMany(s => s.RoleScopes).HasForeignKey(t => t.ScopeId).OnDelete(DeleteBehavior.Cascade).IsRequired();
        }
    }
}
