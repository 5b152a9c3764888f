/*
 * Maps scopes to a prefixed IdentityScopes table with a required Heritable flag, an optional
 * EntitySet, display name and description, and a permission list kept in one text column as JSON.
 * The JSON options are built once in the constructor and shared by both directions of the
 * Permissions converter. The database kind decides the unlimited text column type that holds that
 * JSON.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.EF.Extensiones;
using Dalrazo.Identity.Modelos.Dominio;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrazo.Identity.EntityFrameworkCore.Configuraciones
{
    public class ScopeConfiguration<TUser> : IEntityTypeConfiguration<Scope<TUser>>
        where TUser : User<TUser>
    {
        private readonly OpcionesContextoBd.TipoBd _tipoBd;
        private readonly string? _tablePrefix;
        private readonly string? _squema;
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        public ScopeConfiguration(OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        {
            _tipoBd = tipoBd;
            _tablePrefix = tablePrefix;
            _squema = squema;
            // WriteIndented is false, so the stored JSON carries no line breaks or indentation
            // between items.
            _jsonSerializerOptions = new()
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false
            };
        }

        public void Configure(EntityTypeBuilder<Scope<TUser>> builder)
        {
            builder.ToTable(_tablePrefix + "IdentityScopes", _squema);

            builder.HasKey(t => t.Id);

            builder.Property(u => u.Id).HasMaxLength(256).IsRequired();

            builder.Property(t => t.Heritable).IsRequired();

            builder.Property(t => t.EntitySet).HasMaxLength(256).IsRequired(false);

            // A list holding read and write is saved as ["read","write"] and turned back into a
            // List<string> when the row is loaded.
            builder.Property(t => t.Permissions).HasConversion(
                v => JsonSerializer.Serialize(v, _jsonSerializerOptions),
                v => JsonSerializer.Deserialize<List<string>>(v, _jsonSerializerOptions)!).IsUnlimitedString(_tipoBd).IsRequired();
            
            builder.Property(t => t.DisplayName).HasMaxLength(2000).IsRequired(false);
            
            builder.Property(t => t.Description).HasMaxLength(2000).IsRequired(false);
        }
    }
}
