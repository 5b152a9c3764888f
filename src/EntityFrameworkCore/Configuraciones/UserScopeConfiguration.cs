using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones;

/// <summary>
/// Provides properties, indexes, and relationships of EntityFramework entity <see cref="UserScope{TUser}" />.
/// </summary>
public class UserScopeConfiguration<TUser> : IEntityTypeConfiguration<UserScope<TUser>>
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
    public UserScopeConfiguration(Dalrazo.Configuraciones.ConfiguracionesContextoBd.OpcionesContextoBd.TipoBd tipoBd, string tablePrefix = null, string squema = default)
    {
        // tipoBd is accepted but not stored; only the prefix and schema affect the mapping.
        _tablePrefix = tablePrefix;
        _squema = squema;
    }

    /// <summary>
    /// Configure entity.
    /// </summary>
    /// <param name="builder">Entity builder.</param>
    public void Configure(EntityTypeBuilder<UserScope<TUser>> builder)
    {
        // A null prefix interpolates as empty, giving the bare name "IdentityUserScopes"; a null
        // schema leaves the provider's default schema.
        builder.ToTable($"{_tablePrefix}IdentityUserScopes", _squema);

        // Id is the key, so the unique index below is what stops a user holding the same scope
        // twice for one entity.
        builder.HasKey(t => t.Id);

        // Un alcance para una entidad de un usuario.
        builder.HasIndex(t => new { t.UserId, t.ScopeId, t.EntityId }).IsUnique(true);

        // Id
        builder.Property(u => u.Id).HasMaxLength(256).IsRequired(true);

        // AscendantIsDeleted
        builder.Property(u => u.AscendantIsDeleted).IsRequired(true);
                
        // EntityId
        builder.Property(t => t.EntityId).HasMaxLength(256).IsRequired(false);

        // Inherited
        builder.Property(t => t.Inherited).IsRequired(true);
                
        // Propiedad de navegación User.
        builder.HasOne(t => t.User).WithMany(t => t.Scopes).HasForeignKey(t => t.UserId).OnDelete(DeleteBehavior.ClientCascade).IsRequired(true);

        // Propiedad de navegación Scope.
        builder.HasOne(t => t.Scope).WithMany(t => t.UserScopes).HasForeignKey(t => t.ScopeId).OnDelete(DeleteBehavior.ClientCascade).IsRequired(true);

        // Filtrar cuando alguna entidad padre de la asociación esté eliminada lógicamente.
        builder.HasQueryFilter(u => !u.AscendantIsDeleted);
    }
}
