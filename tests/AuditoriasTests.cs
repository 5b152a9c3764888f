/*
 * Checks audit rows by driving the shared host through its HTTP API and directly through its
 * database context. It covers who is recorded, which change type each write yields, what the old
 * and new values hold, and how deleting a user hides it and its children while keeping the rows.
 * Every class in the "host" collection shares one database, so each test builds names and e-mails
 * from a random suffix and filters by its own ids. Bd runs each query or save in a fresh scope, so
 * every step reads committed data rather than entities tracked by an earlier step.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrazo.Identity.Modelos.Dominio;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Tests;

[Collection("host")]
public class AuditoriasTests(HostIdentity host)
{
    private static async Task<JsonElement> Json(HttpResponseMessage respuesta)
    {
        // A non-success status throws here, so a failed call fails the test before any JSON is
        // read.
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The first 10 of the 32 hex digits of a new Guid, for example "3f9a0c12be". This keeps names
    /// and addresses unique in the shared database.
    /// </summary>
    private static string Sufijo() => Guid.NewGuid().ToString("N")[..10];

    private T Bd<T>(Func<AppDbContext, T> consulta) => host.Servicio(s => consulta(s.GetRequiredService<AppDbContext>()));

    [Fact]
    public async Task AltaEdicionYBorradoDeUsuarioYRolSeAuditanConElAdministradorYSeConsultan()
    {
        var cliente = await host.ClienteAsync();
        // Every audit row written through the admin's client is expected to carry this id as
        // IdUsuario.
        var admin = Bd(bd => bd.Set<AppUser>().Single(u => u.Email == HostIdentity.Admin).Id);
        var s = Sufijo();
        var idUsuario = (await Json(await cliente.PostAsJsonAsync("identity/usuarios", new { Nombre = "antes" + s, Email = $"a{s}@example.com" }))).GetProperty("Id").GetString();
        await Json(await cliente.PutAsJsonAsync($"identity/usuarios/{idUsuario}", new { Nombre = "despues" + s, Email = $"a{s}@example.com" }));
        Assert.Equal(HttpStatusCode.NoContent, (await cliente.DeleteAsync($"identity/usuarios/{idUsuario}")).StatusCode);
        var idRol = (await Json(await cliente.PostAsJsonAsync("identity/roles", new { Nombre = "antes" + s }))).GetProperty("Id").GetString();
        await Json(await cliente.PutAsJsonAsync($"identity/roles/{idRol}", new { Nombre = "despues" + s }));
        Assert.Equal(HttpStatusCode.NoContent, (await cliente.DeleteAsync($"identity/roles/{idRol}")).StatusCode);

        // The user's delete is expected as a third Modificacion, because it only flips IsDeleted,
        // as checked further down. The role's delete gives Eliminacion. $top=5 is above the three
        // expected rows, so an extra row shows up in the joined string instead of being cut off.
        foreach (var (id, tabla, tipos) in new[] { (idUsuario, "IdentityUsers", "Creacion Modificacion Modificacion"), (idRol, "IdentityRoles", "Creacion Modificacion Eliminacion") })
        {
            var filas = (await Json(await cliente.GetAsync($"identity/auditorias?$filter=IdEntidad eq '{id}'&$orderby=Fecha&$top=5"))).GetProperty("value").EnumerateArray().ToArray();
            Assert.Equal(tipos, string.Join(" ", filas.Select(f => f.GetProperty("Tipo").GetString())));
            Assert.All(filas, f => Assert.Equal((tabla, admin), (f.GetProperty("TablaEntidad").GetString(), f.GetProperty("IdUsuario").GetString())));
            string? Valores(int i, string nombre) => filas[i].GetProperty(nombre).GetString();
            // Row 0 is the creation and has no old values. Rows 1 and 2 hold JSON snapshots, so
            // names are matched as serialized Name properties.
            Assert.Null(Valores(0, "ValoresAntiguos"));
            Assert.Contains("antes" + s, Valores(0, "ValoresNuevos"));
            Assert.Contains($"Name\":\"antes{s}\"", Valores(1, "ValoresAntiguos"));
            Assert.Contains($"Name\":\"despues{s}\"", Valores(1, "ValoresNuevos"));
            Assert.Contains("despues" + s, Valores(2, "ValoresAntiguos"));
            var una = await Json(await cliente.GetAsync($"identity/auditorias/{filas[1].GetProperty("Id").GetString()}"));
            Assert.Equal("Modificacion", una.GetProperty("Tipo").GetString());
        }
        // Newest row for the user first, which is the delete: IsDeleted going from false to true
        // rather than a removal.
        var borrado = (await Json(await cliente.GetAsync($"identity/auditorias?$filter=IdEntidad eq '{idUsuario}'&$orderby=Fecha desc&$top=1"))).GetProperty("value").EnumerateArray().Single();
        Assert.Contains("\"IsDeleted\":false", borrado.GetProperty("ValoresAntiguos").GetString());
        Assert.Contains("\"IsDeleted\":true", borrado.GetProperty("ValoresNuevos").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("identity/auditorias/no-existe")).StatusCode);
    }

    [Fact]
    public async Task UnUsuarioBorradoDesapareceConSusRolesPerfilYCuentasPeroSuFilaQueda()
    {
        var cliente = await host.ClienteAsync();
        var s = Sufijo();
        var id = (await Json(await cliente.PostAsJsonAsync("identity/usuarios", new { Nombre = "b" + s, Email = $"b{s}@example.com" }))).GetProperty("Id").GetString()!;
        var idRol = (await Json(await cliente.PostAsJsonAsync("identity/roles", new { Nombre = "b" + s }))).GetProperty("Id").GetString();
        // The user gets a role here and, just below, a second login written straight to the
        // database. The delete then has a role link, a login and the profile made at creation to
        // reach.
        await Json(await cliente.PostAsJsonAsync("identity/roles-usuario", new { IdUsuario = id, IdRol = idRol }));
        Bd(bd =>
        {
            bd.Add(new UserLogin<AppUser> { UserId = id, LoginProvider = "otro", ProviderKey = s, ProviderDisplayName = "Otro" });
            return bd.SaveChanges();
        });

        Assert.Equal(HttpStatusCode.NoContent, (await cliente.DeleteAsync($"identity/usuarios/{id}")).StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync($"identity/usuarios/{id}")).StatusCode);
        Assert.Empty((await Json(await cliente.GetAsync($"identity/usuarios?$filter=Id eq '{id}'"))).GetProperty("value").EnumerateArray());
        Assert.Empty((await Json(await cliente.GetAsync($"identity/roles-usuario?$filter=IdUsuario eq '{id}'"))).GetProperty("value").EnumerateArray());
        // IgnoreQueryFilters reads the rows the default filter hides, while the last sum keeps the
        // filter and must come to zero. Each child list must be exactly [true], meaning one row
        // per kind, marked through its deleted parent.
        var (borrado, hijos, visibles) = Bd(bd => (
            bd.Set<AppUser>().IgnoreQueryFilters().Single(u => u.Id == id).IsDeleted,
            new[] {
                bd.Set<UserProfile<AppUser>>().IgnoreQueryFilters().Where(p => p.UserId == id).Select(p => p.AscendantIsDeleted).ToList(),
                bd.Set<UserRole<AppUser>>().IgnoreQueryFilters().Where(p => p.UserId == id).Select(p => p.AscendantIsDeleted).ToList(),
                bd.Set<UserLogin<AppUser>>().IgnoreQueryFilters().Where(p => p.UserId == id).Select(p => p.AscendantIsDeleted).ToList() },
            bd.Set<UserProfile<AppUser>>().Count(p => p.UserId == id) + bd.Set<UserRole<AppUser>>().Count(p => p.UserId == id) + bd.Set<UserLogin<AppUser>>().Count(p => p.UserId == id)));
        Assert.True(borrado);
        Assert.All(hijos, h => Assert.Equal([true], h));
        Assert.Equal(0, visibles);
    }

    [Fact]
    public void LosHandlersAuditanAltasCambiosYBorradosYMarcanYDesmarcanLosHijosFueraDeUnaPeticion()
    {
        var s = Sufijo();
        var usuario = new AppUser { UserName = "h" + s, Email = $"h{s}@example.com" };
        usuario.Profile = new UserProfile<AppUser> { UserId = usuario.Id };
        usuario.Logins = [new UserLogin<AppUser> { UserId = usuario.Id, LoginProvider = "otro", ProviderKey = s, ProviderDisplayName = "Otro" }];
        // The order matters. The scope is added, has its DisplayName set, then is removed; after
        // that the user is added with its profile and login and then removed.
        var pasos = new Action<AppDbContext>[]
        {
            bd => bd.Add(new Scope<AppUser> { Id = "h" + s, Permissions = ["x"] }),
            bd => bd.Set<Scope<AppUser>>().Single(a => a.Id == "h" + s).DisplayName = "nuevo",
            bd => bd.Remove(bd.Set<Scope<AppUser>>().Single(a => a.Id == "h" + s)),
            bd => bd.Add(usuario),
            bd => bd.Remove(bd.Set<AppUser>().Single(u => u.Id == usuario.Id)),
        };
        foreach (var paso in pasos)
            Bd(bd => { paso(bd); return bd.SaveChanges(); });
        Func<AppDbContext, bool[]> marcas = bd => [
            bd.Set<AppUser>().IgnoreQueryFilters().Single(u => u.Id == usuario.Id).IsDeleted,
            bd.Set<UserProfile<AppUser>>().IgnoreQueryFilters().Single(p => p.UserId == usuario.Id).AscendantIsDeleted,
            bd.Set<UserLogin<AppUser>>().IgnoreQueryFilters().Single(p => p.UserId == usuario.Id).AscendantIsDeleted];
        Assert.Equal([true, true, true], Bd(marcas));
        // Setting IsDeleted back to false is itself a saved change, and it is expected to clear
        // AscendantIsDeleted on both children.
        Bd(bd => { bd.Set<AppUser>().IgnoreQueryFilters().Single(u => u.Id == usuario.Id).IsDeleted = false; return bd.SaveChanges(); });
        Assert.Equal([false, false, false], Bd(marcas));

        // Audits are looked up by the scope id, the user id and the login id. The profile's own id
        // is not among them, so its rows are left out.
        string[] ids = ["h" + s, usuario.Id, usuario.Logins.First().Id!];
        var auditorias = Bd(bd => bd.Set<Audit<AppUser>>().Where(a => ids.Contains(a.EntityId))
            .OrderBy(a => a.Date).Select(a => new { a.Table, a.Type, a.UserId, a.OldValues, a.NewValues }).ToList());
        // Sorted, so only which rows exist is checked, not their order. The scope removal is a
        // real Delete, while the user's removal and restore and the login's marking and unmarking
        // come out as Updates.
        Assert.Equal(["IdentityScopes Create", "IdentityScopes Delete", "IdentityScopes Update", "IdentityUserLogins Create", "IdentityUserLogins Update", "IdentityUserLogins Update",
            "IdentityUsers Create", "IdentityUsers Update", "IdentityUsers Update"], auditorias.Select(a => $"{a.Table} {a.Type}").Order());
        Assert.All(auditorias, a => Assert.Null(a.UserId));
        // Ordered by Date, the three scope rows come first because their steps ran first. Index 1
        // is the DisplayName update and index 2 is the delete, whose new values are null.
        Assert.Contains("\"DisplayName\":null", auditorias[1].OldValues);
        Assert.Contains("\"DisplayName\":\"nuevo\"", auditorias[1].NewValues);
        Assert.Null(auditorias[2].NewValues);
        Assert.False(Bd(bd => bd.Set<Scope<AppUser>>().Any(a => a.Id == "h" + s)));
    }

    [Fact]
    public void ElArranqueSobreBaseVaciaDejaAuditoriasSinUsuario()
    {
        // Looks for the creation audits that start-up wrote on the emptied shared database: the
        // "identity" scope, the SuperAdmin role and the admin user. Exactly those three tables are
        // expected, with no user on any row.
        var arranque = Bd(bd =>
        {
            string[] ids = ["identity", bd.Set<Role<AppUser>>().Single(r => r.Name == ConstantesIdentity.Roles.SuperAdmin).Id, bd.Set<AppUser>().Single(u => u.Email == HostIdentity.Admin).Id];
            return bd.Set<Audit<AppUser>>().Where(a => a.Type == AuditType.Create && ids.Contains(a.EntityId)).Select(a => new { a.Table, a.UserId }).ToList();
        });
        Assert.Equal(["IdentityRoles", "IdentityScopes", "IdentityUsers"], arranque.Select(a => a.Table).Order());
        Assert.All(arranque, a => Assert.Null(a.UserId));
    }
}
