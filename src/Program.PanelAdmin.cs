using System.Text.Json;
using CiberServer;
using CiberShared;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

partial class Program
{
    private sealed class PanelAdmin
    {
        internal IResult ResumenVentas(HttpContext ctx, string period, int? branch, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "cajageneral")) return Prohibido();
            // "mes" starts at midnight on the 1st of the current month in local time. Any other
            // value, including null, starts at midnight today.
            var desde = period == "mes" ? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1) : DateTime.Now.Date;
            var query = db.Payments.Where(p => p.CreatedAt >= desde && !p.Voided);
            if (branch is int b && b > 0)
            {
                query = query.Where(p => p.BranchId == b);
            }
            // The rows are loaded once and every split below is computed in memory. Voided
            // payments are already excluded.
            var todos = query.ToList();
            var positivos = todos.Where(p => p.Amount > 0).ToList();
            var efectivo = positivos.Where(p => p.Method == "Efectivo").Sum(p => p.Amount);
            var transferencia = positivos.Where(p => p.Method == "Transferencia").Sum(p => p.Amount);
            // Only positive rows reach these sums. A zero-amount row, such as a loyalty reward
            // with Method "Premio", adds to cantidad but to none of the totals.
            var otros = positivos.Where(p => p.Method != "Efectivo" && p.Method != "Transferencia").Sum(p => p.Amount);
            var ingresos = positivos.Sum(p => p.Amount);
            // Outflows are stored as negative amounts and summed here as positive values. Example:
            // rows of 1000 and -200 give ingresos 1000, egresos 200 and neto 800.
            var egresos = todos.Where(p => p.Amount < 0).Sum(p => -p.Amount);
            return Results.Json(new { ingresos, egresos, neto = ingresos - egresos, cantidad = todos.Count, efectivo, transferencia, otros });
        }

        internal async Task<IResult> SubirFondo(HttpContext ctx, string pcName, IFormFile file, bool? all, CiberDb db, AgentRegistry reg, IHubContext<AgentHub> hub)
        {
            var fondo = new EnvioFondo();
            fondo.db = db;
            fondo.reg = reg;
            fondo.hub = hub;
            if (!EsEmpleado(ctx)) return Prohibido();
            if (file == null || file.Length == 0) return Results.BadRequest(new { error = "No llegó la imagen." });
            fondo.dir = Path.Combine(AppContext.BaseDirectory, "wwwroot", "backgrounds");
            Directory.CreateDirectory(fondo.dir);
            fondo.ext = Path.GetExtension(file.FileName);
            // A file name without an extension is saved as .jpg.
            if (string.IsNullOrWhiteSpace(fondo.ext)) fondo.ext = ".jpg";
            using (var ms = new MemoryStream())
            {
                // The upload is read into memory once, and the same bytes are reused for every
                // target PC.
                await file.CopyToAsync(ms);
                fondo.bytes = ms.ToArray();
            }
            if (all == true)
            {
                // With all set, pcName is ignored. Every PC in the registry snapshot at this
                // moment gets the image, one after another.
                foreach (var n in fondo.reg.Snapshot().Select(s => s.PcName))
                {
                    await fondo.AplicarA(n);
                }
            }
            else
            {
                await fondo.AplicarA(pcName);
            }
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> GuardarTextoPantalla(HttpContext ctx, string pcName, ScreenTextRequest req, CiberDb db, AgentRegistry reg, IHubContext<AgentHub> hub)
        {
            if (!EsEmpleado(ctx)) return Prohibido();
            // The config row is created on the first save for a PC that has none.
            var cfg = await db.PcConfigs.FirstOrDefaultAsync(c => c.PcName == pcName);
            if (cfg == null)
            {
                cfg = new PcConfig { PcName = pcName };
                db.PcConfigs.Add(cfg);
            }
            cfg.WelcomeText = req.WelcomeText;
            await db.SaveChangesAsync();
            var cid = reg.GetConnection(pcName);
            // The Config message carries both background and text, so the stored background is
            // resent with nulls sent as empty strings. Only a connected PC is notified, but the
            // text is saved either way.
            if (cid != null) await hub.Clients.Client(cid).SendAsync("Config", cfg.BackgroundUrl ?? "", cfg.WelcomeText ?? "");
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> IniciarCaptura(HttpContext ctx, string pcName, AgentRegistry reg, IHubContext<AgentHub> hub, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "remoto")) return Prohibido();
            var cid = reg.GetConnection(pcName);
            if (cid == null) return Results.NotFound(new { error = "La PC no está conectada." });
            await hub.Clients.Client(cid).SendAsync("StartCapture");
            return Results.Ok(new { ok = true });
        }

        internal IResult ObtenerCaptura(HttpContext ctx, string pcName, ScreenStore screens, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "remoto")) return Prohibido();
            return Results.Json(new { image = screens.Get(pcName) });
        }

        internal async Task<IResult> EnviarInput(HttpContext ctx, string pcName, InputEvent ev, AgentRegistry reg, IHubContext<AgentHub> hub, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "remoto")) return Prohibido();
            var cid = reg.GetConnection(pcName);
            // Input for a disconnected PC is dropped and still answers ok. The capture start below
            // returns 404 in that case.
            if (cid != null) await hub.Clients.Client(cid).SendAsync("Input", ev);
            return Results.Ok(new { ok = true });
        }

        internal IResult EstadoCaja(HttpContext ctx, CiberDb db)
        {
            // With no signed-in user the shift is tracked under "caja". CerrarCaja uses the same
            // fallback, so status and close cover the same payments.
            var cajero = SesionEmpleado(ctx)?.Name ?? "caja";
            var modo = ModoCaja(db);
            var desde = InicioTurno(db, modo, cajero);
            var payments = PagosDelTurno(db, modo, cajero, desde);
            return Results.Json(new
            {
                modo,
                cajero,
                desde,
                efectivo = payments.Where(p => p.Method == "Efectivo").Sum(p => p.Amount),
                ingresos = payments.Where(p => p.Amount > 0).Sum(p => p.Amount),
                egresos = payments.Where(p => p.Amount < 0).Sum(p => -p.Amount),
                cantidad = payments.Count,
                ultimos = payments.OrderByDescending(p => p.CreatedAt).Take(12).Select(p => new { p.PcName, p.PackName, p.Amount, p.Method, p.Attraction, p.CreatedAt, p.Cashier }).ToList()
            });
        }

        internal async Task<IResult> CerrarCaja(HttpContext ctx, CajaCierreRequest req, CiberDb db)
        {
            var cajero = SesionEmpleado(ctx)?.Name ?? "caja";
            var modo = ModoCaja(db);
            var desde = InicioTurno(db, modo, cajero);
            var payments = PagosDelTurno(db, modo, cajero, desde);
            var expectedCash = payments.Where(p => p.Method == "Efectivo").Sum(p => p.Amount);
            // Difference is counted minus expected, so a shortfall is negative. Example: expected
            // 5000 and counted 4800 gives -200.
            var close = new CajaClose { Cashier = cajero, OpenedAt = desde, Mode = modo, ExpectedCash = expectedCash, CountedCash = req.CountedCash, Difference = req.CountedCash - expectedCash, TotalIngresos = payments.Where(p => p.Amount > 0).Sum(p => p.Amount), TotalEgresos = payments.Where(p => p.Amount < 0).Sum(p => -p.Amount), ClosedAt = DateTime.Now };
            db.CajaCloses.Add(close);
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true, esperado = expectedCash, diferencia = close.Difference, cajero, desde, modo });
        }

        internal async Task<IResult> GuardarModoCaja(HttpContext ctx, ModoCajaRequest req, CiberDb db)
        {
            if (!EsDueno(ctx)) return Prohibido();
            // Anything other than "vendedor", after trimming and ignoring case, is saved as
            // "turno", including null.
            var modo = (req.Modo ?? "").Trim().ToLower() == "vendedor" ? "vendedor" : "turno";
            var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == "cajaModo");
            if (row == null) db.Settings.Add(new AppSetting { Key = "cajaModo", Value = modo });
            else row.Value = modo;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true, modo });
        }

        internal IResult ObtenerPermisosRol(HttpContext ctx, CiberDb db)
        {
            var perms = PermisosPorRol(db);
            var saved = db.Settings.FirstOrDefault(s => s.Key == "modulosOcultos")?.Value;
            // Both roles default to nothing hidden. Malformed stored JSON keeps these defaults. A
            // stored map missing a role yields an empty list through TryGetValue below.
            var ocultos = new Dictionary<string, string[]> { ["cajero"] = Array.Empty<string>(), ["encargado"] = Array.Empty<string>() };
            if (!string.IsNullOrWhiteSpace(saved))
            {
                try { ocultos = JsonSerializer.Deserialize<Dictionary<string, string[]>>(saved) ?? ocultos; } catch { }
            }
            return Results.Json(new
            {
                caps = CapsValidas,
                cajero = perms["cajero"].ToArray(),
                encargado = perms["encargado"].ToArray(),
                modulos = ModulosValidos,
                ocultosCajero = ocultos.TryGetValue("cajero", out var oc) ? oc : Array.Empty<string>(),
                ocultosEncargado = ocultos.TryGetValue("encargado", out var oe) ? oe : Array.Empty<string>()
            });
        }

        internal async Task<IResult> GuardarPermisosRol(HttpContext ctx, RolePermsRequest req, CiberDb db)
        {
            if (!EsDueno(ctx)) return Prohibido();
            var perms = new Dictionary<string, string[]> { ["cajero"] = FiltrarCaps(req.Cajero), ["encargado"] = FiltrarCaps(req.Encargado) };
            var json = JsonSerializer.Serialize(perms);
            var change = await db.Settings.FirstOrDefaultAsync(s => s.Key == "rolePerms");
            if (change == null) db.Settings.Add(new AppSetting { Key = "rolePerms", Value = json });
            else change.Value = json;
            // The hidden modules are also filtered against the known list. Unlike caps, no module
            // is forced in.
            var ocultos = new Dictionary<string, string[]> { ["cajero"] = FiltrarModulos(req.OcultosCajero), ["encargado"] = FiltrarModulos(req.OcultosEncargado) };
            var ocultosJson = JsonSerializer.Serialize(ocultos);
            var ch = await db.Settings.FirstOrDefaultAsync(s => s.Key == "modulosOcultos");
            if (ch == null) db.Settings.Add(new AppSetting { Key = "modulosOcultos", Value = ocultosJson });
            else ch.Value = ocultosJson;
            // Both settings rows are written by the same SaveChanges call.
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        }

        internal string[] FiltrarCaps(string[]? xs)
        {
            // "cobrar" is always appended after filtering, so every role keeps it even when the
            // request leaves it out. Distinct drops the copy if it was already sent. Unknown caps
            // are discarded.
            return (xs ?? Array.Empty<string>()).Where(EsCapValida).Append("cobrar").Distinct().ToArray();
        }

        internal bool EsCapValida(string c)
        {
            return CapsValidas.Contains(c);
        }

        internal string[] FiltrarModulos(string[]? xs)
        {
            return (xs ?? Array.Empty<string>()).Where(EsModuloValido).Distinct().ToArray();
        }

        internal bool EsModuloValido(string m)
        {
            return ModulosValidos.Contains(m);
        }

        internal async Task<IResult> GuardarHappyHour(HttpContext ctx, HappyRequest req, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "precios")) return Prohibido();
            if (string.IsNullOrWhiteSpace(req.Name))
            {
                return Results.BadRequest(new { error = "Ponele un nombre a la promo." });
            }
            if (req.DiscountPct <= 0 || req.DiscountPct > 90)
            {
                return Results.BadRequest(new { error = "El descuento tiene que estar entre 1% y 90%." });
            }
            // ToHour may be 24 so a band can end at midnight, while FromHour stops at 23. A start
            // later than the end is not rejected here.
            if (req.FromHour < 0 || req.FromHour > 23 || req.ToHour < 0 || req.ToHour > 24)
            {
                return Results.BadRequest(new { error = "Las horas van de 0 a 24." });
            }
            if (req.FromHour == req.ToHour)
            {
                return Results.BadRequest(new { error = "La franja no puede empezar y terminar a la misma hora." });
            }
            // An Id above zero edits an existing promo, and an unknown Id gets 404 instead of
            // creating a new row. Zero or a negative Id creates one.
            var happy = req.Id > 0 ? await db.HappyHours.FindAsync(req.Id) : null;
            if (req.Id > 0 && happy == null)
            {
                return Results.NotFound(new { error = "Esa promo no existe." });
            }
            if (happy == null)
            {
                happy = new HappyHour();
                db.HappyHours.Add(happy);
            }
            happy.Name = req.Name.Trim();
            // Days keeps only the values 1 to 7, drops duplicates and is stored comma-joined.
            // Example: [1,3,3,9] becomes "1,3". Null or no valid days stores an empty string.
            happy.Days = string.Join(",", (req.Days ?? Array.Empty<int>()).Where(d => d >= 1 && d <= 7).Distinct());
            happy.FromHour = req.FromHour;
            happy.ToHour = req.ToHour;
            happy.DiscountPct = req.DiscountPct;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true, id = happy.Id });
        }

        internal async Task<IResult> BorrarHappyHour(HttpContext ctx, int id, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "precios")) return Prohibido();
            var happy = await db.HappyHours.FindAsync(id);
            if (happy == null) return Results.NotFound(new { error = "Esa promo no existe." });
            // Deleting only deactivates the promo. The row stays in the table.
            happy.Active = false;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> GuardarTicket(HttpContext ctx, TicketCfg req, CiberDb db)
        {
            if (!EsEmpleado(ctx)) return Prohibido();
            var json = JsonSerializer.Serialize(req);
            var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == "ticket");
            if (row == null) db.Settings.Add(new AppSetting { Key = "ticket", Value = json });
            else row.Value = json;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> GuardarLoyalty(HttpContext ctx, LoyaltyReq req, CiberDb db)
        {
            if (!EsDueno(ctx)) return Prohibido();
            // An inactive program is stored without validating its numbers.
            if (req.Activo)
            {
                if (req.PesosPorPunto <= 0) return Results.BadRequest(new { error = "Poné cada cuántos pesos se gana 1 punto." });
                if (req.PuntosPremio <= 0) return Results.BadRequest(new { error = "Poné cuántos puntos hacen falta para el premio." });
                if (req.MinutosPremio <= 0) return Results.BadRequest(new { error = "Poné cuántos minutos regala el premio." });
            }
            var json = JsonSerializer.Serialize(new LoyaltyCfg(req.Activo, req.PesosPorPunto, req.PuntosPremio, req.MinutosPremio));
            var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == "loyalty");
            if (row == null) db.Settings.Add(new AppSetting { Key = "loyalty", Value = json });
            else row.Value = json;
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        }

        internal async Task<IResult> CanjearPremio(HttpContext ctx, int id, CiberDb db)
        {
            if (!TienePermiso(ctx, db, "miembros")) return Prohibido();
            var cfg = LeerFidelizacion(db);
            if (!cfg.Activo) return Results.BadRequest(new { error = "La fidelización está apagada." });
            var m = await db.Members.FindAsync(id);
            if (m == null) return Results.NotFound(new { error = "Miembro no encontrado." });
            // Example: with 100 points needed and 70 held, the message reports 30 missing.
            if (m.Points < cfg.PuntosPremio) return Results.BadRequest(new { error = $"Le faltan {cfg.PuntosPremio - m.Points} puntos para el premio." });
            m.Points -= cfg.PuntosPremio;
            m.Rewards += 1;
            // Minutes are turned into seconds as a long. Example: 30 minutes adds 1800.
            m.BalanceSeconds += cfg.MinutosPremio * 60L;
            // deja rastro en el historial (monto 0 = no mueve caja)
            db.Payments.Add(new Payment { Comprobante = $"PREMIO-{DateTime.Now:yyyyMMddHHmmss}", PcName = "-", PackName = $"🎁 Premio fidelidad: {cfg.MinutosPremio} min", Minutes = cfg.MinutosPremio, Amount = 0, GeneralAmount = 0, Method = "Premio", ClientName = m.Name, Cashier = SesionEmpleado(ctx)?.Name ?? "caja", Attraction = "Fidelización", CreatedAt = DateTime.Now });
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true, minutos = cfg.MinutosPremio, puntos = m.Points });
        }

        internal async Task<IResult> AgregarBlacklist(HttpContext ctx, BlacklistRequest req, CiberDb db)
        {
            if (!EsEmpleado(ctx)) return Prohibido();
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { error = "Poné el nombre o usuario del cliente." });
            var nombre = req.Name.Trim();
            // The duplicate check ignores case and looks only at active entries, so a name whose
            // entry is inactive can be added again.
            if (db.Blacklist.Any(b => b.Active && b.Name.ToLower() == nombre.ToLower())) return Results.BadRequest(new { error = "Ese cliente ya está en la lista." });
            // A null phone or reason is stored as an empty string.
            db.Blacklist.Add(new BlacklistEntry { Name = nombre, Phone = req.Phone ?? "", Reason = req.Reason ?? "", Hard = req.Hard, AddedBy = SesionEmpleado(ctx)?.Name ?? "caja", CreatedAt = DateTime.Now });
            await db.SaveChangesAsync();
            return Results.Ok(new { ok = true });
        }
    }
}
