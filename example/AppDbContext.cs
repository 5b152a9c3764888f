using Dalrazo.Configuraciones.ConfiguracionesContextoBd;
using Dalrazo.Configuraciones;
using Dalrazo.Identity.EntityFrameworkCore.Handlers;
using Microsoft.EntityFrameworkCore;

namespace Example;

/// <summary>
/// Contexto de datos de la aplicación, con el esquema del identity.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options, SaveChangesHandler saveChangesHandler) : base(options)
    {
        saveChangesHandler.AttachContext(this);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.UsaIdentity<AppUser>(OpcionesContextoBd.TipoBd.PostgreSQL);
    }
}
