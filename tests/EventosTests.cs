/*
 * Checks two-way user sync between the host and an external identity provider over the external
 * event broker. Incoming provider events create, update and link local users, and local changes go
 * out as events. Publica pushes an event into the host's own broker, and Publicados captures what
 * the host publishes while an action runs. A second class runs a separate host configured as the
 * provider itself, where incoming events carry the local id and local user changes publish
 * nothing.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalrazo.Eventos;
using Dalrazo.Identity.Eventos.DalrazoIdp;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Tests;

[Collection("host")]
public class EventosTests(HostIdentity host)
{
    internal static string Sufijo() => Guid.NewGuid().ToString("N")[..10];

    internal static async Task<string> Id(HttpResponseMessage respuesta)
    {
        respuesta.EnsureSuccessStatusCode();
        return (await respuesta.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("Id").GetString()!;
    }

    /// <summary>
    /// The tests read the database right after awaiting this. They therefore rely on the host's
    /// subscribers having handled the event by the time the returned task completes.
    /// </summary>
    internal static Task Publica<T>(HostIdentity host, T evento) => host.Services.GetRequiredService<IBrokerEventosExternos>().PublishAsync(evento);

    /// <summary>The events of type T that the host publishes on the external broker while the action runs.</summary>
    internal static async Task<List<T>> Publicados<T>(HostIdentity host, Func<Task> accion)
    {
        var vistos = new List<T>();
        // The callback may run on another thread, so additions are locked. Leaving the using
        // disposes the subscription, so only events raised while the action runs are kept.
        using (host.Services.GetRequiredService<IBrokerEventosExternos>().Suscribe<T>(e => { lock (vistos) vistos.Add(e.Contenido); return Task.CompletedTask; }))
            await accion();
        return vistos;
    }

    /// <summary>
    /// Also loads the profile and logins. The result is null when no user has that e-mail, and the
    /// call throws if two users share it.
    /// </summary>
    internal static AppUser? Usuario(HostIdentity host, string email) => host.Servicio(s =>
        s.GetRequiredService<AppDbContext>().Set<AppUser>().Include(u => u.Profile).Include(u => u.Logins).SingleOrDefault(u => u.Email == email));

    /// <summary>
    /// UserName and ProfileName both take the given name, so a later Alta with another name shows
    /// whether both were overwritten.
    /// </summary>
    internal static EventoDalrazoUserCreated Alta(string? idp, string email, string nombre) =>
        new() { DalrazoIdentityUserId = idp, Email = email, UserName = nombre, ProfileName = nombre, ProfileTimeZone = "UTC", ProfileCulture = "es-ES" };

    [Fact]
    public async Task LosEventosDelProveedorCreanOActualizanElUsuarioConSuPerfilYSuCuenta()
    {
        // The shared host's warnings accumulate across tests, so only the warnings logged after
        // this count are checked at the end.
        var avisos = host.Avisos.Count;
        var s = Sufijo();
        var (idp, email) = ("idp" + s, $"e{s}@example.com");
        await Publica(host, Alta(idp, email, "uno" + s));
        var usuario = Usuario(host, email)!;
        // The first created event builds the user, its profile and one login with provider
        // "dalrazo", keyed by the provider id.
        Assert.Equal(("uno" + s, "uno" + s, "UTC"), (usuario.UserName, usuario.Profile!.Name, usuario.Profile.TimeZone));
        var login = Assert.Single(usuario.Logins!);
        Assert.Equal(("dalrazo", idp), (login.LoginProvider, login.ProviderKey));

        // The same provider id again updates the existing user in place: it keeps its Id and its
        // single login, and both names change.
        await Publica(host, Alta(idp, email, "dos" + s));
        var segundo = Usuario(host, email)!;
        Assert.Equal((usuario.Id, "dos" + s, "dos" + s, 1), (segundo.Id, segundo.UserName, segundo.Profile!.Name, segundo.Logins!.Count));

        await Publica(host, new EventoDalrazoUserUpdated { DalrazoIdentityUserId = idp, Email = email, UserName = "tres" + s, PhoneNumber = "600" });
        await Publica(host, new EventoDalrazoUserProfileUpdated { DalrazoIdentityUserId = idp, TimeZone = "Europe/Madrid", Culture = "en-US", Name = "Ana", PublicProfile = true });
        // A profile event for an unknown provider id must change nothing and must not log a
        // processing warning, as the last assertion checks.
        await Publica(host, new EventoDalrazoUserProfileUpdated { DalrazoIdentityUserId = "otro" + s, TimeZone = "UTC", Culture = "es-ES", Name = "Nadie" });
        var tercero = Usuario(host, email)!;
        Assert.Equal(("tres" + s, "600", "Ana", "Europe/Madrid", "en-US", true), (tercero.UserName, tercero.PhoneNumber, tercero.Profile!.Name, tercero.Profile.TimeZone, tercero.Profile.Culture, tercero.Profile.PublicProfile));

        // A local user with no link to the provider is found by e-mail and linked.
        var emailLocal = $"l{s}@example.com";
        var idLocal = await Id(await (await host.ClienteAsync()).PostAsJsonAsync("identity/usuarios", new { Nombre = "local" + s, Email = emailLocal }));
        await Publica(host, new EventoDalrazoUserUpdated { DalrazoIdentityUserId = "idpl" + s, Email = emailLocal, UserName = "enlazado" + s });
        var local = Usuario(host, emailLocal)!;
        Assert.Equal((idLocal, "enlazado" + s, "idpl" + s), (local.Id, local.UserName, Assert.Single(local.Logins!).ProviderKey));
        Assert.DoesNotContain(host.Avisos.Skip(avisos), a => a.Contains("al procesar"));
    }

    [Fact]
    public async Task LosCambiosLocalesSePublicanAlProveedor()
    {
        var avisos = host.Avisos.Count;
        var cliente = await host.ClienteAsync();
        var s = Sufijo();
        var email = $"p{s}@example.com";
        var id = "";
        // A user with no provider account goes out with a null provider id. The created event
        // carries the e-mail both as Email and as ProfileEmail.
        var creados = await Publicados<EventoDalrazoUserCreated>(host, async () => id = await Id(await cliente.PostAsJsonAsync("identity/usuarios", new { Nombre = "p" + s, Email = email })));
        var creado = Assert.Single(creados);
        Assert.Equal((null, email, "p" + s, email), (creado.DalrazoIdentityUserId, creado.Email, creado.UserName, creado.ProfileEmail));
        var editados = await Publicados<EventoDalrazoUserUpdated>(host, async () => await Id(await cliente.PutAsJsonAsync($"identity/usuarios/{id}", new { Nombre = "p2" + s, Email = email, Telefono = "611" })));
        var editado = Assert.Single(editados);
        Assert.Equal((null, "p2" + s, "611"), (editado.DalrazoIdentityUserId, editado.UserName, editado.PhoneNumber));
        var (_, cuenta) = await Cuentas.NuevaAsync(host, cliente, "yo.identity.cuentas");
        // Changing one's own user name through the account endpoint also publishes a user update.
        editados = await Publicados<EventoDalrazoUserUpdated>(host, async () => (await cuenta.PostAsJsonAsync("identity/info", new { newUserName = "i" + s })).EnsureSuccessStatusCode());
        Assert.Equal("i" + s, Assert.Single(editados).UserName);
        // A user with no provider account has no addressee for its profile changes.
        var perfiles = await Publicados<EventoDalrazoUserProfileUpdated>(host, async () =>
            await Id(await cliente.PutAsJsonAsync($"identity/perfiles/{Usuario(host, email)!.Profile!.Id}", new { ZonaHoraria = "UTC", Cultura = "es-ES", Nombre = "Pepa" })));
        Assert.Empty(perfiles);

        // Once a user comes from the provider, both profile and user edits are published carrying
        // that provider id.
        var (idp, emailIdp) = ("idp" + s, $"q{s}@example.com");
        await Publica(host, Alta(idp, emailIdp, "q" + s));
        var sincronizado = Usuario(host, emailIdp)!;
        perfiles = await Publicados<EventoDalrazoUserProfileUpdated>(host, async () =>
            await Id(await cliente.PutAsJsonAsync($"identity/perfiles/{sincronizado.Profile!.Id}", new { ZonaHoraria = "Europe/Madrid", Cultura = "es-ES", Nombre = "Quique" })));
        var perfil = Assert.Single(perfiles);
        Assert.Equal((idp, "Quique", "Europe/Madrid"), (perfil.DalrazoIdentityUserId, perfil.Name, perfil.TimeZone));
        editados = await Publicados<EventoDalrazoUserUpdated>(host, async () => await Id(await cliente.PutAsJsonAsync($"identity/usuarios/{sincronizado.Id}", new { Nombre = "q2" + s, Email = emailIdp })));
        editado = Assert.Single(editados);
        Assert.Equal((idp, "q2" + s), (editado.DalrazoIdentityUserId, editado.UserName));
        Assert.DoesNotContain(host.Avisos.Skip(avisos), a => a.Contains("al procesar"));
    }
}

public class EventosDalrazoIdentityTests
{
    [Fact]
    public async Task EnElProveedorLosListenersUsanElIdLocalYLosPublicadoresDeUsuarioCallan()
    {
        // This host has its own "eventos" database and the provider setting switched on. It is
        // outside the shared collection, so every warning it logs can be checked.
        using var host = new HostIdentity("eventos", new() { ["Identity:EsDalrazoIdentity"] = "true" });
        var cliente = await host.ClienteAsync();
        var s = EventosTests.Sufijo();
        var email = $"c{s}@example.com";
        var id = "";
        var creados = await EventosTests.Publicados<EventoDalrazoUserCreated>(host, async () => id = await EventosTests.Id(await cliente.PostAsJsonAsync("identity/usuarios", new { Nombre = "c" + s, Email = email })));
        var editados = await EventosTests.Publicados<EventoDalrazoUserUpdated>(host, async () => await EventosTests.Id(await cliente.PutAsJsonAsync($"identity/usuarios/{id}", new { Nombre = "c1" + s, Email = email })));
        // In provider mode, creating and editing users locally publishes no user events.
        Assert.Empty(creados);
        Assert.Empty(editados);

        // Here the incoming provider id is the local user id, and the event updates that user's
        // name and phone.
        await EventosTests.Publica(host, new EventoDalrazoUserUpdated { DalrazoIdentityUserId = id, Email = email, UserName = "c2" + s, PhoneNumber = "622" });
        Assert.Equal(("c2" + s, "622"), (EventosTests.Usuario(host, email)!.UserName, EventosTests.Usuario(host, email)!.PhoneNumber));
        await EventosTests.Publica(host, EventosTests.Alta(id, email, "c3" + s));
        var recibido = new EventoDalrazoUserProfileUpdated { DalrazoIdentityUserId = id, TimeZone = "Europe/Madrid", Culture = "es-ES", Name = "Celia" };
        var perfiles = await EventosTests.Publicados<EventoDalrazoUserProfileUpdated>(host, () => EventosTests.Publica(host, recibido));
        var usuario = EventosTests.Usuario(host, email)!;
        // The created event had no phone number, so the 622 set just before is expected to be
        // cleared. This mode keeps no login rows.
        Assert.Equal((id, "c3" + s, null, "Celia", "Europe/Madrid", 0), (usuario.Id, usuario.UserName, usuario.PhoneNumber, usuario.Profile!.Name, usuario.Profile.TimeZone, usuario.Logins!.Count));
        // The subscription also sees the event the test published itself, and the filter drops it.
        // Exactly one other profile event, published by the host with the local id, must remain.
        var perfil = Assert.Single(perfiles, p => p != recibido);
        Assert.Equal((id, "Celia"), (perfil.DalrazoIdentityUserId, perfil.Name));

        // Without a provider id the user is matched, or here created, by e-mail, with no login.
        await EventosTests.Publica(host, EventosTests.Alta(null, $"n{s}@example.com", "n" + s));
        // Logins is loaded here and must be empty.
        Assert.Empty(EventosTests.Usuario(host, $"n{s}@example.com")!.Logins!);
        // This host's warnings are all its own, so the whole queue is checked.
        Assert.DoesNotContain(host.Avisos, a => a.Contains("al procesar"));
    }
}
