/*
 * Tests authorization: which scopes open which policies and data filters, how long granted
 * permissions take to apply, the role and entity rules, and the Permisos and Roles types directly.
 * Cuentas creates scoped users over HTTP. HostConReloj lets a test move the memory cache clock
 * forward instead of waiting out the one-minute permission cache. Entity checks bypass HTTP: they
 * load a user's context in a DI scope and call IAuthorizationService. The host is a class fixture,
 * so its clock offset only grows across the tests in this class.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Dalrazo.Identity.Autorizacion;
using Dalrazo.Identity.Modelos.Dominio;
using Example;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Internal;

namespace Dalrazo.Identity.Tests;

/// <summary>Users of the tests: registered, granted scopes by the administrator, logged in.</summary>
internal static class Cuentas
{
    /// <summary>
    /// Registers a user with a random email through the administrator client, reads its id straight
    /// from AppDbContext, grants each scope, then logs in as that user. With no scopes given, the
    /// user holds no grants.
    /// </summary>
    public static async Task<(string Id, HttpClient Cliente)> NuevaAsync(HostIdentity host, HttpClient admin, params string[] alcances)
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        (await admin.PostAsJsonAsync("identity/register", new { email, password = "Passw0rd!", name = email })).EnsureSuccessStatusCode();
        var id = host.Servicio(s => s.GetRequiredService<AppDbContext>().Set<AppUser>().Single(u => u.Email == email).Id);
        foreach (var alcance in alcances)
            await ConcedeAsync(admin, id, alcance);
        return (id, await host.ClienteAsync(email, "Passw0rd!"));
    }

    /// <summary>
    /// Grants one scope to a user. An entity id limits the grant to that entity, and heredado marks
    /// it as reaching the entity's descendants.
    /// </summary>
    public static async Task ConcedeAsync(HttpClient admin, string id, string alcance, string? entidad = null, bool heredado = false)
        => (await admin.PostAsJsonAsync("identity/alcances-usuario", new { IdUsuario = id, IdAlcance = alcance, IdEntidad = entidad, Heredado = heredado })).EnsureSuccessStatusCode();

    /// <summary>
    /// Fails the test on any non-success status before parsing the body.
    /// </summary>
    public static async Task<JsonElement> JsonAsync(this HttpClient cliente, string ruta)
    {
        var respuesta = await cliente.GetAsync(ruta);
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Reads one string property from each item of an OData "value" array.
    /// </summary>
    public static string[] Valores(this JsonElement json, string propiedad)
        => [.. json.GetProperty("value").EnumerateArray().Select(v => v.GetProperty(propiedad).GetString()!)];
}

/// <summary>A host of its own whose memory cache runs on a clock the tests can move forward.</summary>
public class HostConReloj() : HostIdentity("permisos"), ISystemClock
{
    /// <summary>
    /// Offset added to the real time. Tests add 61 seconds to go just past the one-minute cache
    /// lifetime.
    /// </summary>
    public TimeSpan Adelanto { get; set; }
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + Adelanto;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Registers this instance as the memory cache clock, so moving Adelanto expires entries
        // immediately.
        builder.ConfigureServices(s => s.Configure<MemoryCacheOptions>(o => o.Clock = this));
    }
}

public class PermisosTests(HostConReloj host) : IClassFixture<HostConReloj>
{
    [Theory]
    [InlineData("usuarios")]
    [InlineData("yo/usuario")]
    [InlineData("roles")]
    [InlineData("roles-usuario")]
    [InlineData("alcances")]
    [InlineData("alcances-usuario")]
    [InlineData("alcances-rol")]
    [InlineData("perfiles")]
    [InlineData("yo/perfil")]
    [InlineData("culturas")]
    [InlineData("zonas-horarias")]
    [InlineData("auditorias")]
    [InlineData("info")]
    public async Task ElAdministradorPasaTodasLasPoliticas(string ruta)
    {
        var admin = await host.ClienteAsync();
        // The administrator gets 200 on each listed GET route, which covers the read policy of
        // every resource.
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"identity/{ruta}")).StatusCode);
    }

    [Fact]
    public async Task LosAlcancesConcedidosAbrenLasPoliticasYLosFiltrosTrasElMinutoDeCache()
    {
        var admin = await host.ClienteAsync();
        var (id, usuario) = await Cuentas.NuevaAsync(host, admin);
        // Without scopes, both the administrator route and the own-data route give 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.GetAsync("identity/usuarios")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.GetAsync("identity/yo/usuario")).StatusCode);

        await Cuentas.ConcedeAsync(admin, id, "yo.identity");
        // Grants only take effect once the cached permissions expire, so the clock moves past the
        // minute before each check.
        host.Adelanto += TimeSpan.FromSeconds(61);
        Assert.Equal(id, (await usuario.JsonAsync("identity/yo/usuario")).GetProperty("Id").GetString());
        // yo.identity opens only the own-user route, not the user list.
        Assert.Equal(HttpStatusCode.Forbidden, (await usuario.GetAsync("identity/usuarios")).StatusCode);

        await Cuentas.ConcedeAsync(admin, id, "identity.usuarios.view");
        host.Adelanto += TimeSpan.FromSeconds(61);
        // With the view scope, the user's list holds the same ids as the administrator's. Both are
        // sorted, so row order does not matter.
        Assert.Equal((await admin.JsonAsync("identity/usuarios")).Valores("Id").Order(), (await usuario.JsonAsync("identity/usuarios")).Valores("Id").Order());

        // A grant to a role reaches its members once their cached permissions expire.
        var rol = (await (await admin.PostAsJsonAsync("identity/roles", new { Nombre = $"rol-{Guid.NewGuid():N}" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetString();
        var (idMiembro, miembro) = await Cuentas.NuevaAsync(host, admin);
        (await admin.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = idMiembro, IdRol = rol })).EnsureSuccessStatusCode();
        // This 403 also loads the member's permissions into the cache, so the role grant below
        // only applies after the clock moves.
        Assert.Equal(HttpStatusCode.Forbidden, (await miembro.GetAsync("identity/usuarios")).StatusCode);
        (await admin.PostAsJsonAsync("identity/alcances-rol", new { IdRol = rol, IdAlcance = "identity.usuarios.view" })).EnsureSuccessStatusCode();
        host.Adelanto += TimeSpan.FromSeconds(61);
        Assert.Equal(HttpStatusCode.OK, (await miembro.GetAsync("identity/usuarios")).StatusCode);
    }

    [Theory]
    [InlineData("identity.perfiles.publicos.view", true, false, false)]
    [InlineData("identity.perfiles.publicos.view yo.identity.perfiles.view", true, false, true)]
    [InlineData("identity.perfiles.privados.view", false, true, true)]
    [InlineData("identity.perfiles", true, true, true)]
    public async Task LosPerfilesVisiblesSonLosQueDicenLosPermisos(string alcances, bool publico, bool privado, bool propio)
    {
        var admin = await host.ClienteAsync();
        var (idPublico, _) = await Cuentas.NuevaAsync(host, admin);
        var (idPrivado, _) = await Cuentas.NuevaAsync(host, admin);
        var perfilPublico = (await admin.JsonAsync($"identity/perfiles?$filter=IdUsuario eq '{idPublico}'")).Valores("Id")[0];
        (await admin.PutAsJsonAsync($"identity/perfiles/{perfilPublico}", new { EsPublico = true, Cultura = "es-ES", ZonaHoraria = "Europe/Madrid" })).EnsureSuccessStatusCode();
        var (id, usuario) = await Cuentas.NuevaAsync(host, admin, alcances.Split(' '));

        // The OData "in" filter limits the result to the three users of this case.
        var visibles = (await usuario.JsonAsync($"identity/perfiles?$filter=IdUsuario in ('{idPublico}','{idPrivado}','{id}')")).Valores("IdUsuario");
        // Maps each of the three users to whether their profile came back, in the same order as
        // the expected flags.
        Assert.Equal(new[] { publico, privado, propio }, new[] { idPublico, idPrivado, id }.Select(visibles.Contains));
    }

    [Fact]
    public async Task ElRolSuperAdministradorSoloLoVeElAdministrador()
    {
        var admin = await host.ClienteAsync();
        var nombre = $"rol-{Guid.NewGuid():N}";
        (await admin.PostAsJsonAsync("identity/roles", new { Nombre = nombre })).EnsureSuccessStatusCode();
        var (_, usuario) = await Cuentas.NuevaAsync(host, admin, "identity.roles.view");

        // The administrator sees the super-admin role, but a user with roles.view sees the new
        // role without it.
        Assert.Contains(ConstantesIdentity.Roles.SuperAdmin, (await admin.JsonAsync("identity/roles")).Valores("Nombre"));
        var roles = (await usuario.JsonAsync("identity/roles")).Valores("Nombre");
        Assert.Contains(nombre, roles);
        Assert.DoesNotContain(ConstantesIdentity.Roles.SuperAdmin, roles);
    }

    [Fact]
    public async Task LaComprobacionDeEntidadAceptaSusPermisosYLosHeredablesDeSusAncestros()
    {
        var admin = await host.ClienteAsync();
        // A unique permission name keeps this scope apart from data left by other tests in the
        // class.
        var permiso = $"proyectos-{Guid.NewGuid():N}.view";
        host.Servicio(s =>
        {
            var bd = s.GetRequiredService<AppDbContext>();
            // Adds the scope directly to the database: it applies to the "proyecto" entity set,
            // can be inherited, and carries one permission with its own name.
            bd.Add(new Scope<AppUser> { Id = permiso, EntitySet = "proyecto", Heritable = true, Permissions = [permiso] });
            return bd.SaveChanges();
        });
        var (id, _) = await Cuentas.NuevaAsync(host, admin);
        await Cuentas.ConcedeAsync(admin, id, permiso, "p1");
        await Cuentas.ConcedeAsync(admin, id, permiso, "p2", heredado: true);
        await Cuentas.ConcedeAsync(admin, id, permiso, "p3");

        // Builds a task whose only ancestor is the given project.
        Entidad Tarea(string proyecto) => new() { Id = "t1", Tipo = "tarea", Ancestros = [new() { Id = proyecto, Tipo = "proyecto" }] };
        // p1 is granted directly. p2 reaches its task because that grant is inherited. p3's grant
        // is not inherited, so its task is refused. p4 has no grant at all.
        Assert.True(await AutorizaAsync(id, new Entidad { Id = "p1", Tipo = "proyecto" }, permiso));
        Assert.True(await AutorizaAsync(id, Tarea("p2"), permiso));
        Assert.False(await AutorizaAsync(id, Tarea("p3"), permiso));
        Assert.False(await AutorizaAsync(id, new Entidad { Id = "p4", Tipo = "proyecto" }, permiso));
    }

    /// <summary>Authorizes as a request of that user would: its context loaded, then the policy checked.</summary>
    private async Task<bool> AutorizaAsync(string userId, Entidad entidad, string politica)
    {
        using var scope = host.Services.CreateScope();
        // A non-empty authentication type marks the identity as authenticated, and NameIdentifier
        // carries the user id.
        var usuario = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId)], "Bearer"));
        // Scoped services read the user through IHttpContextAccessor, so a context is set before
        // anything resolves the user.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = usuario, RequestServices = scope.ServiceProvider };
        // Loads the user's context before the check, in the same order a request follows.
        await scope.ServiceProvider.GetRequiredService<ILoaderContextoUsuario>().LoadContextoUsuarioAsync();
        return (await scope.ServiceProvider.GetRequiredService<IAuthorizationService>().AuthorizeAsync(usuario, entidad, politica)).Succeeded;
    }

    [Fact]
    public void ReglasDePermisosYRoles()
    {
        Permisos.Permiso P(string id, string? tipo = null, string? entidad = null, bool heredable = false)
            => new() { Id = id, EntidadTipo = tipo, EntidadId = entidad, Heredable = heredable };
        // The "d" row has a type but no entity id, and the last "a" row adds an entity grant next
        // to the global one.
        var permisos = new Permisos([P("a"), P("b", "proyecto", "1", true), P("c", "proyecto", "2"), P("d", "proyecto"), P("a", "proyecto", "9")]);

        // Global grants count everywhere; entity grants only for their entity; half-entity rows not at all.
        Assert.True(permisos.HayPermisoGlobal("a"));
        // Even with an entity row for "a", the entity-list check reports false, because "a" is
        // also granted globally.
        Assert.False(permisos.HayPermisosDeEntidad("a", "proyecto", out _));
        Assert.False(permisos.HayPermisoGlobal("b"));
        // HayPermiso accepts any grant, global or entity, so the entity-only "b" counts.
        Assert.True(permisos.HayPermiso("b"));
        Assert.True(permisos.HayPermisoDeEntidad("b", "proyecto", "1", out var heredable) && heredable);
        Assert.True(permisos.HayPermisoDeEntidad("c", "proyecto", "2", out heredable) && !heredable);
        Assert.False(permisos.HayPermisoDeEntidad("b", "proyecto", "2", out _));
        Assert.False(permisos.HayPermiso("d"));
        // With true, only inheritable grants are listed: "b" gives ["1"], while "c" has only a
        // non-inheritable grant and gives nothing.
        Assert.True(permisos.HayPermisosDeEntidad("b", "proyecto", true, out var ids) && ids.SequenceEqual(["1"]));
        Assert.False(permisos.HayPermisosDeEntidad("c", "proyecto", true, out _));
        Assert.True(Permisos.Todos().HayPermisoGlobal("x"));

        // An actor chain keeps only what every link holds: entity grants survive against a global
        // grant or the same entity, inheritable only when both are.
        var actor = new Permisos([P("b"), P("c", "proyecto", "2", true), P("a", "proyecto", "5"), P("e")]);
        // For "a", a global grant meets the actor's entity 5, and entity 5 survives. For "b",
        // entity 1 meets the actor's global grant and survives, still inheritable. For "c",
        // inheritable meets non-inheritable, giving non-inheritable. "e" is held only by the actor
        // and is dropped.
        var cadena = Permisos.Interseccion(permisos, actor);
        Assert.False(cadena.HayPermisoGlobal("a"));
        Assert.True(cadena.HayPermisoDeEntidad("a", "proyecto", "5", out _));
        Assert.True(cadena.HayPermisoDeEntidad("b", "proyecto", "1", out heredable) && heredable);
        Assert.True(cadena.HayPermisoDeEntidad("c", "proyecto", "2", out heredable) && !heredable);
        Assert.False(cadena.HayPermiso("e"));
        Assert.True(Permisos.Interseccion(Permisos.Todos(), actor).HayPermisoGlobal("e"));
        Assert.False(Permisos.Interseccion(Permisos.Todos(), actor).HayPermisoGlobal("a"));

        // Only the super-admin role held globally is the super-admin.
        Roles R(string? tipo, string? entidad) => new([new Roles.Rol { Nombre = ConstantesIdentity.Roles.SuperAdmin, EntidadTipo = tipo, EntidadId = entidad }]);
        Assert.True(R(null, null).EsSuperAdmin());
        Assert.False(R("proyecto", "1").EsSuperAdmin());
        Assert.True(R("proyecto", "1").HayRolDeEntidad(ConstantesIdentity.Roles.SuperAdmin, "proyecto", "1"));
        Assert.False(Roles.Ninguno().EsSuperAdmin());
    }
}
