using System.Collections.Concurrent;
using System.Text.Json;
using CiberServer;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

partial class Program
{
    // ---------- Sesiones de empleados y clientes ----------

    internal static readonly ConcurrentDictionary<string, EmpSession> empSessions = new();
    internal static readonly ConcurrentDictionary<string, int> clienteTokens = new();
    /// <summary>La clave temporal (hash, sal) que /cliente/recuperar mandó por mail a cada cliente, hasta que entra con ella.</summary>
    static readonly ConcurrentDictionary<int, (string, string)> clavesTemporales = new();

    /// <summary>El empleado del header X-Token; si no está en memoria se busca en EmpTokens (sobrevive a un reinicio).</summary>
    static EmpSession? SesionEmpleado(HttpContext ctx)
    {
        var tk = ctx.Request.Headers["X-Token"].ToString();
        if (tk == "") return null;
        if (empSessions.TryGetValue(tk, out var s)) return s;
        var db = ctx.RequestServices.GetRequiredService<CiberDb>();
        var e = db.EmpTokens.Where(t => t.Token == tk)
            .Join(db.Employees.Where(x => x.Active), t => t.EmployeeId, x => x.Id, (t, x) => x).FirstOrDefault();
        return e == null ? null : empSessions[tk] = new EmpSession(e.Id, e.Name, e.Role, e.BranchId);
    }

    static bool EsDueno(HttpContext ctx) => SesionEmpleado(ctx)?.Role == "admin";
    static bool EsEncargado(HttpContext ctx) => SesionEmpleado(ctx)?.Role is "admin" or "encargado";
    static bool EsEmpleado(HttpContext ctx) => SesionEmpleado(ctx) != null;

    static bool TienePermiso(HttpContext ctx, CiberDb db, string cap) => SesionEmpleado(ctx) is { } s
        && (s.Role == "admin" || (PermisosPorRol(db).TryGetValue(s.Role, out var caps) && caps.Contains(cap)));

    static IResult Prohibido() => Results.Json(new { error = "No tenés permiso para hacer esto." }, statusCode: 403);

    // ---------- Permisos por rol ----------

    static readonly string[] CapsValidas = ["cobrar", "anular", "precios", "stock", "miembros", "remoto", "cajageneral"];
    static readonly string[] ModulosValidos = ["pcs", "remoto", "caja", "resumen", "metas", "empleados", "sucursales", "miembros",
        "fidelizacion", "happyhour", "ticket", "listanegra", "cumples", "tienda", "stock", "gastos", "actualizacion"];

    /// <summary>Las caps de cada rol ("rolePerms"); sin guardar: cajero cobra y atiende miembros, encargado todo.</summary>
    static Dictionary<string, string[]> PermisosPorRol(CiberDb db)
    {
        var perms = new Dictionary<string, string[]> { ["cajero"] = ["cobrar", "miembros"], ["encargado"] = CapsValidas };
        foreach (var (rol, caps) in Leer(db, "rolePerms", new Dictionary<string, string[]>())) perms[rol] = caps;
        return perms;
    }

    // ---------- Configuraciones guardadas ----------

    static T Leer<T>(CiberDb db, string key, T porDefecto)
    {
        var json = db.Settings.FirstOrDefault(s => s.Key == key)?.Value;
        try { return string.IsNullOrWhiteSpace(json) ? porDefecto : JsonSerializer.Deserialize<T>(json) ?? porDefecto; }
        catch { return porDefecto; }
    }
    static GoalsCfg LeerMetas(CiberDb db) => Leer(db, "goals", new GoalsCfg(false, 0, 0, 0, ""));
    static LoyaltyCfg LeerFidelizacion(CiberDb db) => Leer(db, "loyalty", new LoyaltyCfg(false, 0, 0, 0));

    // ---------- Caja ----------

    static string ModoCaja(CiberDb db) => db.Settings.FirstOrDefault(s => s.Key == "cajaModo")?.Value ?? "turno";

    /// <summary>Desde cuándo va el turno: el último cierre (del cajero, en modo "vendedor"), si no el comienzo del día.</summary>
    static DateTime InicioTurno(CiberDb db, string modo, string cajero) =>
        db.CajaCloses.Where(c => modo != "vendedor" || c.Cashier == cajero)
            .OrderByDescending(c => c.Id).Select(c => (DateTime?)c.ClosedAt).FirstOrDefault() ?? DateTime.Now.Date;

    static List<Payment> PagosDelTurno(CiberDb db, string modo, string cajero, DateTime desde) =>
        db.Payments.Where(p => p.CreatedAt >= desde && !p.Voided && (modo != "vendedor" || p.Cashier == cajero)).ToList();

    // ---------- Actualizador y log ----------

    static string? updUltimaVer;
    static DateTime updUltimoChequeo;

    internal static void Log(string msg)
    {
        var linea = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}";
        Console.WriteLine(linea);
        try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "gestionarena-log.txt"), linea + Environment.NewLine); } catch { }
    }

    // ---------- Fondos de pantalla ----------

    /// <summary>Lo que SubirFondo prepara una vez y aplica a cada PC con AplicarA.</summary>
    private sealed class EnvioFondo
    {
        public CiberDb db = null!;
        public AgentRegistry reg = null!;
        public IHubContext<AgentHub> hub = null!;
        public string dir = "", ext = "";
        public byte[] bytes = [];

        public async Task AplicarA(string pcName)
        {
            var archivo = $"{pcName}_{DateTime.Now:yyyyMMddHHmmssfff}{ext}";
            await File.WriteAllBytesAsync(Path.Combine(dir, archivo), bytes);
            var cfg = await db.PcConfigs.FirstOrDefaultAsync(c => c.PcName == pcName);
            if (cfg == null)
            {
                cfg = new PcConfig { PcName = pcName };
                db.PcConfigs.Add(cfg);
            }
            cfg.BackgroundUrl = "/backgrounds/" + archivo;
            await db.SaveChangesAsync();
            var cid = reg.GetConnection(pcName);
            if (cid != null) await hub.Clients.Client(cid).SendAsync("Config", cfg.BackgroundUrl, cfg.WelcomeText ?? "");
        }
    }
}
