using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Identity.Modelos.Dominio;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones;

/// <summary>
/// Configuración de las tablas "Identity" relacionadas con usuarios y roles.
/// </summary>
public class UserLoginConfiguration<TUser>(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null) : IEntityTypeConfiguration<UserLogin<TUser>> where TUser : User<TUser>
{
	/// <summary>
	/// The tipoBd argument is not stored here, because no column in this table depends on the
	/// database type.
	/// </summary>
	private readonly string? _tablePrefix = tablePrefix;
	private readonly string? _squema = squema;
	/// <summary>
	/// Configura los campos de las claves primarias y las relaciones entre las tablas.
	/// </summary>
	/// <param name="builder">Constructor de la configuración para <see cref="UserLogin{TUser}"/>.</param>
	public void Configure(EntityTypeBuilder<UserLogin<TUser>> builder)
	{
		builder.ToTable(_tablePrefix + "IdentityUserLogins", _squema);

		builder.HasKey(l => l.Id);

		// One external account (provider plus key) can be linked to only one login row.
		builder.HasIndex(l => new { l.LoginProvider, l.ProviderKey }).IsUnique();

		builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

		builder.Property(l => l.LoginProvider).HasMaxLength(128);

		builder.Property(l => l.ProviderKey).HasMaxLength(128);

		builder.Property(u => u.AscendantIsDeleted).IsRequired();

		// Logins are hidden once AscendantIsDeleted is set, so they disappear along with the
		// soft-deleted user.
		builder.HasQueryFilter(u => !u.AscendantIsDeleted);
	}
}
