using System.Net;

namespace CiberServer.Tests;

// Jobs 12, 13, 15 y 16: happy hours, ticket, lista negra y paquetes de cumpleaños.
public class CatalogoTests
{
    [Fact]
    public async Task HappyHourValidaEditaYSeDesactiva()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        // Returns the error text of a happy-hour POST, or null if there is none.
        async Task<string?> Error(object req) => (string?)(await admin.Post("/admin/happyhour", req)).Item2!["error"];
        Assert.Equal("Ponele un nombre a la promo.", await Error(new { name = " ", discountPct = 10, fromHour = 1, toHour = 2 }));
        Assert.Equal("El descuento tiene que estar entre 1% y 90%.", await Error(new { name = "X", discountPct = 95, fromHour = 1, toHour = 2 }));
        Assert.Equal("Las horas van de 0 a 24.", await Error(new { name = "X", discountPct = 10, fromHour = 1, toHour = 25 }));
        Assert.Equal("La franja no puede empezar y terminar a la misma hora.", await Error(new { name = "X", discountPct = 10, fromHour = 3, toHour = 3 }));
        Assert.Equal("Esa promo no existe.", await Error(new { id = 7, name = "X", discountPct = 10, fromHour = 1, toHour = 2 }));

        var id = (int)(await admin.Post("/admin/happyhour", new { name = "Tarde", days = new[] { 1, 3, 3, 9 }, fromHour = 14, toHour = 17, discountPct = 20 })).Item2!["id"]!;
        // Posting with an id edits the existing promo; Single() below proves no second row was
        // made.
        await admin.Post("/admin/happyhour", new { id, name = "Noche", days = new[] { 5 }, fromHour = 20, toHour = 24, discountPct = 30 });
        var h = s.Db(db => db.HappyHours.Single());
        Assert.Equal(("Noche", "5", 24, 30m, true), (h.Name, h.Days, h.ToHour, h.DiscountPct, h.Active));
        Assert.Equal(HttpStatusCode.Forbidden, (await (await s.Cajero()).Delete($"/admin/happyhour/{id}")).Item1);
        await admin.Delete($"/admin/happyhour/{id}");
        // Deleting only deactivates; the row stays.
        Assert.False(s.Db(db => db.HappyHours.Single().Active));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Delete("/admin/happyhour/9")).Item1);
    }

    [Fact]
    public async Task TicketSeGuarda()
    {
        await using var s = new Servidor();
        // Without logging in, the request is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await s.CreateClient().Post("/admin/ticket", new { localName = "X" })).Item1);
        await (await s.Entrar()).Post("/admin/ticket", new { localName = "Ciber Centro", footer = "Gracias", activo = true });
        Assert.Contains("Ciber Centro", s.Db(db => db.Settings.Single(x => x.Key == "ticket").Value));
    }

    [Fact]
    public async Task ListaNegraSinDuplicadosActivos()
    {
        await using var s = new Servidor();
        var cajero = await s.Cajero();
        Assert.Equal(HttpStatusCode.Forbidden, (await s.CreateClient().Post("/admin/listanegra", new { name = "Tito" })).Item1);
        Assert.Equal(HttpStatusCode.OK, (await cajero.Post("/admin/listanegra", new { name = " Tito ", reason = "rompió el teclado" })).Item1);
        // Names are trimmed and compared regardless of case among active entries.
        Assert.Equal("Ese cliente ya está en la lista.", (string)(await cajero.Post("/admin/listanegra", new { name = "TITO" })).Item2!["error"]!);
        await cajero.Delete("/admin/listanegra/1");
        // Once the first entry is removed, the same name can be listed again.
        Assert.Equal(HttpStatusCode.OK, (await cajero.Post("/admin/listanegra", new { name = "tito" })).Item1);
        var primero = s.Db(db => db.Blacklist.Find(1)!);
        // The removed entry is kept inactive, with the trimmed name and the cashier who added it.
        Assert.Equal(("Tito", "caja1", false), (primero.Name, primero.AddedBy, primero.Active));
        Assert.Equal(HttpStatusCode.NotFound, (await cajero.Delete("/admin/listanegra/9")).Item1);
    }

    [Fact]
    public async Task PaquetesDeCumpleanosSeGuardanYSeDesactivan()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        Assert.Equal("Poné un precio válido.", (string)(await admin.Post("/admin/cumples/paquetes", new { name = "X", price = 0 })).Item2!["error"]!);
        // Saving with an id that does not exist gives 404 rather than creating a package.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Post("/admin/cumples/paquetes", new { id = 4, name = "X", price = 1 })).Item1);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await s.Cajero()).Post("/admin/cumples/paquetes", new { name = "X", price = 1 })).Item1);
        var id = (int)(await admin.Post("/admin/cumples/paquetes", new { name = "Gamer", price = 50000 })).Item2!["id"]!;
        var t = s.Db(db => db.BirthdayTypes.Single());
        // Hours and capacity were not sent, so the defaults of 2 hours and 10 people apply.
        Assert.Equal((2m, 10, true), (t.Hours, t.Capacity, t.Active));
        await admin.Delete($"/admin/cumples/paquetes/{id}");
        Assert.False(s.Db(db => db.BirthdayTypes.Single().Active));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Delete("/admin/cumples/paquetes/9")).Item1);
    }
}
