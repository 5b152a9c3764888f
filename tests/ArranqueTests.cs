/*
 * Starts the example host twice on one emptied database and checks the second start-up. It must
 * leave the same counts of scopes, roles and users, and the same SuperAdmin role and profile on
 * the administrator, with no Dalrazo warnings queued by either host.
 */
using Dalrazo.Identity.Modelos.Dominio;
using Example;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrazo.Identity.Tests;

public class ArranqueTests
{
    private static (int Alcances, int Roles, int Usuarios, bool AdminConRolYPerfil) Estado(HostIdentity host) => host.Servicio(s =>
    {
        var bd = s.GetRequiredService<AppDbContext>();
        var admin = bd.Set<AppUser>().Include(u => u.Profile).Include(u => u.Roles!).ThenInclude(r => r.Role).Single(u => u.Email == HostIdentity.Admin);
        return (bd.Set<Scope<AppUser>>().Count(), bd.Set<Role<AppUser>>().Count(), bd.Set<AppUser>().Count(),
            admin.Profile != null && admin.Roles!.Any(r => r.Role.Name == ConstantesIdentity.Roles.SuperAdmin));
    });

    [Fact]
    public void ArrancaSobreBaseVaciaYUnSegundoArranqueNoCambiaNada()
    {
        using var primero = new HostIdentity("arranque");
        var tras1 = Estado(primero);
        Assert.Equal((21, 1, 1, true), tras1);

        // Same suffix, so this host reuses the database the first host filled. Only the first host
        // built per database name in the process deletes it, so this checks that a start-up on
        // existing data changes nothing.
        using var segundo = new HostIdentity("arranque");
        Assert.Equal(tras1, Estado(segundo));
        Assert.Empty(primero.Avisos);
        Assert.Empty(segundo.Avisos);
    }
}
