/*
 * Maps the generic user entity to a table named from the optional prefix plus "IdentityUsers" in
 * the optional schema. It sets column lengths, name and email lookup indexes and a concurrency
 * token. It also sets required one-to-many links from the user to claims, logins, tokens and role
 * assignments, each through UserId. The constructor values are kept in fields and read only when
 * EF Core calls Configure while it builds the model.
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
public class UserConfiguration<TUser>(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null) : IEntityTypeConfiguration<TUser> where TUser : User<TUser>
{
	/// <summary>
	/// Database kind, read only to choose how LockoutEnd is stored.
	/// </summary>
	private readonly OpcionesContextoBd.TipoBd _tipoBd = tipoBd;
	/// <summary>
	/// A null prefix concatenates as an empty string, so the table and index names then stay
	/// unprefixed, for example "IdentityUsers".
	/// </summary>
	private readonly string? _tablePrefix = tablePrefix;
	private readonly string? _squema = squema;
	/// <summary>
	/// Configura los campos de las claves primarias y las relaciones entre las tablas.
	/// </summary>
	/// <param name="builder">Constructor de la configuración para <see cref="TUser"/>.</param>
	public void Configure(EntityTypeBuilder<TUser> builder)
	{
		// Cada usuario puede tener muchos claims
		builder.ToTable(_tablePrefix + "IdentityUsers", _squema);

		builder.HasKey(u => u.Id);

		// The index names carry the same prefix, so each prefixed set of tables gets its own index
		// names.
		builder.HasIndex(u => u.NormalizedUserName).HasDatabaseName(_tablePrefix + "UserNameIndex");

		builder.HasIndex(u => u.NormalizedEmail).HasDatabaseName(_tablePrefix + "EmailIndex");

		builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

		// EF Core puts the original stamp in the WHERE clause of updates and throws
		// DbUpdateConcurrencyException when no row matches.
		builder.Property(u => u.ConcurrencyStamp).HasMaxLength(256).IsConcurrencyToken();

		builder.Property(u => u.UserName).HasMaxLength(256);

		builder.Property(u => u.NormalizedUserName).HasMaxLength(256);

		builder.Property(u => u.Email).HasMaxLength(256);

		builder.Property(u => u.NormalizedEmail).HasMaxLength(256);

		builder.Property(u => u.PhoneNumber).HasMaxLength(256);

		builder.Property(u => u.IsDeleted).IsRequired();

		builder.Property(u => u.LockoutEnd).IsDateTimeOffset(_tipoBd);

		builder.HasMany(e => e.Claims)
			.WithOne(e => e.User)
			.HasForeignKey(uc => uc.UserId)
			.IsRequired();

		builder.HasMany(e => e.Logins)
			.WithOne(e => e.User)
			.HasForeignKey(ul => ul.UserId)
			.IsRequired();

		builder.HasMany(e => e.Tokens)
			.WithOne(e => e.User)
			.HasForeignKey(ut => ut.UserId)
			.IsRequired();

		builder.HasMany(e => e.Roles)
			.WithOne(e => e.User)
			.HasForeignKey(ur => ur.UserId)
			.IsRequired();

		// Queries for users skip rows with IsDeleted set unless IgnoreQueryFilters is used.
		builder.HasQueryFilter(u => !u.IsDeleted);
	}
}
