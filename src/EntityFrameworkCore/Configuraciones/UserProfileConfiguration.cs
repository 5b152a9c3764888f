/*
 * Maps a user's profile to the prefix plus "IdentityUserProfiles" table and links it one-to-one to
 * its user through UserId. Deleting the user deletes the profile. Culture and time zone are stored
 * only as strings, while their CultureInfo and TimeZoneInfo forms stay out of the model. A query
 * filter hides profiles whose AscendantIsDeleted flag is set.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones;

/// <summary>
/// Configuración de las tablas "Identity" relacionadas con usuarios y roles.
/// </summary>
public class UserProfileConfiguration<TUser>(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null) : IEntityTypeConfiguration<UserProfile<TUser>> where TUser : User<TUser>
{
	private readonly OpcionesContextoBd.TipoBd _tipoBd = tipoBd;
	private readonly string? _tablePrefix = tablePrefix;
	private readonly string? _squema = squema;
	/// <summary>
	/// Configura los campos de las claves primarias y las relaciones entre las tablas.
	/// </summary>
	/// <param name="builder">Constructor de la configuración para <see cref="UserProfile{TUser}"/>.</param>
	public void Configure(EntityTypeBuilder<UserProfile<TUser>> builder)
	{
		builder.ToTable(_tablePrefix + "IdentityUserProfiles", _squema);

		// The key is written as an anonymous type, but it has a single member, so the primary key
		// is just Id.
		builder.HasKey(t => new { t.Id });

		builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

		builder.Property(u => u.AscendantIsDeleted).IsRequired();

		builder.Property(t => t.Name).HasMaxLength(128).IsRequired(false);
		builder.Property(t => t.Surname).HasMaxLength(128).IsRequired(false);
		builder.Property(t => t.Email).HasMaxLength(128).IsRequired(false);
		builder.Property(t => t.PhoneNumber).HasMaxLength(16).IsRequired(false);

		// Only the string forms below become columns, and both are required.
		builder.Ignore(t => t.CultureInfo);
		builder.Property(t => t.Culture).HasMaxLength(128).IsRequired(true);
		builder.Ignore(t => t.TimeZoneInfo);
		builder.Property(t => t.TimeZone).HasMaxLength(256).IsRequired(true);

		builder.Property(t => t.Gender).HasMaxLength(16).IsRequired(false);
		// The avatar column type is chosen by the extension from the database kind instead of a
		// fixed length.
		builder.Property(t => t.Avatar).IsUnlimitedString(_tipoBd).IsRequired(false);

		builder.Property(t => t.PublicProfile).IsRequired();

		builder.Property(t => t.Organization).HasMaxLength(128).IsRequired(false);
		builder.Property(t => t.JobTitle).HasMaxLength(128).IsRequired(false);

		// The generic argument places the foreign key on the profile side, which a one-to-one link
		// cannot infer on its own.
		builder
			.HasOne(up => up.User)
			.WithOne(u => u.Profile)
			.HasForeignKey<UserProfile<TUser>>(up => up.UserId)
			.IsRequired()
			.OnDelete(DeleteBehavior.Cascade);

		builder.HasQueryFilter(u => !u.AscendantIsDeleted);
	}
}
