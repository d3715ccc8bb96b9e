using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace CiberServer;

/// <summary>Un agente conectado al hub: qué PC es y lo último que avisó.</summary>
public class AgentEntry
{
    public string PcName { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public bool CanWrite { get; set; }
    public bool HasUpdater { get; set; }
    public bool InUse { get; set; }
    public int MemberId { get; set; }
    public long Seconds { get; set; }
}

/// <summary>Los agentes de las PCs conectados ahora, uno por PC (lo llena AgentHub).</summary>
public class AgentRegistry
{
    readonly ConcurrentDictionary<string, AgentEntry> porPc = new();

    public void Register(AgentEntry e) => porPc[e.PcName] = e;
    public AgentEntry? PorConexion(string connectionId) => porPc.Values.FirstOrDefault(e => e.ConnectionId == connectionId);
    public void Remove(string connectionId)
    {
        var e = PorConexion(connectionId);
        if (e != null) porPc.TryRemove(new KeyValuePair<string, AgentEntry>(e.PcName, e));
    }
    public string? GetConnection(string pc) => porPc.TryGetValue(pc, out var e) ? e.ConnectionId : null;
    public List<AgentEntry> Snapshot() => porPc.Values.ToList();
    public (string, long)? GetMemberSession(int memberId) =>
        porPc.Values.FirstOrDefault(e => e.InUse && e.MemberId == memberId) is { } e ? (e.PcName, e.Seconds) : null;
    /// <summary>PCs sin permiso de escritura, PCs en uso y PCs sin actualizador.</summary>
    public (List<string>, List<string>, List<string>) EstadoRiesgo()
    {
        var s = Snapshot();
        return (s.Where(e => !e.CanWrite).Select(e => e.PcName).ToList(),
                s.Where(e => e.InUse).Select(e => e.PcName).ToList(),
                s.Where(e => !e.HasUpdater).Select(e => e.PcName).ToList());
    }
}

/// <summary>La última captura de pantalla que mandó cada PC.</summary>
public class ScreenStore
{
    readonly ConcurrentDictionary<string, string> frames = new();
    public void Set(string pc, string image) => frames[pc] = image;
    public string? Get(string pc) => frames.TryGetValue(pc, out var f) ? f : null;
}

/// <summary>SignalR de los agentes (/hub). El servidor les manda Config, StartCapture e Input.</summary>
public class AgentHub(AgentRegistry reg, ScreenStore screens) : Hub
{
    public void Register(string pcName, bool canWrite, bool hasUpdater) =>
        reg.Register(new AgentEntry { PcName = pcName, ConnectionId = Context.ConnectionId, CanWrite = canWrite, HasUpdater = hasUpdater });

    /// <summary>memberId 0: nadie logueado en la PC.</summary>
    public void Status(bool inUse, int memberId, long seconds)
    {
        if (reg.PorConexion(Context.ConnectionId) is not { } e) return;
        e.InUse = inUse; e.MemberId = memberId; e.Seconds = seconds;
    }

    public void Screen(string image)
    {
        if (reg.PorConexion(Context.ConnectionId) is { } e) screens.Set(e.PcName, image);
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        reg.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}

/// <summary>Cierra las sesiones de las PCs que dejaron de mandar /heartbeat hace más de 2 minutos.</summary>
public class Heartbeat(IServiceScopeFactory scopes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<CiberDb>();
                var limite = DateTime.Now.AddMinutes(-2);
                foreach (var s in await db.Sessions.Where(x => x.ClosedAt == null && x.LastSeenAt < limite).ToListAsync(stop))
                    s.ClosedAt = DateTime.Now;
                await db.SaveChangesAsync(stop);
            }
            catch (Exception ex) when (!stop.IsCancellationRequested) { Program.Log("Heartbeat: " + ex.Message); }
            try { await Task.Delay(TimeSpan.FromSeconds(30), stop); } catch (OperationCanceledException) { }
        }
    }
}
