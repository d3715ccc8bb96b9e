using System.Net;

namespace CiberServer.Tests;

// Jobs 7, 10, 17, 18 y 19: resumen, caja, productos y tienda, conteo de stock, gastos.
public class CajaTests
{
    [Fact]
    public async Task ProductosYVentasDeLaTienda()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/productos", new { name = "Chicle" })).Item1);
        var (_, p) = await admin.Post("/admin/productos", new { name = "Coca-Cola 500ml", price = 1500, stock = 1 });
        // The code comes from the name: "Coca-Cola 500ml" gives COCACOLA500ML, cut to ten
        // characters: COCACOLA50.
        Assert.Equal("COCACOLA50", (string)p!["code"]!);
        // "Coca Cola 500" yields the same ten characters, so a 2 is appended to keep codes unique.
        Assert.Equal("COCACOLA502", (string)(await admin.Post("/admin/productos", new { name = "Coca Cola 500", price = 1 })).Item2!["code"]!);
        // A code given explicitly is checked for duplicates regardless of case.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.Post("/admin/productos", new { code = "cocacola50", name = "Otra" })).Item1);
        var id = (int)p["id"]!;
        await admin.Enviar(HttpMethod.Put, $"/admin/productos/{id}/stock", new { stock = 5 });
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Enviar(HttpMethod.Put, "/admin/productos/99/stock", new { stock = 5 })).Item1);

        // 2 × 1500 = 3000, and stock goes from 5 to 3. With no method given the sale is recorded
        // as Efectivo under the cashier's user, caja1.
        var (st, venta) = await cajero.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 2 } }, clientName = "Ana" });
        Assert.Equal(HttpStatusCode.OK, st);
        Assert.Equal(3000m, (decimal)venta!["total"]!);
        Assert.Equal(3, s.Db(db => db.Products.Find(id)!.Stock));
        var pago = s.Db(db => db.Payments.Single());
        Assert.Equal(("Tienda", "Efectivo", "caja1", 3000m), (pago.Attraction, pago.Method, pago.Cashier, pago.Amount));
        // Asking for 4 with 3 left is refused, and the message names the remaining stock.
        Assert.Equal("No hay stock suficiente de Coca-Cola 500ml (quedan 3).",
            (string)(await cajero.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 4 } } })).Item2!["error"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await cajero.Post("/admin/tienda/venta", new { items = Array.Empty<object>() })).Item1);
    }

    [Fact]
    public async Task ResumenPorPeriodoYSucursalConIngresosYEgresos()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var id = (int)(await admin.Post("/admin/productos", new { name = "Alfajor", price = 1000, stock = 10 })).Item2!["id"]!;
        await admin.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 1 } } });
        await admin.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 2 } }, method = "Transferencia" });
        await admin.Post("/admin/gastos", new { concept = "Luz", amount = 400 });
        var (_, r) = await admin.Get("/admin/resumen?period=mes");
        // Compared as exact JSON, so key order and number formatting matter. The sales are 1000 in
        // cash and 2000 by transfer. Egresos are 400, so neto = 3000 − 400 = 2600. cantidad counts
        // the two sales plus the expense; efectivo counts only income.
        Assert.Equal("""{"ingresos":3000.0,"egresos":400.0,"neto":2600.0,"cantidad":3,"efectivo":1000.0,"transferencia":2000.0,"otros":0}""", r!.ToJsonString());
        // Everything above was recorded without a branch, so branch 2 is empty.
        Assert.Equal(0, (int)(await admin.Get("/admin/resumen?branch=2")).Item2!["cantidad"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await s.Cajero()).Get("/admin/resumen")).Item1);
    }

    [Fact]
    public async Task CajaCierraElTurnoConDiferenciaYSeparaPorVendedor()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        var id = (int)(await admin.Post("/admin/productos", new { name = "Alfajor", price = 1000, stock = 10 })).Item2!["id"]!;
        await admin.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 3 } } });
        await admin.Post("/admin/gastos", new { concept = "Pan", amount = 200 });
        var (_, caja) = await admin.Get("/admin/caja");
        // In turno mode, cash is 3000 in sales − 200 expense = 2800, from two movements.
        Assert.Equal(("turno", 2800m, 2), ((string)caja!["modo"]!, (decimal)caja["efectivo"]!, (int)caja["cantidad"]!));

        var (_, cierre) = await admin.Post("/admin/caja/cerrar", new { countedCash = 2600 });
        // diferencia = counted − expected = 2600 − 2800 = −200.
        Assert.Equal((2800m, -200m), ((decimal)cierre!["esperado"]!, (decimal)cierre["diferencia"]!));
        // Closing starts a new shift with no movements.
        Assert.Equal(0, (int)(await admin.Get("/admin/caja")).Item2!["cantidad"]!);

        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/caja/modo", new { modo = "vendedor" })).Item1);
        // The mode is trimmed and lowercased.
        Assert.Equal("vendedor", (string)(await admin.Post("/admin/caja/modo", new { modo = " Vendedor " })).Item2!["modo"]!);
        await cajero.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 1 } } });
        await admin.Post("/admin/tienda/venta", new { items = new[] { new { productId = id, qty = 2 } } });
        // In vendedor mode each user sees only their own sales: 1000 for caja1, 2000 for the
        // admin.
        Assert.Equal(1000m, (decimal)(await cajero.Get("/admin/caja")).Item2!["efectivo"]!);
        await cajero.Post("/admin/caja/cerrar", new { countedCash = 1000 });
        Assert.Equal(0, (int)(await cajero.Get("/admin/caja")).Item2!["cantidad"]!);
        // Closing the cashier's box leaves the admin's open.
        Assert.Equal(2000m, (decimal)(await admin.Get("/admin/caja")).Item2!["efectivo"]!);
    }

    [Fact]
    public async Task ConteoDeStockYRegistroDeDiferencias()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var id = (int)(await admin.Post("/admin/productos", new { name = "Alfajor", price = 500, stock = 10 })).Item2!["id"]!;
        var otro = (int)(await admin.Post("/admin/productos", new { name = "Chicle", price = 100, stock = 4 })).Item2!["id"]!;
        var (_, r) = await admin.Post("/admin/stock/conteo", new { items = new[] { new { id, contado = 7 }, new { id = otro, contado = 4 } } });
        // Alfajor drops from 10 to 7: 3 × 500 = 1500 missing. Chicle matches, so only one product
        // differs and only one row is logged.
        Assert.Equal((1, 1500m), ((int)r!["conDiferencia"]!, (decimal)r["faltante"]!));
        Assert.Equal(7, s.Db(db => db.Products.Find(id)!.Stock));
        var (_, dif) = await admin.Get("/admin/stock/diferencias");
        Assert.Equal((-3, "Alfajor", "Dueño"), ((int)dif![0]!["difference"]!, (string)dif[0]!["productName"]!, (string)dif[0]!["countedBy"]!));
        Assert.Single(dif.AsArray());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.Post("/admin/stock/conteo", new { items = Array.Empty<object>() })).Item1);
    }

    [Fact]
    public async Task GastosConYSinFacturaYBorrado()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var id = (int)(await admin.Post("/admin/productos", new { code = "ALF", name = "Alfajor", price = 500, stock = 1 })).Item2!["id"]!;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.Post("/admin/gastos", new { concept = "Nada", amount = 0 })).Item1);
        var (_, g) = await admin.Post("/admin/gastos", new
        {
            supplier = "Distri", method = "Transferencia", updateStock = true,
            items = new object[] { new { productId = id, qty = 10, cost = 100, ivaPct = 21 }, new { code = "alf", qty = 2, cost = 50, ivaPct = 0 } }
        });
        // neto = 10×100 + 2×50 = 1100. IVA = 1000 × 21% = 210. Total 1310. The second line matches
        // product ALF by code "alf", so stock goes 1 + 10 + 2 = 13.
        Assert.Equal((1100m, 210m, 1310m), ((decimal)g!["neto"]!, (decimal)g["iva"]!, (decimal)g["total"]!));
        Assert.Equal(13, s.Db(db => db.Products.Find(id)!.Stock));
        // This transfer expense adds no payment row.
        Assert.Empty(s.Db(db => db.Payments.ToList()));

        var efectivo = (int)(await admin.Post("/admin/gastos", new { concept = "Luz", amount = 300 })).Item2!["id"]!;
        var salida = s.Db(db => db.Payments.Single());
        // The cash expense is recorded as a −300 payment under the General cashier.
        Assert.Equal((-300m, "Gasto: Luz", "General"), (salida.Amount, salida.PackName, salida.Cashier));

        Assert.Equal(HttpStatusCode.Forbidden, (await (await s.Cajero()).Delete($"/admin/gastos/{efectivo}")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await admin.Delete($"/admin/gastos/{efectivo}")).Item1);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Delete($"/admin/gastos/{efectivo}")).Item1);
        Assert.Equal(0m, (decimal)(await admin.Get("/admin/resumen")).Item2!["egresos"]!);
        await admin.Delete($"/admin/gastos/{(int)g["id"]!}");
        // Deleting the invoice expense takes back the 12 units it added.
        Assert.Equal(1, s.Db(db => db.Products.Find(id)!.Stock));
    }
}
