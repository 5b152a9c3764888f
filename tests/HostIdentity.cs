/*
 * Hosts the example application in-process for the tests. Each instance gets its own PostgreSQL
 * database, named from the configured one plus a suffix, its own temporary e-mail folder, and a
 * logger that queues Dalrazo warnings. The constructor deletes the database once per name per test
 * process, and ConfigureWebHost passes the overridden settings to the host when it first starts.
 * The parameterless constructor serves the shared "host" collection fixture.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Dalrazo.Identity.Tests;

/// <summary>
/// The example host on a database of its own, named after the one of the connection string and
/// emptied when the first host on it starts.
/// </summary>
public class HostIdentity : WebApplicationFactory<Program>
{
    public const string Admin = "admin@example.com";
    public const string PasswordAdmin = "Admin123!";

    /// <summary>
    /// Static and locked, so it is shared by every instance in the process. A later host on an
    /// already seen name reuses the data instead of deleting it again.
    /// </summary>
    private static readonly HashSet<string> BasesCreadas = [];
    private readonly Dictionary<string, string?> _ajustes;

    public string CarpetaEmails { get; } = Path.Combine(Path.GetTempPath(), "identity-tests", Guid.NewGuid().ToString("N"));
    public ConcurrentQueue<string> Avisos { get; } = new();

    public HostIdentity() : this("tests") { }

    internal HostIdentity(string sufijo, Dictionary<string, string?>? ajustes = null)
    {
        var config = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).AddEnvironmentVariables().Build();
        var cadena = new NpgsqlConnectionStringBuilder(config.GetConnectionString("Identity"));
        // The name is the configured one plus an underscore and the suffix; for example "identity"
        // with "tests" becomes "identity_tests".
        var baseDeDatos = cadena.Database = $"{cadena.Database}_{sufijo}";
        lock (BasesCreadas)
        {
            if (BasesCreadas.Add(baseDeDatos))
            {
                using var contexto = new DbContext(new DbContextOptionsBuilder().UseNpgsql(cadena.ConnectionString).Options);
                // The database is only deleted here; nothing in this class creates it again.
                contexto.Database.EnsureDeleted();
            }
        }
        // These two keys are set after the caller's settings are copied, so they replace any
        // caller entry with the same name.
        _ajustes = new(ajustes ?? []) { ["ConnectionStrings:Identity"] = cadena.ConnectionString, ["EnvioDeEmails:Carpeta"] = CarpetaEmails };
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (clave, valor) in _ajustes)
        {
            builder.UseSetting(clave, valor);
        }
        builder.ConfigureLogging(l => l.AddProvider(new RegistroAvisos(Avisos)));
    }

    public T Servicio<T>(Func<IServiceProvider, T> accion)
    {
        using var scope = Services.CreateScope();
        return accion(scope.ServiceProvider);
    }

    /// <summary>A client holding the token that login gives for these credentials.</summary>
    public async Task<HttpClient> ClienteAsync(string email = Admin, string password = PasswordAdmin)
    {
        var cliente = CreateClient();
        var respuesta = await cliente.PostAsJsonAsync("identity/login", new { email, password });
        respuesta.EnsureSuccessStatusCode();
        var token = (await respuesta.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return cliente;
    }

    /// <summary>The e-mails written so far, oldest first.</summary>
    public string[] Emails() => Directory.Exists(CarpetaEmails)
        ? [.. Directory.GetFiles(CarpetaEmails).Order().Select(File.ReadAllText)]
        : [];

    private class RegistroAvisos(ConcurrentQueue<string> avisos) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoria) => new Registro(categoria, avisos);
        public void Dispose() { }

        private class Registro(string categoria, ConcurrentQueue<string> avisos) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            /// <summary>
            /// Only Warning and above counts as enabled.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                // Only categories starting with "Dalrazo" are queued, each entry prefixed with its
                // category, so framework messages never reach the tests' assertions.
                if (IsEnabled(logLevel) && categoria.StartsWith("Dalrazo"))
                    avisos.Enqueue($"{categoria}: {formatter(state, exception)}");
            }
        }
    }
}

[CollectionDefinition("host")]
public class ColeccionHost : ICollectionFixture<HostIdentity>;
