/*
 * Tests how configuration under Identity:Endpoints changes the exposed API: a prefix moves every
 * endpoint, switches remove single endpoints, and a setting renames a tag. Each case builds its
 * own HostIdentity from a configuration dictionary, then checks real HTTP status codes together
 * with the tag metadata read straight from the routing EndpointDataSource.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Tests;

public class OpcionesEndpointsTests
{
    /// <summary>
    /// Collects the tags of every endpoint whose controller action has this name, without
    /// duplicates, so tag settings can be checked without calling the endpoint.
    /// </summary>
    private static string[] Etiquetas(HostIdentity host, string accion) => host.Services.GetRequiredService<EndpointDataSource>().Endpoints
        .Where(e => e.Metadata.GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>()?.ActionName == accion)
        .SelectMany(e => e.Metadata.GetOrderedMetadata<ITagsMetadata>()).SelectMany(t => t.Tags).Distinct().ToArray();

    /// <summary>
    /// Logs in as the administrator at the given route prefix and puts the returned accessToken on
    /// the client as a Bearer header, so every later call on that client is authenticated.
    /// </summary>
    private static async Task<HttpClient> ClienteAsync(HostIdentity host, string ruta)
    {
        var cliente = host.CreateClient();
        var login = await cliente.PostAsJsonAsync($"{ruta}login", new { email = HostIdentity.Admin, password = HostIdentity.PasswordAdmin });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return cliente;
    }

    [Theory]
    [InlineData(null, "identity/")]
    [InlineData("api/identity", "api/identity/")]
    [InlineData("", "")]
    public async Task ElPrefijoColocaLosEndpoints(string? prefijo, string ruta)
    {
        // A null prefix adds no configuration key, so the default "identity/" applies. The host
        // name includes the prefix length ("prefijo", "prefijo12", "prefijo0"), so each case gets
        // a distinct name.
        using var host = new HostIdentity($"prefijo{prefijo?.Length}", prefijo == null ? null : new() { ["Identity:Endpoints:Prefijo"] = prefijo });
        var cliente = await ClienteAsync(host, ruta);

        foreach (var endpoint in new[] { "usuarios", "roles", "yo/usuario" })
        {
            Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync(ruta + endpoint)).StatusCode);
        }
        // With no prefix set, "identity/usuarios" is the live route, so the 404 check only holds
        // when a prefix moved it. An empty prefix puts the routes at the root.
        if (prefijo != null)
        {
            Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("identity/usuarios")).StatusCode);
        }
        // Tags do not depend on the prefix: user actions keep "Identity.Usuarios" and login keeps
        // "Identity".
        Assert.Equal(["Identity.Usuarios"], Etiquetas(host, "GetUsuarios"));
        Assert.Equal(["Identity"], Etiquetas(host, "Login"));
    }

    [Fact]
    public async Task LosInterruptoresQuitanSoloSusEndpoints()
    {
        using var host = new HostIdentity("interruptores", new()
        {
            ["Identity:Endpoints:DeshabilitarLogin"] = "true",
            ["Identity:Endpoints:DeshabilitarCreacionUsuarios"] = "true",
            ["Identity:Endpoints:DeshabilitarGestionRoles"] = "true",
            ["Identity:Endpoints:EtiquetaRoles"] = "Roles",
        });
        // Login is disabled, so this client never gets a token and stays anonymous.
        var cliente = host.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await cliente.PostAsJsonAsync("identity/login", new { email = HostIdentity.Admin, password = HostIdentity.PasswordAdmin })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await cliente.PostAsJsonAsync("identity/register", new { email = "interruptor@example.com", password = "Interruptor1!", name = "interruptor" })).StatusCode);
        // The POST of users is gone while its route still answers other methods; without a token
        // an existing endpoint answers 401.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await cliente.PostAsJsonAsync("identity/usuarios", new { Nombre = "x", Email = "x@example.com" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cliente.GetAsync("identity/usuarios")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("identity/roles")).StatusCode);
        // The disabled role management is also gone from the OData $metadata document, not just
        // from routing.
        Assert.DoesNotContain("Name=\"roles\"", await cliente.GetStringAsync("$metadata"));
        // EtiquetaRoles replaces the default tag of the user-role actions with "Roles".
        Assert.Equal(["Roles"], Etiquetas(host, "GetRolesUsuario"));
    }
}
