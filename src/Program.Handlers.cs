/*
 * HTTP endpoint handlers of the partial Program class. Each takes the request context, a parsed
 * body or route value and the CiberDb context. Most first check the caller's employee session or
 * role permission, then read or change entities and commit with one SaveChangesAsync before
 * returning a JSON result. Blacklist entries and birthday packages are deactivated by clearing an
 * Active flag, while expenses are removed outright and undo their cash payment and stock effects.
 * The updater handlers share the cached cloud version in updUltimaVer and updUltimoChequeo, and
 * read download progress from UpdateState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using CiberServer;
using CiberShared;

internal partial class Program
{
    // ---------- Lista negra ----------

    static async Task<IResult> BlacklistRemove(HttpContext ctx, int id, CiberDb db)
    {
        // Removing from the blacklist needs only an employee session, not a specific permission;
        // the row is kept in the database and marked inactive.
        if (!EsEmpleado(ctx)) return Prohibido();
        var e = await db.Blacklist.FindAsync(id);
        if (e == null) return Results.NotFound(new { error = "No está en la lista." });
        e.Active = false;
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true });
    }

    // ---------- Paquetes de cumpleaños ----------

    static async Task<IResult> BirthdayTypeSave(HttpContext ctx, BirthdayTypeRequest req, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "precios")) return Prohibido();
        if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = "Ponele un nombre al paquete." });
        if (req.Price <= 0) return Results.BadRequest(new { error = "Poné un precio válido." });
        // A positive Id means edit and zero or less means create, so an unknown positive Id
        // returns 404 rather than creating a new package.
        var t = req.Id > 0 ? await db.BirthdayTypes.FindAsync(req.Id) : null;
        if (req.Id > 0 && t == null) return Results.NotFound(new { error = "Ese paquete no existe." });
        if (t == null) { t = new BirthdayType(); db.BirthdayTypes.Add(t); }
        t.Name = req.Name.Trim();
        // Non-positive hours and capacity fall back to defaults: Hours 0 becomes 2 and Capacity -1
        // becomes 10. Price has already been rejected above if it is not positive.
        t.Hours = req.Hours > 0 ? req.Hours : 2;
        t.Includes = req.Includes ?? "";
        t.Capacity = req.Capacity > 0 ? req.Capacity : 10;
        t.Price = req.Price;
        await db.SaveChangesAsync();
        // For a new package t.Id is assigned during SaveChangesAsync, so the returned id is only
        // valid after this await.
        return Results.Ok(new { ok = true, id = t.Id });
    }

    static async Task<IResult> BirthdayTypeDelete(HttpContext ctx, int id, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "precios")) return Prohibido();
        var t = await db.BirthdayTypes.FindAsync(id);
        if (t == null) return Results.NotFound(new { error = "Ese paquete no existe." });
        // The package row stays in the table with Active false instead of being removed.
        t.Active = false;
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true });
    }

    // ---------- Actualizador automático ----------

    /// <summary>Consulta la última versión en la nube (cacheada 5 min para no saturar).</summary>
    static async Task<string?> ConsultarVersion(IConfiguration cfg, bool forzar = false)
    {
        // The cached answer is reused while it is under five minutes old, so a successful check at
        // 10:00 serves every call until 10:05 unless forzar is true. A null updUltimaVer means no
        // query has succeeded yet, so the cache is bypassed.
        if (!forzar && updUltimaVer != null && (DateTime.Now - updUltimoChequeo).TotalMinutes < 5) return updUltimaVer;
        var url = cfg["Cloud:Url"];
        // With no Cloud:Url configured the caller gets null, which the endpoints below report as
        // being unable to query the cloud.
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            // The 8 second timeout keeps an admin panel request from waiting long on a slow cloud,
            // and the client is disposed after each query.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // TrimEnd keeps a configured URL ending in "/" from producing a double slash. The body
            // is trimmed because callers parse it as a version string.
            var v = (await http.GetStringAsync(url.TrimEnd('/') + "/api/server-version")).Trim();
            updUltimaVer = v; updUltimoChequeo = DateTime.Now;
            return v;
        }
        catch { return updUltimaVer; } // sin internet → usa lo último que supimos
    }

        /// <summary>Info para el panel del admin: versión actual/disponible + PCs que bloquean.</summary>
        static async Task<IResult> info(IConfiguration cfg, bool? forzar, AgentRegistry reg)
        {
            const string actual = ServerUpdater.Version;
            // forzar arrives as a nullable query value, and only an explicit true bypasses the
            // five-minute cache.
            var disponible = await ConsultarVersion(cfg, forzar == true);
            // Versions are compared as System.Version, so "1.10.0" counts as newer than "1.9.0";
            // if either string fails to parse, hayNueva is false. When hayNueva is true and
            // UpdateState.Estado is "idle", a download is started and not awaited before the
            // response is built.
            var hayNueva = disponible != null && System.Version.TryParse(disponible, out var v1)
                        && System.Version.TryParse(actual, out var v0) && v1 > v0;
            // PCs que impiden actualizar (para avisar bien, no solo "bloqueado")
            var (sinEsc, enUso, sinAct) = reg.EstadoRiesgo();
            // si ya hay una nueva esperando y no se está bajando, arrancamos la descarga solos
            if (hayNueva && UpdateState.Estado == "idle")
                ServerUpdater.DescargarAsync(cfg["Cloud:Url"], disponible!);
            // puedeActualizar is true only when all three PC lists from reg.EstadoRiesgo are
            // empty. Byte counters are read with Interlocked.Read and divided by 1048576 to give
            // megabytes rounded to one decimal, so 52428800 bytes shows as 50. mb stays 0 while
            // Total is still 0.
            return Results.Json(new
            {
                actual,
                disponible,
                hayNueva,
                sinEscritura = sinEsc,
                enUso,
                sinActualizador = sinAct,
                puedeActualizar = sinEsc.Count == 0 && enUso.Count == 0 && sinAct.Count == 0,
                estado = UpdateState.Estado,
                progreso = UpdateState.Progreso,
                mb = UpdateState.Total > 0 ? Math.Round(Interlocked.Read(ref UpdateState.Bajados) / 1048576.0, 1) : 0,
                totalMb = Math.Round(Interlocked.Read(ref UpdateState.Total) / 1048576.0, 1),
                listaParaInstalar = ServerUpdater.HayDescargaLista(),
                mensaje = UpdateState.Mensaje
            });
        }

        /// <summary>Consulta manual (botón "Buscar actualización"). Si hay una versión más nueva,
        /// empieza la descarga en segundo plano.</summary>
        static async Task<IResult> check(IConfiguration cfg)
        {
            // A manual check bypasses the five-minute cache.
            var disponible = await ConsultarVersion(cfg, forzar: true);
            if (disponible == null) return Results.BadRequest(new { error = "No pude consultar la nube. ¿Hay internet?" });
            // The comparison goes through ServerUpdater.EsMasNueva, whereas info and update
            // compare System.Version values inline.
            if (!ServerUpdater.EsMasNueva(disponible))
                return Results.Ok(new { ok = true, mensaje = "Ya estás en la última versión (" + ServerUpdater.Version + ")." });
            // A second click during an active download returns a message instead of starting
            // another DescargarAsync.
            if (UpdateState.Estado == "descargando")
                return Results.Ok(new { ok = true, mensaje = "Ya se está descargando." });       // ya está yendo
            // The discarded task lets the response return at once while the download continues.
            // Its progress is then read back through info from UpdateState.
            _ = ServerUpdater.DescargarAsync(cfg["Cloud:Url"], disponible);                                          // en segundo plano
            return Results.Ok(new { ok = true, descargando = true, version = disponible });
        }

        /// <summary>Instala la versión ya descargada y reinicia.</summary>
        static IResult instalarAhora(HttpContext ctx)
        {
            // Installing requires a finished download as reported by HayDescargaLista. The
            // employee name appears only in the response, with "alguien" when no session is found.
            if (!ServerUpdater.HayDescargaLista()) return Results.BadRequest(new { error = "Todavía no está descargada. Esperá a que termine." });
            var quien = SesionEmpleado(ctx)?.Name ?? "alguien";
            // On success the response reports UpdateState.Version, the version of the download
            // being installed.
            if (!ServerUpdater.InstalarYReiniciar()) return Results.BadRequest(new { error = "No se pudo instalar. Mirá gestionarena-log.txt." });
            return Results.Ok(new { ok = true, version = UpdateState.Version, por = quien,
                mensaje = "Instalando " + UpdateState.Version + ". La caja se reinicia sola en unos segundos." });
        }

        /// <summary>Endpoint del botón en configuración: actualiza el SERVIDOR a la última versión y se
        /// reinicia.</summary>
        static async Task<IResult> update(HttpContext ctx, IConfiguration cfg)
        {
            const string actual = ServerUpdater.Version;
            var disponible = await ConsultarVersion(cfg, forzar: true);
            if (disponible == null) return Results.BadRequest(new { error = "No pude consultar la nube. ¿Hay internet?" });
            // Same forced query and System.Version comparison as info. An unparsable version
            // string also ends here with the "already up to date" answer.
            if (!(System.Version.TryParse(disponible, out var v1) && System.Version.TryParse(actual, out var v0) && v1 > v0))
                return Results.Ok(new { ok = true, enVivo = false, mensaje = $"Ya estás en la última versión ({actual})." });
            // Only when ServerUpdater.CheckAsync returns true does the response report enVivo true
            // with the new version.
            var hay = await ServerUpdater.CheckAsync(cfg["Cloud:Url"]);
            if (!hay) return Results.BadRequest(new { error = "No se pudo descargar la actualización. Mirá gestionarena-log.txt." });
            return Results.Ok(new { ok = true, enVivo = true, version = disponible, mensaje = $"Actualizando a {disponible}. La caja se reinicia sola en unos segundos." });
        }

    static IResult DiferenciasStock(HttpContext ctx, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "precios")) return Prohibido();
        // The window starts at midnight 30 days ago, so any count made on that day is included
        // regardless of its hour.
        var desde = DateTime.Now.Date.AddDays(-30);
        // Only rows with a nonzero difference are returned, newest first by Id and capped at 50.
        // They are projected to the listed columns and materialized by ToList.
        var lista = db.StockCounts.Where(c => c.At >= desde && c.Difference != 0)
                                  .OrderByDescending(c => c.Id).Take(50)
                                  .Select(c => new { c.Id, c.At, c.CountedBy, c.ProductName, c.SystemStock, c.CountedStock, c.Difference, c.MissingValue })
                                  .ToList();
        return Results.Json(lista);
    }

    // ---------- Productos (tienda + conteo de stock) ----------

    static async Task<IResult> ProductCreate(HttpContext ctx, ProductRequest req, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "precios")) return Prohibido();
        if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = "Ponele un nombre al producto." });
        // Codes are stored trimmed and uppercase, so " ab1 " and "AB1" count as the same code.
        var code = (req.Code ?? "").Trim().ToUpper();
        if (code.Length == 0)
        {
            // Sin código: sacar uno limpio del nombre y garantizar que no se duplique.
            var baseCode = new string((req.Name.ToUpper().Where(char.IsLetterOrDigit).Take(10)).ToArray());
            // A name made only of spaces or symbols gives an empty base, which is replaced by
            // "PROD".
            if (baseCode.Length == 0) baseCode = "PROD";
            code = baseCode; var i = 1;
            while (db.Products.Any(x => x.Code == code)) code = baseCode + (++i);
        }
        else if (db.Products.Any(x => x.Code == code))
            return Results.BadRequest(new { error = "Ya existe un producto con el código " + code + "." });
        // Defaults apply when fields are missing: Rubro "General", MinStock 5 when not positive,
        // and the box emoji when no emoji is sent.
        var p = new Product
        {
            Code = code, Name = req.Name.Trim(), Rubro = req.Rubro ?? "General", Subrubro = req.Subrubro ?? "",
            Price = req.Price, Stock = req.Stock, MinStock = req.MinStock <= 0 ? 5 : req.MinStock,
            Emoji = string.IsNullOrWhiteSpace(req.Emoji) ? "📦" : req.Emoji
        };
        db.Products.Add(p); await db.SaveChangesAsync();
        return Results.Ok(new { ok = true, id = p.Id, code = p.Code });
    }

    static async Task<IResult> VentaTienda(HttpContext ctx, VentaRequest req, CiberDb db)
    {
        // quién vende: quien esté en caja; se exige el permiso 'cobrar' del rol.
        if (!TienePermiso(ctx, db, "cobrar")) return Prohibido();
        // A null item list is treated as empty and rejected.
        var items = req.Items ?? new List<VentaLinea>();
        if (items.Count == 0) return Results.BadRequest(new { error = "No agregaste ningún producto." });
        var emp = SesionEmpleado(ctx);
        var cajero = emp?.Name ?? "caja";
        decimal total = 0; var detalle = new List<string>();
        // Lines with zero or negative quantity are skipped and change neither stock nor total.
        foreach (var l in items.Where(x => x.Qty > 0))
        {
            var p = await db.Products.FindAsync(l.ProductId);
            if (p == null) return Results.BadRequest(new { error = "Hay un producto que ya no existe." });
            // Products are checked and decremented one line at a time. Returning here skips
            // SaveChangesAsync, so decrements already made for earlier lines are not committed.
            if (p.Stock < l.Qty) return Results.BadRequest(new { error = $"No hay stock suficiente de {p.Name} (quedan {p.Stock})." });
            p.Stock -= l.Qty; total += p.Price * l.Qty;
            // A detail entry for quantity 3 of "Alfajor" reads "3x Alfajor", and a quantity of 1
            // gives just "Alfajor".
            detalle.Add((l.Qty > 1 ? l.Qty + "x " : "") + p.Name);
        }
        // This is also reached when every line had a non-positive quantity or all prices were
        // zero.
        if (total <= 0) return Results.BadRequest(new { error = "La venta quedó en cero." });
        var metodo = string.IsNullOrWhiteSpace(req.Method) ? "Efectivo" : req.Method.Trim();
        // venta de tienda: aparece como "Tienda"
        db.Payments.Add(new Payment
        {
            Comprobante = $"TIENDA-{DateTime.Now:yyyyMMddHHmmss}", PcName = "-",
            PackName = string.Join(" · ", detalle), Amount = total, GeneralAmount = total,
            Method = metodo, Cashier = cajero, Attraction = "Tienda", ClientName = req.ClientName, CreatedAt = DateTime.Now
        });
        // The stock decrements and the single "Tienda" payment, whose comprobante has second
        // precision, are committed in this one save.
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true, total, detalle = string.Join(" · ", detalle) });
    }

    static async Task<IResult> CountStock(HttpContext ctx, ConteoRequest req, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "stock")) return Prohibido();  // hacer conteo = permiso 'stock' del rol
        var quien = SesionEmpleado(ctx)?.Name ?? "caja";
        var items = req.Items ?? new List<ConteoItem>();
        if (items.Count == 0) return Results.BadRequest(new { error = "No mandaste ningún producto." });
        // conDif counts products whose count differs from the system stock, and faltanteTotal sums
        // only the value of missing units.
        int conDif = 0; decimal faltanteTotal = 0; var detalle = new List<object>();
        foreach (var it in items)
        {
            var p = await db.Products.FindAsync(it.Id);
            // Unknown product ids are skipped without error but still count toward contados.
            if (p == null) continue;
            // With system stock 10, a count of 7 gives dif -3 and valor 3 × Price, while a count
            // of 12 gives dif 2 and valor 0.
            var dif = it.Contado - p.Stock;
            if (dif != 0)
            {
                conDif++;
                var valor = dif < 0 ? (-dif) * p.Price : 0;   // solo lo que falta (donde más importa)
                faltanteTotal += valor;
                db.StockCounts.Add(new StockCount
                {
                    CountedBy = quien, ProductId = p.Id, ProductName = p.Name,
                    SystemStock = p.Stock, CountedStock = it.Contado, Difference = dif,
                    UnitPrice = p.Price, MissingValue = valor, At = DateTime.Now
                });
                detalle.Add(new { producto = p.Name, sistema = p.Stock, contado = it.Contado, dif, valor });
            }
            // Stock is overwritten with the counted figure for every product found, whether or not
            // it differed.
            p.Stock = it.Contado;
        }
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true, contados = items.Count, conDiferencia = conDif, faltante = faltanteTotal, detalle, por = quien });
    }

    static async Task<IResult> ProductStock(HttpContext ctx, int id, StockRequest req, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "precios")) return Prohibido();
        var p = await db.Products.FindAsync(id);
        if (p == null) return Results.NotFound(new { error = "Producto no encontrado." });
        // Sets an absolute stock value under the 'precios' permission, without recording a
        // StockCount row.
        p.Stock = req.Stock; await db.SaveChangesAsync();
        return Results.Ok(new { ok = true });
    }

    // ---------- Gastos (caja chica) ----------

    static async Task<IResult> ExpenseCreate(HttpContext ctx, ExpenseRequest req, CiberDb db)
    {
        var items = req.Items ?? new List<InvoiceItem>();
        // Line totals are quantity × cost, and IVA is a percentage of each line: 2 units at 100
        // with 21% give neto 200, iva 42 and amount 242.
        var neto = items.Sum(i => i.Qty * i.Cost);
        var iva = items.Sum(i => i.Qty * i.Cost * (i.IvaPct / 100m));
        var amount = items.Count > 0 ? (neto + iva) : req.Amount;   // si hay factura, manda el total calculado
        if (amount <= 0) return Results.BadRequest(new { error = "Poné un monto válido." });
        // A missing or unparsable date falls back to the current time.
        var fecha = DateTime.TryParse(req.Date, out var d) ? d : DateTime.Now;
        var metodo = string.IsNullOrWhiteSpace(req.Method) ? "Efectivo" : req.Method.Trim();
        // A LoadedBy name sent in the request takes precedence over the session employee's name.
        var quien = !string.IsNullOrWhiteSpace(req.LoadedBy) ? req.LoadedBy : (SesionEmpleado(ctx)?.Name ?? "caja");
        var cajaOrigen = string.IsNullOrWhiteSpace(req.FromCaja) ? "General" : req.FromCaja.Trim();
        // Items are stored as camelCase JSON so ExpenseDelete can read them back with the same
        // options. UpdateStock is recorded as true only when there were invoice lines.
        var exp = new Expense
        {
            Date = fecha, Rubro = req.Rubro ?? "", Concept = req.Concept ?? "", Amount = amount,
            LoadedBy = quien, IsWithdrawal = req.IsWithdrawal,
            Supplier = req.Supplier ?? "", InvoiceNumber = req.InvoiceNumber ?? "",
            Items = items.Count > 0 ? JsonSerializer.Serialize(items, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }) : "",
            Method = metodo, Iva = iva, FromCaja = cajaOrigen, UpdateStock = items.Count > 0 && req.UpdateStock
        };
        db.Expenses.Add(exp);
        // suma al stock SOLO si la factura realmente trajo mercadería
        if (items.Count > 0 && req.UpdateStock)
        {
            foreach (var it in items.Where(x => x.Qty > 0))
            {
                // A line matches by ProductId when that is positive, otherwise by code normalized
                // the way ProductCreate stores codes; lines that match nothing are ignored.
                var p = it.ProductId > 0 ? db.Products.FirstOrDefault(p => p.Id == it.ProductId)
                                         : db.Products.FirstOrDefault(p => p.Code == (it.Code ?? "").Trim().ToUpper());
                if (p != null) p.Stock += it.Qty;
            }
        }
        // Only cash expenses create a negative Payment charged to the chosen cash box. The same
        // "GASTO-" plus Ticks value is written to both exp.Comprobante and the payment, linking
        // them for ExpenseDelete.
        if (metodo.Equals("Efectivo", StringComparison.OrdinalIgnoreCase))
        {
            db.Payments.Add(new Payment
            {
                Comprobante = exp.Comprobante = "GASTO-" + DateTime.Now.Ticks, PcName = "-",
                PackName = string.IsNullOrWhiteSpace(req.Supplier) ? "Gasto: " + req.Concept : "Factura " + req.Supplier,
                Amount = -amount, GeneralAmount = -amount, Method = "Efectivo",
                Cashier = cajaOrigen, Attraction = "Gastos", CreatedAt = DateTime.Now
            });
        }
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true, id = exp.Id, neto, iva, total = amount });
    }

    static async Task<IResult> ExpenseDelete(HttpContext ctx, int id, CiberDb db)
    {
        if (!TienePermiso(ctx, db, "anular")) return Prohibido();
        var e = await db.Expenses.FindAsync(id);
        if (e == null) return Results.NotFound();
        // Payments sharing the expense's Comprobante are marked Voided rather than deleted. A
        // non-cash expense has an empty Comprobante and so nothing to void.
        db.Expenses.Remove(e);
        // se anula su salida de efectivo y se descuenta la mercadería que sumó al stock
        if (e.Comprobante != "") foreach (var pago in db.Payments.Where(p => p.Comprobante == e.Comprobante)) pago.Voided = true;
        // Reverses the stock added when the expense was created, reading the stored Items JSON
        // with the same camelCase options and matching products the same way.
        if (e.UpdateStock)
            foreach (var it in JsonSerializer.Deserialize<List<InvoiceItem>>(e.Items, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })!.Where(x => x.Qty > 0))
            {
                var p = it.ProductId > 0 ? db.Products.FirstOrDefault(p => p.Id == it.ProductId)
                                         : db.Products.FirstOrDefault(p => p.Code == (it.Code ?? "").Trim().ToUpper());
                if (p != null) p.Stock -= it.Qty;
            }
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true });
    }

    // ---------- Zonas de PCs (agrupadas en el panel) ----------

    static async Task<IResult> SetZone(HttpContext ctx, string pcName, ZoneRequest req, CiberDb db)
    {
        if (!EsEmpleado(ctx)) return Prohibido();
        // A PC's config row is created the first time a zone is set for its name. A null zone is
        // stored as an empty string.
        var cfg = db.PcConfigs.FirstOrDefault(c => c.PcName == pcName);
        if (cfg == null) { cfg = new PcConfig { PcName = pcName }; db.PcConfigs.Add(cfg); }
        cfg.Zone = (req.Zone ?? "").Trim();
        await db.SaveChangesAsync();
        return Results.Ok(new { ok = true });
    }

    // --------- Login de empleados ---------

        static async Task<IResult> Login(LoginRequest req, CiberDb db)
        {
            // Usernames are matched after trimming and lowercasing the input.
            var user = (req.Username ?? "").Trim().ToLower();
            var emp = await db.Employees.FirstOrDefaultAsync(x => x.Username == user);
            // An unknown user, an inactive account and a wrong password all produce the same
            // message.
            if (emp == null || !emp.Active || !Pw.Verify(req.Password ?? "", emp.PasswordHash, emp.PasswordSalt))
                return Results.BadRequest(new { error = "Usuario o contraseña incorrectos." });
            // The token is a GUID of 32 hex digits. It is kept both in the in-memory empSessions
            // map and in the EmpTokens table.
            var token = Guid.NewGuid().ToString("N");
            empSessions[token] = new EmpSession(emp.Id, emp.Name, emp.Role, emp.BranchId);
            // guardar token persistente
            db.EmpTokens.Add(new EmpToken { Token = token, EmployeeId = emp.Id, CreatedAt = DateTime.Now });
            // limpiar tokens viejos (>30 días)
            var viejos = db.EmpTokens.Where(t => t.CreatedAt < DateTime.Now.AddDays(-30)).ToList();
            // Tokens older than 30 days are pruned on each login and removed in the same save that
            // stores the new token.
            if (viejos.Count > 0) db.EmpTokens.RemoveRange(viejos);
            await db.SaveChangesAsync();
            // mustChange passes the employee's MustChangePassword flag back to the client along
            // with the token.
            return Results.Ok(new { ok = true, token, name = emp.Name, role = emp.Role, branchId = emp.BranchId, mustChange = emp.MustChangePassword });
        }
}
