using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones;

/// <summary>
/// Provides properties, indexes, and relationships of EntityFramework entity <see cref="UserToken{TUser}" />.
/// </summary>
public class UserTokenConfiguration<TUser> : IEntityTypeConfiguration<UserToken<TUser>>
    where TUser : User<TUser>
{
    /// <summary>
    /// Table prefix.
    /// </summary>
    private readonly string _tablePrefix;

    /// <summary>
    /// Squema.
    /// </summary>
    private readonly string _squema;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="tipoBd">Type of database.</param>
    /// <param name="tablePrefix">Table prefix.</param>
    /// <param name="squema">Table schema.</param>
    public UserTokenConfiguration(Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd.TipoBd tipoBd, string tablePrefix = null, string squema = default)
    {
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    /// <summary>
    /// Configure entity.
    /// </summary>
    /// <param name="builder">Entity builder.</param>
    public void Configure(EntityTypeBuilder<UserToken<TUser>> builder)
    {
        // Concatenating a null prefix yields just "IdentityUserTokens", matching the interpolation
        // used for user scopes.
        builder.ToTable(_tablePrefix + "IdentityUserTokens", _squema);

        // The key is Id rather than the user, provider and name triple, which is enforced instead
        // by the unique index below; that index includes nullable columns, so duplicate handling
        // for missing provider or name depends on the database.
        builder.HasKey(l => l.Id);
        
        // Índice por entidad.
        builder.HasIndex(t => new { t.UserId, t.LoginProvider, t.Name }).IsUnique(true);

        // Id
        builder.Property(u => u.Id).HasMaxLength(256).IsRequired(true);

        // AscendantIsDeleted
        builder.Property(u => u.AscendantIsDeleted).IsRequired(true);
               
        // LoginProvider
        builder.Property(t => t.LoginProvider).HasMaxLength(128);
        
        // Name
        builder.Property(t => t.Name).HasMaxLength(128);

        // Filtrar cuando alguna entidad padre de la asociación esté eliminada lógicamente.
        builder.HasQueryFilter(u => !u.AscendantIsDeleted);
    }
}
