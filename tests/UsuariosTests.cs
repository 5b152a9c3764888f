/*
 * Integration tests for the users OData endpoint, covering create, read, edit and soft delete,
 * query options, rejected input, and 401 versus 403 responses. Every test gets its HTTP clients
 * and service access from the HostIdentity fixture, which is shared by the "host" collection.
 * Respuestas extensions await a request, assert its status and parse the body, so each call chains
 * into .Json() or .Estado(). Emails and names carry a Unico suffix so rows left by other tests in
 * the shared database never match.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Example;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Tests;

/// <summary>Answers of the OData endpoints, read as JSON.</summary>
internal static class Respuestas
{
    /// <summary>
    /// The body is read before the assert so a failure message shows both the status code and the
    /// server's text. An empty body, as in a 204, yields a default JsonElement instead of a parse
    /// exception.
    /// </summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> peticion, HttpStatusCode esperado = HttpStatusCode.OK)
    {
        var respuesta = await peticion;
        var texto = await respuesta.Content.ReadAsStringAsync();
        Assert.True(esperado == respuesta.StatusCode, $"{(int)respuesta.StatusCode}: {texto}");
        return texto.Length == 0 ? default : JsonDocument.Parse(texto).RootElement;
    }

    /// <summary>
    /// Only the status is compared. The body is never read.
    /// </summary>
    public static async Task Estado(this Task<HttpResponseMessage> peticion, HttpStatusCode esperado)
        => Assert.Equal(esperado, (await peticion).StatusCode);

    /// <summary>
    /// Throws if the property is missing or is not a string.
    /// </summary>
    public static string Texto(this JsonElement e, string propiedad) => e.GetProperty(propiedad).GetString()!;

    /// <summary>
    /// OData collections wrap their rows in a "value" array, which is copied here into an array for
    /// Single and indexing.
    /// </summary>
    public static JsonElement[] Valores(this JsonElement e) => [.. e.GetProperty("value").EnumerateArray()];

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. The first 10 are enough to keep test
    /// data apart.
    /// </summary>
    public static string Unico() => Guid.NewGuid().ToString("N")[..10];
}

[Collection("host")]
public class UsuariosTests(HostIdentity host)
{
    [Fact]
    public async Task CreaLeeEditaYBorraUnUsuario()
    {
        var admin = await host.ClienteAsync();
        var email = $"u{Respuestas.Unico()}@example.com";

        // No password is sent, so the new user reports TienePassword false and is sent a welcome
        // email, which the host captures.
        var creado = await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = "nuevo", Email = email }).Json();
        var id = creado.Texto("Id");
        Assert.False(creado.GetProperty("TienePassword").GetBoolean());
        Assert.Contains(host.Emails(), e => e.Contains($"To: {email}") && e.Contains("Bienvenido"));

        Assert.Equal(email, (await admin.GetAsync($"identity/usuarios/{id}").Json()).Texto("Email"));

        var editado = await admin.PutAsJsonAsync($"identity/usuarios/{id}", new { Nombre = "editado", Email = "e" + email, Telefono = "600" }).Json();
        Assert.Equal(("editado", "600"), (editado.Texto("Nombre"), editado.Texto("Telefono")));
        var lista = await admin.GetAsync($"identity/usuarios?$filter=Id eq '{id}'").Json();
        Assert.Equal("e" + email, Assert.Single(lista.Valores()).Texto("Email"));

        // After the 204, a GET returns 404, yet the row still exists with IsDeleted set.
        // IgnoreQueryFilters is needed to read a row the context's filters hide.
        await admin.DeleteAsync($"identity/usuarios/{id}").Estado(HttpStatusCode.NoContent);
        await admin.GetAsync($"identity/usuarios/{id}").Estado(HttpStatusCode.NotFound);
        Assert.True(host.Servicio(s => s.GetRequiredService<AppDbContext>().Set<AppUser>().IgnoreQueryFilters().Single(u => u.Id == id).IsDeleted));
    }

    [Fact]
    public async Task AplicaLasOpcionesDeConsulta()
    {
        var admin = await host.ClienteAsync();
        var prefijo = "q" + Respuestas.Unico();
        var a = (await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = prefijo + "a", Email = $"{prefijo}a@example.com" }).Json()).Texto("Id");
        await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = prefijo + "b", Email = $"{prefijo}b@example.com" }).Json();
        // The prefix filter matches only the two users created above. Descending order puts "b"
        // first.
        var consulta = $"identity/usuarios?$filter=startswith(Nombre,'{prefijo}')&$orderby=Nombre desc&$select=Nombre";

        var primero = Assert.Single((await admin.GetAsync(consulta + "&$top=1").Json()).Valores());
        Assert.Equal(prefijo + "b", primero.Texto("Nombre"));
        // $select removes every property except Nombre.
        Assert.Equal(new[] { "Nombre" }, primero.EnumerateObject().Select(p => p.Name));
        // @odata.count counts all matches (2), ignoring $top=1.
        Assert.Equal(2, (await admin.GetAsync(consulta + "&$top=1&$count=true").Json()).GetProperty("@odata.count").GetInt32());
        // Skipping the first of the descending pair leaves "a".
        Assert.Equal(prefijo + "a", Assert.Single((await admin.GetAsync(consulta + "&$skip=1").Json()).Valores()).Texto("Nombre"));

        // $expand embeds the profile, whose IdUsuario points back to the user.
        var conPerfil = Assert.Single((await admin.GetAsync($"identity/usuarios?$filter=Id eq '{a}'&$expand=Perfil").Json()).Valores());
        Assert.Equal(a, conPerfil.GetProperty("Perfil").Texto("IdUsuario"));
        var ficha = await admin.GetAsync($"identity/usuarios/{a}?$select=Email&$expand=Perfil").Json();
        Assert.Equal(($"{prefijo}a@example.com", a), (ficha.Texto("Email"), ficha.GetProperty("Perfil").Texto("IdUsuario")));
    }

    [Fact]
    public async Task RechazaCuerposYOpcionesNoValidosEIdsDesconocidos()
    {
        var admin = await host.ClienteAsync();
        var email = $"r{Respuestas.Unico()}@example.com";
        var id = (await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = "r", Email = email }).Json()).Texto("Id");

        // A client-supplied Id and an empty Email are both reported, keyed by property name in
        // "errors".
        var errores = (await admin.PostAsJsonAsync("identity/usuarios", new { Id = "fijo", Nombre = "x", Email = "" }).Json(HttpStatusCode.BadRequest)).GetProperty("errors");
        Assert.True(errores.TryGetProperty("Id", out _) && errores.TryGetProperty("Email", out _));
        await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = "x" }).Estado(HttpStatusCode.BadRequest);
        // Query options are rejected on a PUT, and $filter is rejected on a single-entity GET.
        await admin.PutAsJsonAsync($"identity/usuarios/{id}?$expand=Perfil", new { Nombre = "r", Email = email }).Estado(HttpStatusCode.BadRequest);
        await admin.GetAsync($"identity/usuarios/{id}?$filter=Nombre eq 'r'").Estado(HttpStatusCode.BadRequest);
        // A truncated filter expression returns a parser message in "detail".
        Assert.Contains("Expression expected", (await admin.GetAsync("identity/usuarios?$filter=Nombre eq").Json(HttpStatusCode.BadRequest)).Texto("detail"));

        await admin.GetAsync("identity/usuarios/desconocido").Estado(HttpStatusCode.NotFound);
        await admin.PutAsJsonAsync("identity/usuarios/desconocido", new { Nombre = "r", Email = email }).Estado(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task SinTokenResponde401YSinPermisoResponde403()
    {
        var admin = await host.ClienteAsync();
        var email = $"s{Respuestas.Unico()}@example.com";
        var id = (await admin.PostAsJsonAsync("identity/usuarios", new { Nombre = "s" + Respuestas.Unico(), Email = email }).Json()).Texto("Id");
        // Servicio runs the delegate against the host's services. .Result blocks because the
        // delegate is synchronous.
        Assert.True(host.Servicio(s =>
        {
            var usuarios = s.GetRequiredService<UserManager<AppUser>>();
            return usuarios.AddPasswordAsync(usuarios.FindByIdAsync(id).Result!, "Sin12345!").Result.Succeeded;
        }));

        // A client with no token gets 401. A logged-in user without permissions gets 403 on list,
        // fetch, create and delete.
        await host.CreateClient().GetAsync("identity/usuarios").Estado(HttpStatusCode.Unauthorized);
        var sinPermisos = await host.ClienteAsync(email, "Sin12345!");
        await sinPermisos.GetAsync("identity/usuarios").Estado(HttpStatusCode.Forbidden);
        await sinPermisos.GetAsync($"identity/usuarios/{id}").Estado(HttpStatusCode.Forbidden);
        await sinPermisos.PostAsJsonAsync("identity/usuarios", new { Nombre = "x", Email = "x@example.com" }).Estado(HttpStatusCode.Forbidden);
        await sinPermisos.DeleteAsync($"identity/usuarios/{id}").Estado(HttpStatusCode.Forbidden);
    }
}
