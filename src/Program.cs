using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CiberServer;
using CiberShared;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
EmailService.Init(builder.Configuration);
CloudJobs.Init(builder.Configuration);
builder.WebHost.UseUrls("http://0.0.0.0:5800");

const string Version = "1.0.0";   // versión del software
string[] dataArchivos = ["sync.json", "cola.json", "ingresos.json", "frases.json", "badwords.json",
                         "meta.json", "rank.json", "perfil.json", "color.json", "chat.json"];

string restauraDir = Path.Combine(AppContext.BaseDirectory, "backup_restaurar");
// Una vez al arrancar: si quedó preparada una restauración, se aplica sola.
try
{
    var prep = Path.Combine(restauraDir, "preparada");
    if (File.Exists(prep))
    {
        var carpeta = File.ReadAllText(prep).Trim();
        var root = AppContext.BaseDirectory;

        foreach (var d in dataArchivos)
        {
            var origen = Path.Combine(carpeta, d);
            if (!File.Exists(origen) || d == "sync.json") continue;
            try { if (File.Exists(Path.Combine(root, d))) File.Move(Path.Combine(root, d), Path.Combine(root, d + ".viejo"), true); } catch { }
            File.Copy(origen, Path.Combine(root, d), true);
        }
        var bdOrigen = Path.Combine(carpeta, "ciberserver.db");
        if (File.Exists(bdOrigen))
        {
            try { if (File.Exists("ciberserver.db")) File.Move("ciberserver.db", "ciberserver.db.viejo", true); } catch { }
            File.Copy(bdOrigen, "ciberserver.db", true);
        }
        Console.WriteLine("Restauración aplicada (backup: " + carpeta + ")");
        File.Delete(prep);
    }
}
catch (Exception ex) { Console.WriteLine("Restauración falló al aplicar: " + ex.Message); }

builder.Services.AddDbContext<CiberDb>(opt => opt.UseSqlite("Data Source=ciberserver.db"));
builder.Services.AddSingleton<AgentRegistry>();
builder.Services.AddSingleton<ChatStore>();
builder.Services.AddSignalR(o => { o.MaximumReceiveMessageSize = 300 * 1024 * 1024; });
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddHostedService<Heartbeat>();
builder.Services.AddSingleton<ScreenStore>();

var app = builder.Build();
app.UseCors();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<CiberDb>();
    db.Database.EnsureCreated();
    // La base ya existía, así que EnsureCreated no agrega tablas nuevas:
    // creamo la de los rotativos (transportes programados) a mano.
    db.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS Rotativos (Id INTEGER PRIMARY KEY AUTOINCREMENT, BranchId INTEGER NOT NULL, Nombre TEXT NOT NULL DEFAULT '', Marca TEXT NOT NULL DEFAULT '', Matricula TEXT NOT NULL DEFAULT '', Lunes TEXT NOT NULL DEFAULT '', Martes TEXT NOT NULL DEFAULT '', Miercoles TEXT NOT NULL DEFAULT '', Jueves TEXT NOT NULL DEFAULT '', Viernes TEXT NOT NULL DEFAULT '', Sabado TEXT NOT NULL DEFAULT '', Domingo TEXT NOT NULL DEFAULT '', Orden INTEGER NOT NULL DEFAULT 0)");
    // A las sucursales agregadas después, la columna está en 0: las pasamos a 10
    // (mismo valor por defecto) para que el botón de ARMAR rotativos no ofrezca 0 lugares.
    db.Database.ExecuteSqlRaw("UPDATE Branches SET MaxPasajeros = 10 WHERE MaxPasajeros IS NULL OR MaxPasajeros = 0");
    // Lo mismo con las columnas de los gastos que se agregaron después.
    if (db.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM pragma_table_info('Expenses') WHERE name = 'Comprobante'").Single() == 0)
    {
        db.Database.ExecuteSqlRaw("ALTER TABLE Expenses ADD COLUMN Comprobante TEXT NOT NULL DEFAULT ''");
        db.Database.ExecuteSqlRaw("ALTER TABLE Expenses ADD COLUMN UpdateStock INTEGER NOT NULL DEFAULT 0");
    }
    if (!db.Settings.Any(x => x.Key == "passwords_generated"))
    {
        // Claves aleatorias la primera vez: el usuario queda forzado a cambiarlas en el
        // primer ingreso (admin al 1234 / QR CiberApp al 4321 eran las mismas para TODOS
        // los despliegues). Cada "passwords_generated" nuevo invalida los logins activos.
        var rnd = System.Security.Cryptography.RandomNumberGenerator.Create();
        string Generar()
        {
            var b = new byte[6]; rnd.GetBytes(b);
            return Convert.ToHexString(b);
        }
        var adminClave = Generar();
        var (admHash, admSalt) = Pw.Make(adminClave);
        // SIEMPRE recreamos los usuarios base: esta bandera se guarda en la base,
        // así que si sobrevive a una reinstalación, un admin borrado nunca volvía
        // a crearse y todos esos códigos quedaban inválidos.
        var viejos = db.Employees.Where(e => e.Username == "admin" || e.Username == "qr" || e.Username == "android").ToList();
        foreach (var v in viejos) db.Employees.Remove(v);
        db.Employees.Add(new Employee { Username = "admin", PasswordHash = admHash, PasswordSalt = admSalt, Name = "Dueño", Role = "admin" });
        var qrClave = Generar();
        var (qrHash, qrSalt) = Pw.Make(qrClave);
        db.Employees.Add(new Employee { Username = "qr", PasswordHash = qrHash, PasswordSalt = qrSalt, Name = "CiberApp QR", Role = "cajero" });
        // QR en la casa (Android): entra por /qr/<código> y cobra saldo del MISMO banco de horas.
        var andClave = Generar();
        var (andHash, andSalt) = Pw.Make(andClave);
        db.Employees.Add(new Employee { Username = "android", PasswordHash = andHash, PasswordSalt = andSalt, Name = "QR Android", Role = "cajero" });
        // Dos cuentas extra que el dueño crea y asigna a quien se las pida: el usuario es
        // fijo y la clave, aleatoria como las de arriba, no se pide cambiar.
        var l1Clave = Generar();
        var (l1H, l1S) = Pw.Make(l1Clave);
        db.Employees.Add(new Employee { Username = "libre1", PasswordHash = l1H, PasswordSalt = l1S, Name = "Consulta libre 1", Role = "cajero", MustChangePassword = false });
        var l2Clave = Generar();
        var (l2H, l2S) = Pw.Make(l2Clave);
        db.Employees.Add(new Employee { Username = "libre2", PasswordHash = l2H, PasswordSalt = l2S, Name = "Consulta libre 2", Role = "cajero", MustChangePassword = false });
        db.Settings.Add(new AppSetting { Key = "passwords_generated", Value = "1" });
        try { db.SaveChanges(); }
        catch (Exception ex) { Console.WriteLine("ERROR guardando usuarios/claves base: " + ex.Message); }
        try { File.WriteAllText("claves_iniciales.txt", $"admin / {adminClave}\r\nqr    / {qrClave}   (CiberApp QR - PC)\r\nandroid / {andClave}   (CiberApp QR - casa / Android)\r\nlibre1 / {l1Clave} / libre2 / {l2Clave}   (Consulta libre: un minuto por cliente — el dueño define a quién es asignada)\r\n"); }
        catch (Exception ex) { Console.WriteLine("ERROR escribiendo claves_iniciales.txt: " + ex.Message); }
    }
    if (!db.Settings.Any(x => x.Key == "packs_seeded_v4"))
    {
        db.Packs.Add(new Pack { Id = "l15", Name = "L x15min", Minutes = 15, Price = 990 });
        db.Packs.Add(new Pack { Id = "l20", Name = "L x20min", Minutes = 20, Price = 1230 });
        db.Packs.Add(new Pack { Id = "l35", Name = "L x35min", Minutes = 35, Price = 2020 });
        db.Packs.Add(new Pack { Id = "l50", Name = "L x50min", Minutes = 50, Price = 2530 });
        db.Packs.Add(new Pack { Id = "l60", Name = "L x60min", Minutes = 60, Price = 3260 });
        db.Packs.Add(new Pack { Id = "l90", Name = "L x90min", Minutes = 90, Price = 4600 });
        db.Packs.Add(new Pack { Id = "l120", Name = "L x120min", Minutes = 120, Price = 5100 });
        db.Packs.Add(new Pack { Id = "l180", Name = "L x180min", Minutes = 180, Price = 7200 });
        db.Packs.Add(new Pack { Id = "l300", Name = "L x300min", Minutes = 300, Price = 13500 });
        db.Packs.Add(new Pack { Id = "k600", Name = "K x600min", Minutes = 600, Price = 24000 });
        db.Packs.Add(new Pack { Id = "min1", Name = "1 mi", Minutes = 1, Price = 200 });
        db.Packs.Add(new Pack { Id = "b2", Name = "B x2", Minutes = 2, Price = 10 });
        db.Packs.Add(new Pack { Id = "t5", Name = "T x5", Minutes = 5, Price = 100 });
        db.Packs.Add(new Pack { Id = "j10", Name = "J x10", Minutes = 10, Price = 200 });
        db.Packs.Add(new Pack { Id = "b50", Name = "B x50", Minutes = 50, Price = 300 });
        db.Packs.Add(new Pack { Id = "c3", Name = "C x3", Minutes = 180, Price = 1000 });
        db.Packs.Add(new Pack { Id = "a3", Name = "A x3", Minutes = 180, Price = 2500 });
        db.Settings.Add(new AppSetting { Key = "packs_seeded_v4", Value = "1" });
        db.SaveChanges();
    }
    if (!db.Settings.Any(x => x.Key == "libres_seeded_v2"))
    {
        foreach (var (u, n) in new[] { ("libre1", "Consulta libre 1"), ("libre2", "Consulta libre 2"), ("android", "QR Android") })
        {
            var emp = db.Employees.FirstOrDefault(x => x.Username == u);
            if (emp == null) continue;
            emp.MustChangePassword = false;
            if (u != "android" && (emp.Name == "Consulta libre" || string.IsNullOrWhiteSpace(emp.Name)) && emp.Role == "cajero") emp.Name = n;
        }
        db.Settings.Add(new AppSetting { Key = "libres_seeded_v2", Value = "1" });
        db.SaveChanges();
    }
    // App QR del usuario libre de Android: url que abre la ventana de pago
    if (!db.Settings.Any(x => x.Key == "android_qr_cfg_init_v1"))
    {
        foreach (var (k, v) in new[] {
            ("android_qr_url", "http://localhost:5800/qr"),
            ("android_qr_logo", "🎮"),
            ("android_qr_titulo", "CiberApp QR"),
            ("android_qr_subtitulo", "Elegí el pack y pagá con MercadoPago"),
        })
            db.Settings.Add(new AppSetting { Key = k, Value = v });
        db.Settings.Add(new AppSetting { Key = "android_qr_cfg_init_v1", Value = "1" });
        db.SaveChanges();
    }
    // === Prueba (demo): el subdominio NO guarda pagos, operaciones ni clientes ===
    if (Environment.GetEnvironmentVariable("CIBER_DEMO") == "1" && !db.Settings.Any(x => x.Key == "demo_purge_v1"))
    {
        try
        {
            db.Database.ExecuteSqlRaw("DELETE FROM Payments");
            db.Database.ExecuteSqlRaw("DELETE FROM Members");
            db.Database.ExecuteSqlRaw("DELETE FROM Sessions");
            db.SaveChanges();
            foreach (var f in new[] { "cola.json", "ingresos.json" })
                try { File.Delete(f); } catch { }
            try { foreach (var f in Directory.GetFiles("backgrounds", "qrprint_*")) File.Delete(f); } catch { }
            db.Settings.Add(new AppSetting { Key = "demo_purge_v1", Value = "1" });
            db.SaveChanges();
            Console.WriteLine("Demo: pagos/operaciones/clientes borrados al arrancar (no quedan guardados).");
        }
        catch (Exception ex) { Console.WriteLine("ERROR purgando la demo: " + ex.Message); }
    }
}

// === Endpoints para los agentes (igual que el EXE Mac/Linux) ===
app.MapGet("/state/{pc}", async (string pc, CiberDb db) =>
{
    var s = await db.Sessions.Where(x => x.PcName == pc && x.ClosedAt == null).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
    return s == null ? Results.Ok() : Results.Ok(new { locked = s.Locked, seconds_used = s.SecondsUsed, ingreso = s.StartedAt.ToString("yyyy-MM-dd HH:mm:ss") });
});

app.MapPost("/heartbeat", async (HttpContext ctx, CiberDb db) =>
{
    string? pc = null; int secs = 0;
    using (var body = await JsonDocument.ParseAsync(ctx.Request.Body))
    {
        pc = body.RootElement.GetProperty("pc").GetString();
        secs = body.RootElement.TryGetProperty("seconds_used", out var s) ? s.GetInt32() : 0;
    }
    if (string.IsNullOrEmpty(pc)) return Results.BadRequest();
    var session = await db.Sessions.Where(x => x.PcName == pc && x.ClosedAt == null).OrderByDescending(x => x.Id).FirstOrDefaultAsync();
    if (session == null)
        db.Sessions.Add(new Session { PcName = pc!, Locked = false, SecondsUsed = secs, StartedAt = DateTime.Now, LastSeenAt = DateTime.Now });
    else { session.SecondsUsed = secs; session.LastSeenAt = DateTime.Now; }
    await db.SaveChangesAsync();
    return Results.Ok();
});

app.MapGet("/pc_config/{pc}", async (string pc, CiberDb db) =>
{
    var c = await db.PcConfigs.FirstOrDefaultAsync(x => x.PcName == pc);
    return c == null ? Results.Ok() : Results.Ok(new { nombre = c.DisplayName, background_url = c.BackgroundUrl, welcome_text = c.WelcomeText, icon_path = c.IconPath, puesto = c.Puesto, ciber = c.CiberId });
});

// Paquetes, pedidos por el agente al conectar
app.MapGet("/packs", async (CiberDb db) => Results.Json(await db.Packs.OrderBy(p => p.Id)
    .Select(p => new { p.Id, p.Name, p.Minutes, p.Price }).ToListAsync()));

// Artículos del minimarket que se cobran por QR MercadoPago (pestaña Artículos)
app.MapGet("/articulos", async (CiberDb db) => Results.Json(await db.Articulos.OrderBy(a => a.Orden).ThenBy(a => a.Id)
    .Select(a => new { a.Id, a.Name, a.Price }).ToListAsync()));

app.MapGet("/scheduler/{pc}", async (string pc, CiberDb db) =>
{
    var wake = await db.WakeSchedules.Where(x => x.PcName == pc).OrderBy(x => x.WakeTime).Select(x => x.WakeTime).ToListAsync();
    var shut = await db.ShutdownSchedules.Where(x => x.PcName == pc).OrderBy(x => x.ShutdownTime).Select(x => x.ShutdownTime).ToListAsync();
    return Results.Ok(new { wake, shutdown = shut });
});

app.MapGet("/version", () => Results.Json(new { version = Version }));
app.MapGet("/app", () => Results.Redirect(app.Configuration["Cloud:UrlPublica"] ?? app.Configuration["Cloud:Url"] ?? "https://app.example/" ));

// === Empleados ===
app.MapPost("/admin/cambiar_clave", async (HttpContext ctx, NuevaClaveRequest req, CiberDb db) =>
{
    var yo = SesionEmpleado(ctx);
    if (yo == null) return Results.Unauthorized();
    var nueva = (req.Nueva ?? "").Trim();
    if (nueva.Length < 4)
        return Results.BadRequest(new { error = "La clave tiene que tener al menos 4 caracteres." });
    if (nueva == "1234")
        return Results.BadRequest(new { error = "Esa clave es la de fábrica. Elegí otra." });
    var e = await db.Employees.FindAsync(yo.Id);
    if (e == null) return Results.Unauthorized();
    // Si está forzado a cambiarla, no se le pide la actual.
    if (!e.MustChangePassword && !Pw.Verify(req.Actual ?? "", e.PasswordHash, e.PasswordSalt))
        return Results.BadRequest(new { error = "La contraseña actual no es correcta." });
    var (hash, salt) = Pw.Make(nueva);
    e.PasswordHash = hash; e.PasswordSalt = salt;
    e.MustChangePassword = false;
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true });
});

app.MapPost("/admin/logout", (HttpContext ctx, CiberDb db) =>
{
    var tk = ctx.Request.Headers["X-Token"].ToString();
    empSessions.TryRemove(tk, out _);
    var guardado = db.EmpTokens.FirstOrDefault(t => t.Token == tk);
    if (guardado != null)
    {
        db.EmpTokens.Remove(guardado);
        db.SaveChanges();
    }
    return Results.Ok(new { exito = true });
});

// Metas de venta (día / semana / mes) y el premio por cumplirlas
app.MapPost("/admin/metas", async (HttpContext ctx, GoalsCfg req, CiberDb db) =>
{
    if (!EsDueno(ctx)) return Prohibido();
    var json = JsonSerializer.Serialize(req);
    var s = db.Settings.FirstOrDefault(x => x.Key == "goals");
    if (s == null) db.Settings.Add(new AppSetting { Key = "goals", Value = json });
    else s.Value = json;
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true });
});

app.MapGet("/admin/metas", (HttpContext ctx, string? period, CiberDb db) =>
{
    if (!TienePermiso(ctx, db, "cajageneral")) return Prohibido();
    var hoy = DateTime.Now.Date;
    var desdeMes = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
    var desde = period switch
    {
        "mes" => desdeMes,
        "semana" => hoy.AddDays(-6),
        _ => hoy
    };
    var ventas = db.Payments.Where(p => p.CreatedAt >= desdeMes && p.Amount > 0).ToList();
    // la semana puede empezar en el mes anterior: se carga aparte de las del mes
    var delPeriodo = db.Payments.Where(p => p.CreatedAt >= desde && p.Amount > 0).ToList();
    var goals = LeerMetas(db);
    var meta = period switch
    {
        "mes" => goals.Mes,
        "semana" => goals.Semana,
        _ => goals.Dia
    };
    var porCajero = delPeriodo
        .GroupBy(p => string.IsNullOrWhiteSpace(p.Cashier) ? "caja" : p.Cashier)
        .Select(g => new
        {
            cajero = g.Key,
            total = g.Sum(p => p.Amount),
            cantidad = g.Count(),
            totalMes = ventas.Where(p => (string.IsNullOrWhiteSpace(p.Cashier) ? "caja" : p.Cashier) == g.Key).Sum(p => p.Amount),
            cantidadMes = ventas.Count(p => (string.IsNullOrWhiteSpace(p.Cashier) ? "caja" : p.Cashier) == g.Key),
            cumplio = meta > 0 && g.Sum(p => p.Amount) >= meta
        })
        .OrderByDescending(x => x.total)
        .ToList();
    return Results.Json(new { periodo = period ?? "dia", total = delPeriodo.Sum(p => p.Amount), meta, activo = goals.Activo, premio = goals.Premio, cajeros = porCajero });
});

app.MapGet("/admin/empleados", (HttpContext ctx, CiberDb db) =>
{
    if (!EsEncargado(ctx)) return Prohibido();
    return Results.Json(db.Employees.Where(e => e.Active).OrderBy(e => e.Name)
        .Select(e => new { e.Id, e.Username, e.Name, e.Role, e.BranchId }).ToList());
});

app.MapPost("/admin/empleados", async (HttpContext ctx, EmployeeRequest req, CiberDb db) =>
{
    if (!EsEncargado(ctx)) return Prohibido();
    if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.Name))
        return Results.BadRequest(new { error = "Faltan datos (usuario, clave, nombre)." });
    var rol = req.Role ?? "cajero";
    if (rol != "cajero" && !EsDueno(ctx))
        return Results.Json(new { error = "Sólo el dueño puede crear encargados o dueños." }, statusCode: 403);
    var u = req.Username.Trim().ToLower();
    if (await db.Employees.AnyAsync(x => x.Username == u && x.Active))
        return Results.BadRequest(new { error = "Ese usuario ya existe." });
    var (hash, salt) = Pw.Make(req.Password);
    var e = new Employee { Username = u, PasswordHash = hash, PasswordSalt = salt, Name = req.Name, Role = rol, BranchId = req.BranchId, MustChangePassword = true };
    db.Employees.Add(e);
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true, id = e.Id });
});

app.MapPost("/admin/empleados/{id}/clave", async (HttpContext ctx, int id, ResetPassRequest req, CiberDb db) =>
{
    if (!EsEncargado(ctx)) return Prohibido();
    var e = await db.Employees.FindAsync(id);
    if (e == null) return Results.NotFound(new { error = "Empleado no encontrado." });
    if (e.Role != "cajero" && !EsDueno(ctx)) return Prohibido();
    var (hash, salt) = Pw.Make(req.Password);
    e.PasswordHash = hash; e.PasswordSalt = salt;
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true });
});

app.MapDelete("/admin/empleados/{id}", async (HttpContext ctx, int id, CiberDb db) =>
{
    if (!EsEncargado(ctx)) return Prohibido();
    var e = await db.Employees.FindAsync(id);
    if (e == null) return Results.NotFound(new { error = "Empleado no encontrado." });
    if (e.Role != "cajero" && !EsDueno(ctx)) return Prohibido();
    e.Active = false;
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true });
});

app.MapPost("/admin/sucursales", async (HttpContext ctx, BranchRequest req, CiberDb db) =>
{
    if (!EsDueno(ctx)) return Prohibido();
    var b = new Branch { Name = string.IsNullOrWhiteSpace(req.Name) ? "Nueva sucursal" : req.Name };
    db.Branches.Add(b);
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true, id = b.Id });
});

// Registro / login de clientes
app.MapPost("/cliente/registro", async (RegistroRequest req, CiberDb db) =>
{
    if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password) || string.IsNullOrWhiteSpace(req.Name))
        return Results.BadRequest(new { error = "Faltan datos (nombre completo, email y clave)." });
    var u = req.Username.Trim().ToLower();
    if (!u.Contains("@") || !u.Contains("."))
        return Results.BadRequest(new { error = "Poné un email válido." });
    if (await db.Members.AnyAsync(x => x.Username == u))
        return Results.BadRequest(new { error = "Ese email ya tiene una cuenta. Iniciá sesión." });
    var (hash, salt) = Pw.Make(req.Password);
    var m = new Member { Username = u, PasswordHash = hash, PasswordSalt = salt, Name = req.Name.Trim(), Dni = req.Dni ?? "" };
    db.Members.Add(m);
    await db.SaveChangesAsync();
    return Results.Ok(new { exito = true });
});

app.MapPost("/cliente/login", async (LoginRequest req, CiberDb db) =>
{
    var u = (req.Username ?? "").Trim().ToLower();
    var m = await db.Members.FirstOrDefaultAsync(x => x.Username == u);
    if (m != null && clavesTemporales.TryGetValue(m.Id, out var temporal) && Pw.Verify(req.Password ?? "", temporal.Item1, temporal.Item2))
    {
        (m.PasswordHash, m.PasswordSalt) = temporal;   // entró con la clave del mail: pasa a ser la suya
        clavesTemporales.TryRemove(m.Id, out _);
        await db.SaveChangesAsync();
    }
    if (m == null || !m.Active || !Pw.Verify(req.Password ?? "", m.PasswordHash, m.PasswordSalt))
        return Results.BadRequest(new { error = "Usuario o contraseña incorrectos." });
    var token = Guid.NewGuid().ToString("N");
    clienteTokens[token] = m.Id;
    return Results.Ok(new { exito = true, token, nombre = m.Name });
});

// Datos del cliente: saldo (o lo que le queda en la PC donde está sentado) y últimos pagos
app.MapGet("/cliente/yo", async (HttpContext ctx, CiberDb db, AgentRegistry reg) =>
{
    var tk = ctx.Request.Headers["X-Token"].ToString();
    if (!clienteTokens.TryGetValue(tk, out var memberId)) return Results.Unauthorized();
    var m = await db.Members.FindAsync(memberId);
    if (m == null) return Results.Unauthorized();
    var activa = reg.GetMemberSession(memberId);
    long saldo = activa.HasValue ? activa.Value.Item2 : m.BalanceSeconds;
    var pagos = db.Payments.Where(p => p.ClientName == m.Name).OrderByDescending(p => p.Id).Take(20)
        .Select(p => new { p.Comprobante, p.PackName, p.Amount, p.CreatedAt }).ToList();
    var sesion = activa.HasValue ? new { pc = activa.Value.Item1, segundos = activa.Value.Item2 } : null;
    return Results.Json(new { nombre = m.Name, usuario = m.Username, saldo, sesion, pagos });
});

app.MapPost("/cliente/pedir_horas", async (HttpContext ctx, ChatStore chat, CiberDb db) =>
{
    var tk = ctx.Request.Headers["X-Token"].ToString();
    if (!clienteTokens.TryGetValue(tk, out var memberId)) return Results.Unauthorized();
    var m = await db.Members.FindAsync(memberId);
    chat.Add("📱 " + (m?.Name ?? "Cliente"), "client", "Hola, quiero cargar más horas cuando puedas. ¡Gracias!");
    return Results.Ok(new { exito = true });
});

// Olvidé mi contraseña (NUBE): mandamos clave temporal por mail
app.MapPost("/cliente/recuperar", async (RecuperarRequest req, CiberDb db) =>
{
    var u = (req.Username ?? "").Trim().ToLower();
    var m = await db.Members.FirstOrDefaultAsync(x => x.Username == u);
    var resp = new { exito = true, mensaje = "Si el email existe, te enviamos una clave temporal." };
    if (m == null || !m.Active || !EmailService.Configurado) return Results.Ok(resp);
    var clave = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLower(); // 12 hex
    var (hash, salt) = Pw.Make(clave);
    // la clave actual sigue valiendo: la temporal la reemplaza recién cuando se entra con ella
    clavesTemporales[m.Id] = (hash, salt);
    var html = $"<p>Hola <b>{System.Net.WebUtility.HtmlEncode(m.Name)}</b>, tu clave temporal de CiberApp es:</p><p style=\"font-size:22px\"><b>{clave}</b></p><p>Entrá y cambiala por una nueva desde “Mis datos”.</p>";
    _ = Task.Run(async () => { try { await EmailService.EnviarAsync(m.Username, "Tu clave de CiberApp", html); } catch (Exception ex) { Log("No se pudo mandar la clave temporal a " + m.Username + ": " + ex.Message); } });
    return Results.Ok(resp);
});

app.UseDefaultFiles(new DefaultFilesOptions { DefaultFileNames = { "ciberapp.html" } });
// wwwroot al lado del programa: ahí SubirFondo guarda los fondos (/backgrounds/<archivo>)
var wwwroot = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "wwwroot")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(wwwroot) });
app.MapHub<AgentHub>("/hub");

// === Panel del admin ===
var c = new PanelAdmin();
app.MapPost("/admin/login", Login);
// sin period el resumen es el de hoy: el parámetro es opcional
app.MapGet("/admin/resumen", (HttpContext ctx, string? period, int? branch, CiberDb db) => c.ResumenVentas(ctx, period!, branch, db));
app.MapGet("/admin/caja", c.EstadoCaja);
app.MapPost("/admin/caja/cerrar", c.CerrarCaja);
app.MapPost("/admin/caja/modo", c.GuardarModoCaja);
app.MapGet("/admin/permisos", c.ObtenerPermisosRol);
app.MapPost("/admin/permisos", c.GuardarPermisosRol);
app.MapPost("/admin/pcs/{pcName}/fondo", c.SubirFondo).DisableAntiforgery();
app.MapPost("/admin/pcs/{pcName}/texto", c.GuardarTextoPantalla);
app.MapPost("/admin/pcs/{pcName}/captura", c.IniciarCaptura);
app.MapGet("/admin/pcs/{pcName}/captura", c.ObtenerCaptura);
app.MapPost("/admin/pcs/{pcName}/input", c.EnviarInput);
app.MapPost("/admin/pcs/{pcName}/zona", SetZone);
app.MapPost("/admin/happyhour", c.GuardarHappyHour);
app.MapDelete("/admin/happyhour/{id}", c.BorrarHappyHour);
app.MapPost("/admin/ticket", c.GuardarTicket);
app.MapPost("/admin/fidelizacion", c.GuardarLoyalty);
app.MapPost("/admin/miembros/{id}/canjear", c.CanjearPremio);
app.MapPost("/admin/listanegra", c.AgregarBlacklist);
app.MapDelete("/admin/listanegra/{id}", BlacklistRemove);
app.MapPost("/admin/cumples/paquetes", BirthdayTypeSave);
app.MapDelete("/admin/cumples/paquetes/{id}", BirthdayTypeDelete);
app.MapPost("/admin/productos", ProductCreate);
app.MapPut("/admin/productos/{id}/stock", ProductStock);
app.MapPost("/admin/tienda/venta", VentaTienda);
app.MapPost("/admin/stock/conteo", CountStock);
app.MapGet("/admin/stock/diferencias", DiferenciasStock);
app.MapPost("/admin/gastos", ExpenseCreate);
app.MapDelete("/admin/gastos/{id}", ExpenseDelete);
app.MapGet("/admin/actualizacion", info);
app.MapPost("/admin/actualizacion/buscar", check);
app.MapPost("/admin/actualizacion/instalar", instalarAhora);
app.MapPost("/admin/actualizar", update);

// Un minuto después de arrancar, si en la nube hay un programa de las PCs más nuevo, lo trae.
_ = Task.Run(async () =>
{
    try
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        var url = app.Configuration["Cloud:Url"];
        var enNube = await AgentPackage.VersionEnLaNubeAsync(url);
        if (AgentPackage.HayMasNueva(enNube))
        {
            Log("Trayendo el programa nuevo de las PCs (" + enNube + ")...");
            if (await AgentPackage.DescargarAsync(url, enNube))
            {
                Log("Programa de las PCs " + enNube + " listo para repartir.");
                return;
            }
            Log("No se pudo traer el programa de las PCs: " + AgentPackage.Mensaje);
        }
    }
    catch (Exception ex) { Log("Fallo al traer el programa de las PCs: " + ex.Message); }
});

app.Run();
