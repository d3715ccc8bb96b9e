using System.Net;
using static CiberServer.Tests.Servidor;

namespace CiberServer.Tests;

// Jobs 4, 5 y 11: empleados y sucursales, metas de venta, permisos por rol.
public class PersonalTests
{
    [Fact]
    public async Task EmpleadosYSucursalesConLasReglasDeDuenoYEncargado()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        await admin.Post("/admin/empleados", new { username = "Eva", password = "clave1", name = "Eva", role = "encargado" });
        // The employee was created as "Eva" but logs in as "eva", so user names are matched
        // without regard to case.
        var eva = await s.Entrar("eva", "clave1");
        Assert.Equal(HttpStatusCode.OK, (await eva.Get("/admin/empleados")).Item1);
        // Without a role the new employee cannot list employees later, so the encargado may create
        // it.
        var (st, creado) = await eva.Post("/admin/empleados", new { username = "leo", password = "clave1", name = "Leo" });
        Assert.Equal(HttpStatusCode.OK, st);
        Assert.Equal("Sólo el dueño puede crear encargados o dueños.",
            (string)(await eva.Post("/admin/empleados", new { username = "max", password = "x", name = "Max", role = "encargado" })).Item2!["error"]!);
        // "LEO" clashes with the existing "leo", for the same case-insensitive reason.
        Assert.Equal("Ese usuario ya existe.", (string)(await eva.Post("/admin/empleados", new { username = "LEO", password = "x", name = "Leo" })).Item2!["error"]!);
        Assert.Equal("Faltan datos (usuario, clave, nombre).", (string)(await eva.Post("/admin/empleados", new { username = "x" })).Item2!["error"]!);
        // An existing id beyond the encargado's reach gives Forbidden, while an unknown id gives
        // NotFound.
        Assert.Equal(HttpStatusCode.Forbidden, (await eva.Post("/admin/empleados/1/clave", new { password = "x" })).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await eva.Post("/admin/empleados/99/clave", new { password = "x" })).Item1);

        var leoId = (int)creado!["id"]!;
        await eva.Post($"/admin/empleados/{leoId}/clave", new { password = "otra22" });
        var leo = await s.Entrar("leo", "otra22");
        Assert.Equal(HttpStatusCode.Forbidden, (await leo.Get("/admin/empleados")).Item1);
        await eva.Delete($"/admin/empleados/{leoId}");
        // After deletion the old credentials are rejected with BadRequest rather than Forbidden.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.CreateClient().Post("/admin/login", new { username = "leo", password = "otra22" })).Item1);

        Assert.Equal(HttpStatusCode.Forbidden, (await eva.Post("/admin/sucursales", new { name = "Centro" })).Item1);
        Assert.Equal(HttpStatusCode.OK, (await admin.Post("/admin/sucursales", new { name = "Centro" })).Item1);
        // A new branch starts with MaxPasajeros at 10 when the request does not give it.
        Assert.Equal(10, s.Db(db => db.Branches.Single().MaxPasajeros));
    }

    [Fact]
    public async Task MetasDeVentaConLoVendidoPorCadaCajero()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/metas", new { activo = true, dia = 100 })).Item1);
        await admin.Post("/admin/metas", new { activo = true, dia = 1000, semana = 5000, mes = 20000, premio = "Pizza" });
        var prod = (await admin.Post("/admin/productos", new { name = "Alfajor", price = 600, stock = 10 })).Item2!;
        await cajero.Post("/admin/tienda/venta", new { items = new[] { new { productId = (int)prod["id"]!, qty = 2 } } });

        var (_, metas) = await admin.Get("/admin/metas?period=dia");
        Assert.Equal(1000m, (decimal)metas!["meta"]!);
        Assert.Equal("Pizza", (string)metas["premio"]!);
        var fila = metas["cajeros"]![0]!;
        Assert.Equal("caja1", (string)fila["cajero"]!);
        // 2 × 600 = 1200 reaches the daily goal of 1000, so cumplio is true.
        Assert.Equal(1200m, (decimal)fila["total"]!);
        Assert.True((bool)fila["cumplio"]!);
        // la semana toma también lo vendido hace seis días, aunque haya sido el mes anterior
        s.Db(db => { db.Payments.Add(new Payment { Cashier = "caja1", Amount = 800, CreatedAt = DateTime.Now.Date.AddDays(-6).AddHours(12) }); return db.SaveChanges(); });
        // 1200 from today plus 800 from six days ago gives 2000.
        Assert.Equal(2000m, (decimal)(await admin.Get("/admin/metas?period=semana")).Item2!["total"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Get("/admin/metas")).Item1);
    }

    [Fact]
    public async Task PermisosPorRolSeGuardanYSeAplican()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        var conteo = new { items = new[] { new { id = 1, contado = 1 } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/stock/conteo", conteo)).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/permisos", new { cajero = new[] { "stock" } })).Item1);

        await admin.Post("/admin/permisos", new { cajero = new[] { "stock", "volar" }, encargado = new[] { "precios" }, ocultosCajero = new[] { "gastos", "nada" } });
        var (_, p) = await cajero.Get("/admin/permisos");
        // The unknown "volar" is dropped, and "cobrar" is always added to each role's list.
        Assert.Equal("""["stock","cobrar"]""", p!["cajero"]!.ToJsonString());
        Assert.Equal("""["precios","cobrar"]""", p["encargado"]!.ToJsonString());
        // Only known sections survive in the hidden list, so "nada" is discarded.
        Assert.Equal("""["gastos"]""", p["ocultosCajero"]!.ToJsonString());
        // The same count that was Forbidden before now succeeds, because "stock" was granted.
        Assert.Equal(HttpStatusCode.OK, (await cajero.Post("/admin/stock/conteo", conteo)).Item1);
        // Permissions not in the list stay forbidden for the cashier.
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/miembros/1/canjear")).Item1);
    }
}
