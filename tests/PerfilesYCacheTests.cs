/*
 * Tests profile reads and edits by the administrator and by each user on their own profile, the
 * culture and time zone lists, and the caching of the current user's data. The class shares the
 * "host" collection fixture, so every test makes fresh accounts through Cuentas.NuevaAsync.
 * Profiles are found by filtering on IdUsuario, because a profile has its own Id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrazo.Identity.Tests;

[Collection("host")]
public class PerfilesYCacheTests(HostIdentity host)
{
    [Fact]
    public async Task ElAdministradorListaLeeYEditaPerfiles()
    {
        var admin = await host.ClienteAsync();
        var (id, _) = await Cuentas.NuevaAsync(host, admin);
        // The OData filter on IdUsuario finds the new user's profile, and Single also asserts that
        // the user has exactly one profile.
        var perfil = (await admin.JsonAsync($"identity/perfiles?$filter=IdUsuario eq '{id}'")).Valores("Id").Single();

        var cambios = new { Genero = "Mujer", Cultura = "en-US", ZonaHoraria = "Europe/Madrid", Nombre = "Ada", Apellido = "Lovelace" };
        (await admin.PutAsJsonAsync($"identity/perfiles/{perfil}", cambios)).EnsureSuccessStatusCode();
        var leido = await admin.JsonAsync($"identity/perfiles/{perfil}");
        Assert.Equal(id, leido.GetProperty("IdUsuario").GetString());
        // Anonymous types compare by value, property by property, so this checks that all five
        // edited fields come back unchanged.
        Assert.Equal(cambios, new { Genero = leido.GetProperty("Genero").GetString()!, Cultura = leido.GetProperty("Cultura").GetString()!,
            ZonaHoraria = leido.GetProperty("ZonaHoraria").GetString()!, Nombre = leido.GetProperty("Nombre").GetString()!, Apellido = leido.GetProperty("Apellido").GetString()! });

        // A user id is not a profile id, so using it in the profile route gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"identity/perfiles/{id}")).StatusCode);
        // An empty culture, an unknown time zone and an IdUsuario in the body are each rejected
        // with 400. A profile cannot be moved to another user.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"identity/perfiles/{perfil}", new { Cultura = "", ZonaHoraria = "Europe/Madrid" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"identity/perfiles/{perfil}", new { Cultura = "es-ES", ZonaHoraria = "Europa/Ninguna" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"identity/perfiles/{perfil}", new { IdUsuario = id, Cultura = "es-ES", ZonaHoraria = "Europe/Madrid" })).StatusCode);
    }

    [Fact]
    public async Task ConYoPerfilesCadaUnoLeeYEditaSoloElSuyo()
    {
        var admin = await host.ClienteAsync();
        // Only the yo.identity.perfiles scope is granted, which opens the user's own profile
        // routes.
        var (id, usuario) = await Cuentas.NuevaAsync(host, admin, "yo.identity.perfiles");
        var (otro, _) = await Cuentas.NuevaAsync(host, admin);
        var perfilOtro = (await admin.JsonAsync($"identity/perfiles?$filter=IdUsuario eq '{otro}'")).Valores("Id").Single();

        (await usuario.PutAsJsonAsync("identity/yo/perfil", new { Cultura = "fr-FR", ZonaHoraria = "Europe/Paris", Nombre = "Propio" })).EnsureSuccessStatusCode();
        var propio = await usuario.JsonAsync("identity/yo/perfil");
        Assert.Equal((id, "fr-FR", "Propio"), (propio.GetProperty("IdUsuario").GetString(), propio.GetProperty("Cultura").GetString(), propio.GetProperty("Nombre").GetString()));

        // The own-profile scope opens none of the administrator routes: listing, reading or
        // editing someone else's profile all give 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.GetAsync("identity/perfiles")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.GetAsync($"identity/perfiles/{perfilOtro}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.PutAsJsonAsync($"identity/perfiles/{perfilOtro}", new { Cultura = "fr-FR", ZonaHoraria = "Europe/Paris" })).StatusCode);
    }

    [Theory]
    [InlineData("culturas", "es-")]
    [InlineData("zonas-horarias", "Europe/")]
    public async Task CulturasYZonasHorariasAdmitenFilterYTop(string ruta, string prefijo)
    {
        // A user with only the own-profile scope can read both lists.
        var (_, usuario) = await Cuentas.NuevaAsync(host, await host.ClienteAsync(), "yo.identity.perfiles");
        // More than two entries before filtering means the $top=2 below really cuts the result.
        Assert.True((await usuario.JsonAsync($"identity/{ruta}")).Valores("Id").Length > 2);
        var ids = (await usuario.JsonAsync($"identity/{ruta}?$filter=startswith(Id,'{prefijo}')&$top=2")).Valores("Id");
        Assert.Equal(2, ids.Length);
        Assert.All(ids, i => Assert.StartsWith(prefijo, i));
    }

    [Fact]
    public async Task MiUsuarioSeSirveDeLaCacheHastaQueElUsuarioOSuPerfilCambian()
    {
        var admin = await host.ClienteAsync();
        var (id, usuario) = await Cuentas.NuevaAsync(host, admin, "yo.identity");
        // Reads the current user with the profile expanded. The Age header is taken as the sign
        // that the response came from the cache. Passing sinCache sends Cache-Control: no-cache.
        async Task<(bool DeCache, string Nombre, string Perfil)> YoAsync(bool sinCache = false)
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Get, "identity/yo/usuario?$expand=Perfil");
            if (sinCache)
                peticion.Headers.CacheControl = new() { NoCache = true };
            var respuesta = await usuario.SendAsync(peticion);
            var json = await respuesta.Content.ReadFromJsonAsync<JsonElement>();
            // A normal request must get Cache-Control private with max-age 60. A no-cache request
            // must not get that header.
            Assert.Equal(!sinCache, respuesta.Headers.CacheControl is { Private: true, MaxAge.TotalSeconds: 60 });
            // A missing profile name is read as "", so the tuple never holds null.
            return (respuesta.Headers.Age != null, json.GetProperty("Nombre").GetString()!, json.GetProperty("Perfil").GetProperty("Nombre").GetString() ?? "");
        }

        // First call misses, second is served from cache, and a no-cache request bypasses it.
        Assert.False((await YoAsync()).DeCache);
        Assert.True((await YoAsync()).DeCache);
        Assert.False((await YoAsync(sinCache: true)).DeCache);

        (await usuario.PutAsJsonAsync("identity/yo/perfil", new { Cultura = "es-ES", ZonaHoraria = "Europe/Madrid", Nombre = "Nuevo" })).EnsureSuccessStatusCode();
        // Editing the own profile drops the cached entry. The next read is fresh with the new
        // name, and the one after is cached again.
        var fresco = await YoAsync();
        Assert.Equal((false, "Nuevo"), (fresco.DeCache, fresco.Perfil));
        Assert.True((await YoAsync()).DeCache);

        (await admin.PutAsJsonAsync($"identity/usuarios/{id}", new { Nombre = "Renombrado", Email = (await usuario.JsonAsync("identity/yo/usuario")).GetProperty("Email").GetString() })).EnsureSuccessStatusCode();
        fresco = await YoAsync();
        Assert.Equal((false, "Renombrado"), (fresco.DeCache, fresco.Nombre));

        (await usuario.PostAsJsonAsync("identity/info", new { newUserName = "Propio" })).EnsureSuccessStatusCode();
        fresco = await YoAsync();
        Assert.Equal((false, "Propio"), (fresco.DeCache, fresco.Nombre));
    }
}
