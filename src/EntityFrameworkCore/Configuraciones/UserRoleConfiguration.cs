using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones;

/// <summary>
/// Configuración de las tablas "Identity" relacionadas con usuarios y roles.
/// </summary>
public class UserRoleConfiguration<TUser>(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null) : IEntityTypeConfiguration<UserRole<TUser>> where TUser : User<TUser>
{
	private readonly string? _tablePrefix = tablePrefix;
	private readonly string? _squema = squema;
	/// <summary>
	/// Configura los campos de las claves primarias y las relaciones entre las tablas.
	/// </summary>
	/// <param name="builder">Constructor de la configuración para <see cref="UserRole{TUser}"/>.</param>
	public void Configure(EntityTypeBuilder<UserRole<TUser>> builder)
	{
		// El usaurio debe de pertencer a un rol
		// Cada rol puede pertenecer a muchos usuarios
		builder.ToTable(_tablePrefix + "IdentityUserRoles", _squema);

		builder.HasKey(r => new { r.Id });

		builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

		builder.Property(u => u.AscendantIsDeleted).IsRequired();

		// The same user and role pair may repeat only with a different EntityId.
		builder.HasIndex(r => new { r.UserId, r.RoleId, r.EntityId }).IsUnique();

		// EntityId is optional, so a role assignment need not be tied to an entity.
		builder.Property(r => r.EntityId).HasMaxLength(256).IsRequired(false);

		// Role assignments of a soft-deleted user are hidden from queries.
		builder.HasQueryFilter(u => !u.AscendantIsDeleted);
	}
}
