/*
 * Configures and starts the example host: the library's services, identity over AppDbContext with
 * AppUser and AppUsuario, a PostgreSQL context read from the "Identity" connection string, and
 * bearer-token authentication. It then prepares the database and runs the queued startup processes
 * before serving the controllers.
 */
using Dalrazo.Configuraciones;
using Dalrazo.Inyecciones.Servicios;
using Dalrazo.Mvc;
using Example;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// The e-mail template paths in the settings are relative to the application's folder.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

var builder = WebApplication.CreateBuilder(args);

builder.ConfiguraServiciosDalrazo();
builder.ConfiguraIdentity<AppDbContext, AppUser, AppUsuario>();
builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("Identity")));
builder.Services.AddAuthentication(IdentityConstants.BearerScheme).AddBearerToken(IdentityConstants.BearerScheme);

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // The schema is created before the loop so the startup processes find their tables, and the
    // scope disposes of both once it ends.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    foreach (var proceso in scope.ServiceProvider.GetServices<IProcesoDeArranqueEncolado>())
    {
        await proceso.Procesar();
    }
}

app.UseAuthentication();
app.ConfiguraAutorizacionIdentity();
app.UseAuthorization();
app.MapControllers();

app.Run();

/// <summary>
/// Entry point, visible to the tests' WebApplicationFactory.
/// </summary>
public partial class Program;
