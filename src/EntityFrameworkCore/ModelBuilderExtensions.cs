/*
 * Adds the EF Core configurations for the identity tables to a model builder: users and their
 * profiles, claims, logins, tokens, roles and scopes, plus roles with their claims and scopes, the
 * scopes themselves, and audits. Each configuration receives the same database kind, optional
 * table prefix and optional schema, so all identity tables share one naming scheme. The builder is
 * returned so the call can be chained inside OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Identity.EntityFrameworkCore.Configuraciones;
using Dalrazo.Identity.Modelos.Dominio;

namespace Dalrazo.Identity.EntityFrameworkCore;

/// <summary>
/// Esquema del identity en el modelo del contexto de datos.
/// </summary>
public static class ModelBuilderExtensions
{
    /// <summary>
    /// Aplica las configuraciones de las tablas del identity.
    /// </summary>
    public static ModelBuilder UseIdentity<TUser>(this ModelBuilder builder, OpcionesContextoBd.TipoBd tipoBd, string? tablePrefix = null, string? squema = null)
        where TUser : User<TUser>
    {
        // A null tablePrefix or squema is passed through unchanged, and each configuration decides
        // how to handle it.
        builder.ApplyConfiguration(new UserConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserProfileConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserClaimConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserLoginConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserTokenConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserRoleConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new UserScopeConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new RoleConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new RoleClaimConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new RoleScopeConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new ScopeConfiguration<TUser>(tipoBd, tablePrefix, squema));
        builder.ApplyConfiguration(new AuditConfiguration<TUser>(tipoBd, tablePrefix, squema));
        // Returns the same builder instance it was given, so further configuration can be chained
        // onto it.
        return builder;
    }
}
