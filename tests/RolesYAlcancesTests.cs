/*
 * Tests create, read, update and delete for roles, user roles, scopes and scope grants over HTTP,
 * including the protections of the super-admin role and the data filters applied to OData
 * expansions. The class uses the shared "host" collection fixture, so names come from
 * Respuestas.Unico and queries filter on the rows each test created. Responses go through helpers
 * that check the status (Estado, Json) and read fields (Texto, Valores).
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrazo.Identity.Tests;

[Collection("host")]
public class RolesYAlcancesTests(HostIdentity host)
{
    /// <summary>
    /// Posts the body and returns the Id field of the created entity.
    /// </summary>
    private static async Task<string> CreaAsync(HttpClient cliente, string ruta, object cuerpo)
        => (await cliente.PostAsJsonAsync(ruta, cuerpo).Json()).Texto("Id");

    private static Task<string> CreaUsuarioAsync(HttpClient cliente)
        => CreaAsync(cliente, "identity/usuarios", new { Nombre = "u" + Respuestas.Unico(), Email = $"{Respuestas.Unico()}@example.com" });

    /// <summary>
    /// After a delete, reading, updating and deleting the same id must each give 404.
    /// </summary>
    private static async Task NoExisteAsync(HttpClient cliente, string ruta, object cuerpo)
    {
        await cliente.GetAsync(ruta).Estado(HttpStatusCode.NotFound);
        await cliente.PutAsJsonAsync(ruta, cuerpo).Estado(HttpStatusCode.NotFound);
        await cliente.DeleteAsync(ruta).Estado(HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task CreaLeeRenombraYBorraUnRolPeroNoElSuperAdministrador()
    {
        var admin = await host.ClienteAsync();
        var nombre = "rol" + Respuestas.Unico();
        var id = await CreaAsync(admin, "identity/roles", new { Nombre = nombre });
        Assert.Equal(nombre, (await admin.GetAsync($"identity/roles/{id}").Json()).Texto("Nombre"));
        await admin.PutAsJsonAsync($"identity/roles/{id}", new { Nombre = nombre + "b" }).Json();
        // The new name still starts with the old one, so the prefix filter with $top=1 finds
        // exactly the renamed role, and $select still returns Nombre.
        var lista = await admin.GetAsync($"identity/roles?$filter=startswith(Nombre,'{nombre}')&$orderby=Nombre&$top=1&$select=Nombre").Json();
        Assert.Equal(nombre + "b", Assert.Single(lista.Valores()).Texto("Nombre"));
        await admin.DeleteAsync($"identity/roles/{id}").Estado(HttpStatusCode.NoContent);
        await NoExisteAsync(admin, $"identity/roles/{id}", new { Nombre = nombre });

        var super = Assert.Single((await admin.GetAsync($"identity/roles?$filter=Nombre eq '{ConstantesIdentity.Roles.SuperAdmin}'").Json()).Valores()).Texto("Id");
        // A grant is given to the super-admin role, so there is one to try to remove below.
        var alcanceDelSuper = await CreaAsync(admin, "identity/alcances-rol", new { IdRol = super, IdAlcance = "identity.roles" });
        foreach (var peticion in new Func<Task<HttpResponseMessage>>[] { () => admin.PutAsJsonAsync($"identity/roles/{super}", new { Nombre = "Otro" }), () => admin.DeleteAsync($"identity/roles/{super}"),
            () => admin.DeleteAsync($"identity/alcances-rol/{alcanceDelSuper}") })
        {
            // Renaming the role, deleting it and removing its scope grant are each refused with
            // 400. The error sits under the empty key, and its first message names
            // SuperAdministrador.
            var errores = (await peticion().Json(HttpStatusCode.BadRequest)).GetProperty("errors").GetProperty("");
            Assert.Contains("SuperAdministrador", errores[0].GetString());
        }
        Assert.Equal(ConstantesIdentity.Roles.SuperAdmin, (await admin.GetAsync($"identity/roles/{super}").Json()).Texto("Nombre"));
    }

    [Fact]
    public async Task DaYQuitaUnRolAUnUsuarioSoloSiLaEntidadCasaConLaDelRol()
    {
        var admin = await host.ClienteAsync();
        var usuario = await CreaUsuarioAsync(admin);
        var rol = await CreaAsync(admin, "identity/roles", new { Nombre = "rol" + Respuestas.Unico() });
        // This role is bound to entity "Proyecto" 7, so it can only be assigned for that entity.
        var rolDeProyecto = await CreaAsync(admin, "identity/roles", new { Nombre = "rol" + Respuestas.Unico(), TipoEntidad = "Proyecto", IdEntidad = "7" });

        var id = await CreaAsync(admin, "identity/roles-usuario", new { IdUsuario = usuario, IdRol = rol });
        await CreaAsync(admin, "identity/roles-usuario", new { IdUsuario = usuario, IdRol = rolDeProyecto, IdEntidad = "7" });
        // Filtering on IdEntidad ne null leaves only the project role's assignment.
        var lista = await admin.GetAsync($"identity/roles-usuario?$filter=IdUsuario eq '{usuario}' and IdEntidad ne null&$orderby=IdRol&$top=1&$select=IdRol").Json();
        Assert.Equal(rolDeProyecto, Assert.Single(lista.Valores()).Texto("IdRol"));

        // A plain role given an entity, the project role with another entity, and the project role
        // with no entity are each rejected with an error on IdEntidad.
        foreach (var (idRol, idEntidad) in new[] { (rol, "7"), (rolDeProyecto, "8"), (rolDeProyecto, (string?)null) })
        {
            var errores = (await admin.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = usuario, IdRol = idRol, IdEntidad = idEntidad }).Json(HttpStatusCode.BadRequest)).GetProperty("errors");
            Assert.True(errores.TryGetProperty("IdEntidad", out _));
        }
        // An unknown role or user gives 404, and assigning the same project role again gives 409.
        await admin.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = usuario, IdRol = "desconocido" }).Estado(HttpStatusCode.NotFound);
        await admin.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = "desconocido", IdRol = rol }).Estado(HttpStatusCode.NotFound);
        await admin.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = usuario, IdRol = rolDeProyecto, IdEntidad = "7" }).Estado(HttpStatusCode.Conflict);

        await admin.DeleteAsync($"identity/roles-usuario/{id}").Estado(HttpStatusCode.NoContent);
        await admin.DeleteAsync($"identity/roles-usuario/{id}").Estado(HttpStatusCode.NotFound);
        // No assignment of the plain role remains for anyone.
        Assert.Empty((await admin.GetAsync($"identity/roles-usuario?$filter=IdRol eq '{rol}'").Json()).Valores());
    }

    [Fact]
    public async Task LosRolesExpandidosPasanPorElFiltroDeRolesDeUsuario()
    {
        var admin = await host.ClienteAsync();
        // The user can view users and roles but not user-role assignments.
        var (_, usuario) = await Cuentas.NuevaAsync(host, admin, "identity.usuarios.view", "identity.roles.view");
        var consulta = $"identity/usuarios?$filter=Email eq '{HostIdentity.Admin}'&$expand=Roles";
        Assert.NotEmpty(Assert.Single((await admin.GetAsync(consulta).Json()).Valores()).GetProperty("Roles").EnumerateArray());
        // The expanded Roles pass through the user-role filter, so this user gets an empty array
        // where the administrator sees entries.
        Assert.Empty(Assert.Single((await usuario.GetAsync(consulta).Json()).Valores()).GetProperty("Roles").EnumerateArray());
    }

    [Fact]
    public async Task UnRolExpandidoQueElFiltroDeRolesRechazaEsNull()
    {
        var admin = await host.ClienteAsync();
        var (_, usuario) = await Cuentas.NuevaAsync(host, admin, "identity.usuarios.view", "identity.roles.view", "identity.roles-usuario.view");
        var consulta = $"identity/usuarios?$filter=Email eq '{HostIdentity.Admin}'&$expand=Roles($expand=Rol)";
        // The administrator holds exactly one role assignment, and Rol is its expanded role.
        static JsonElement Rol(JsonElement lista) => Assert.Single(Assert.Single(lista.Valores()).GetProperty("Roles").EnumerateArray()).GetProperty("Rol");
        Assert.Equal(ConstantesIdentity.Roles.SuperAdmin, Rol(await admin.GetAsync(consulta).Json()).Texto("Nombre"));
        // With the assignment visible, the role filter still hides the super-admin role, so the
        // expanded Rol is null rather than dropping the row.
        Assert.Equal(JsonValueKind.Null, Rol(await usuario.GetAsync(consulta).Json()).ValueKind);
    }

    [Fact]
    public async Task ListaYLeeLosAlcancesSembrados()
    {
        var admin = await host.ClienteAsync();
        // Exactly 21 scopes are seeded.
        Assert.Equal(21, (await admin.GetAsync("identity/alcances?$select=Id").Json()).Valores().Length);
        // Sorted by Id in descending order, the last scope under the own-profile prefix is its
        // .view scope.
        var ultimo = Assert.Single((await admin.GetAsync("identity/alcances?$filter=startswith(Id,'yo.identity.perfiles')&$orderby=Id desc&$top=1&$select=Id").Json()).Valores());
        Assert.Equal("yo.identity.perfiles.view", ultimo.Texto("Id"));

        var alcance = await admin.GetAsync("identity/alcances/identity.roles").Json();
        Assert.Contains("identity.roles.view", alcance.GetProperty("Permisos").EnumerateArray().Select(p => p.GetString()));
        // $top is refused on a single-entity read with 400, and an unknown id gives 404.
        await admin.GetAsync("identity/alcances/identity.roles?$top=1").Estado(HttpStatusCode.BadRequest);
        await admin.GetAsync("identity/alcances/desconocido").Estado(HttpStatusCode.NotFound);
    }

    [Theory]
    [InlineData("alcances-rol", "IdRol")]
    [InlineData("alcances-usuario", "IdUsuario")]
    public async Task ConcedeEditaYQuitaUnAlcance(string ruta, string campo)
    {
        var admin = await host.ClienteAsync();
        // Depending on the case, the holder is a new role or a new user.
        var titular = campo == "IdRol" ? await CreaAsync(admin, "identity/roles", new { Nombre = "rol" + Respuestas.Unico() }) : await CreaUsuarioAsync(admin);
        // Builds the body with the holder under the field named by the case.
        Dictionary<string, string> Cuerpo(string alcance) => new() { [campo] = titular, ["IdAlcance"] = alcance };

        var id = await CreaAsync(admin, $"identity/{ruta}", Cuerpo("identity.roles"));
        Assert.Equal("identity.roles", (await admin.GetAsync($"identity/{ruta}/{id}").Json()).Texto("IdAlcance"));
        Assert.Equal("identity.usuarios", (await admin.PutAsJsonAsync($"identity/{ruta}/{id}", Cuerpo("identity.usuarios")).Json()).Texto("IdAlcance"));
        // Naming an unknown holder on update gives 404.
        await admin.PutAsJsonAsync($"identity/{ruta}/{id}", new Dictionary<string, string>(Cuerpo("identity.roles")) { [campo] = "desconocido" }).Estado(HttpStatusCode.NotFound);
        // $top=5 returns one row, so the edit replaced the grant instead of adding a second one.
        var lista = await admin.GetAsync($"identity/{ruta}?$filter={campo} eq '{titular}'&$orderby=IdAlcance&$top=5&$select=IdAlcance").Json();
        Assert.Equal("identity.usuarios", Assert.Single(lista.Valores()).Texto("IdAlcance"));

        await admin.DeleteAsync($"identity/{ruta}/{id}").Estado(HttpStatusCode.NoContent);
        await NoExisteAsync(admin, $"identity/{ruta}/{id}", Cuerpo("identity.roles"));
        // The deleted grant's audit entries outlive it. Sorted by date, the first one records its
        // creation.
        var auditoria = await admin.GetAsync($"identity/auditorias?$filter=IdEntidad eq '{id}'&$orderby=Fecha&$top=1").Json();
        Assert.Equal("Creacion", Assert.Single(auditoria.Valores()).Texto("Tipo"));
    }
}
