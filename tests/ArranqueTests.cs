using System.Net;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static CiberServer.Tests.Servidor;

namespace CiberServer.Tests;

// Jobs 1 to 3: arranque, sondeo de los agentes y login de empleados.
public class ArranqueTests
{
    /// <summary>
    /// Disposing the host alone leaves pooled SQLite connections holding ciberserver.db open.
    /// Clearing the pools releases the file so it can be copied or reopened by the next server on
    /// the same folder.
    /// </summary>
    static async Task Apagar(Servidor s)
    {
        await s.DisposeAsync();
        SqliteConnection.ClearAllPools();
    }

    [Fact]
    public async Task PrimerArranqueCreaBaseDePaquetesYUsuariosConClavesIniciales()
    {
        await using var s = new Servidor();
        var packs = await Json(await s.CreateClient().GetAsync("/packs"));
        // A fresh database is expected to hold 17 seeded packs.
        Assert.Equal(17, packs.AsArray().Count);
        var admin = await s.CreateClient().PostAsJsonAsync("/admin/login", new { username = "admin", password = s.ClaveAdmin });
        Assert.True((bool)(await Json(admin))["mustChange"]!);
        // The literal "libre" is refused. The real initial key is only in claves_iniciales.txt.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.CreateClient().PostAsJsonAsync("/admin/login", new { username = "libre1", password = "libre" })).StatusCode);
        // This takes libre1's line to be the last one in the file, with the key in the second
        // '/'-separated field.
        var claveLibre = File.ReadLines(Path.Combine(s.Carpeta, "claves_iniciales.txt")).Last().Split('/')[1].Trim();
        var libre = await s.CreateClient().PostAsJsonAsync("/admin/login", new { username = "libre1", password = claveLibre });
        Assert.False((bool)(await Json(libre))["mustChange"]!);
        Assert.True(File.Exists(Path.Combine(s.Carpeta, "ciberserver.db")));
    }

    [Fact]
    public async Task UnBackupPreparadoSeAplicaAlArrancar()
    {
        // No await using here: this folder is reused after the explicit shutdown.
        var viejo = new Servidor();
        await viejo.CreateClient().PostAsJsonAsync("/cliente/registro", new { username = "ana@mail.com", password = "abcd", name = "Ana" });
        await Apagar(viejo);
        var backup = Directory.CreateTempSubdirectory("backup").FullName;
        File.Copy(Path.Combine(viejo.Carpeta, "ciberserver.db"), Path.Combine(backup, "ciberserver.db"));
        // backup_restaurar sits under the test's base directory, so every server started in this
        // process sees it. "preparada" holds the path of the folder to restore from.
        var restaurar = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "backup_restaurar")).FullName;
        File.WriteAllText(Path.Combine(restaurar, "preparada"), backup);

        await using var nuevo = new Servidor();
        var r = await nuevo.CreateClient().PostAsJsonAsync("/cliente/login", new { username = "ana@mail.com", password = "abcd" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The marker is consumed on start, so the next start does not restore again.
        Assert.False(File.Exists(Path.Combine(restaurar, "preparada")));
    }

    [Fact]
    public async Task LaDemoBorraPagosClientesYSesionesUnaSolaVez()
    {
        var s = new Servidor();
        var c = s.CreateClient();
        await c.PostAsJsonAsync("/cliente/registro", new { username = "ana@mail.com", password = "abcd", name = "Ana" });
        await c.PostAsJsonAsync("/heartbeat", new { pc = "PC1", seconds_used = 10 });
        await Apagar(s);
        // CIBER_DEMO is set only after the first shutdown, so the first server writes normal data
        // for the demo start to wipe.
        Environment.SetEnvironmentVariable("CIBER_DEMO", "1");
        try
        {
            s = new Servidor(s.Carpeta);
            c = s.CreateClient();
            Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/cliente/login", new { username = "ana@mail.com", password = "abcd" })).StatusCode);
            Assert.Equal("", await c.GetStringAsync("/state/PC1"));
            // This account is created during the demo run. The restart below still has CIBER_DEMO
            // set, and the login must still work, so the wipe happens only once.
            await c.PostAsJsonAsync("/cliente/registro", new { username = "ana@mail.com", password = "abcd", name = "Ana" });
            await Apagar(s);
            s = new Servidor(s.Carpeta);
            Assert.Equal(HttpStatusCode.OK, (await s.CreateClient().PostAsJsonAsync("/cliente/login", new { username = "ana@mail.com", password = "abcd" })).StatusCode);
        }
        finally
        {
            // Environment variables are process-wide, so this must be cleared or it leaks into
            // other tests.
            Environment.SetEnvironmentVariable("CIBER_DEMO", null);
            await Apagar(s);
        }
    }

    [Fact]
    public async Task ElHeartbeatAbreLaSesionYSeCierraCuandoLaPcDejaDeAvisar()
    {
        await using var s = new Servidor();
        var c = s.CreateClient();
        await c.PostAsJsonAsync("/heartbeat", new { pc = "PC1", seconds_used = 10 });
        await c.PostAsJsonAsync("/heartbeat", new { pc = "PC1", seconds_used = 70 });
        // The second heartbeat replaces seconds_used (70, not 10 + 70 = 80).
        Assert.Equal(70, (int)(await Json(await c.GetAsync("/state/PC1")))["seconds_used"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/heartbeat", new { pc = "" })).StatusCode);

        // Backdating LastSeenAt by five minutes makes the session look abandoned. The server
        // closes it on its own schedule, so the check polls for up to 45 s.
        using (var scope = s.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<CiberDb>().Sessions
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.LastSeenAt, DateTime.Now.AddMinutes(-5)));
        var hasta = DateTime.Now.AddSeconds(45);
        while (await c.GetStringAsync("/state/PC1") != "" && DateTime.Now < hasta) await Task.Delay(500);
        Assert.Equal("", await c.GetStringAsync("/state/PC1"));
    }

    [Fact]
    public async Task LosAgentesLeenConfiguracionPaquetesArticulosHorariosYVersion()
    {
        await using var s = new Servidor();
        var c = s.CreateClient();
        // An unknown PC gets an empty body, not an error.
        Assert.Equal("", await c.GetStringAsync("/pc_config/PC9"));
        Assert.Equal("[]", await c.GetStringAsync("/articulos"));
        Assert.Equal("""{"wake":[],"shutdown":[]}""", await c.GetStringAsync("/scheduler/PC9"));
        Assert.Equal("1.0.0", (string)(await Json(await c.GetAsync("/version")))["version"]!);
        // Auto-redirect is off so the redirect status itself can be checked.
        Assert.Equal(HttpStatusCode.Redirect, (await s.CreateClient(new() { AllowAutoRedirect = false }).GetAsync("/app")).StatusCode);
    }

    [Fact]
    public async Task CambioDeClaveLogoutYUnTokenQueSobreviveAlReinicio()
    {
        var s = new Servidor();
        var admin = await s.Entrar();
        Assert.Equal("La clave tiene que tener al menos 4 caracteres.",
            (string)(await Json(await admin.PostAsJsonAsync("/admin/cambiar_clave", new { nueva = "12" })))["error"]!);
        Assert.Equal("Esa clave es la de fábrica. Elegí otra.",
            (string)(await Json(await admin.PostAsJsonAsync("/admin/cambiar_clave", new { nueva = "1234" })))["error"]!);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/admin/cambiar_clave", new { nueva = "nueva1" })).StatusCode);
        // ya no está forzado: ahora pide la actual
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/admin/cambiar_clave", new { actual = "mala", nueva = "otra22" })).StatusCode);
        // After a successful change, the initial admin key no longer logs in.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.CreateClient().PostAsJsonAsync("/admin/login", new { username = "admin", password = s.ClaveAdmin })).StatusCode);

        await Apagar(s);
        // empSessions is static and survives the server, so it is cleared. The token must then be
        // found in the database after the restart.
        Program.empSessions.Clear();
        await using var reiniciado = new Servidor(s.Carpeta);
        var mismoToken = reiniciado.CreateClient();
        mismoToken.DefaultRequestHeaders.Add("X-Token", admin.DefaultRequestHeaders.GetValues("X-Token"));
        Assert.Equal(HttpStatusCode.OK, (await mismoToken.GetAsync("/admin/empleados")).StatusCode);
        // After logout the same token gets 403 on /admin/empleados but 401 on cambiar_clave.
        await mismoToken.PostAsync("/admin/logout", null);
        Assert.Equal(HttpStatusCode.Forbidden, (await mismoToken.GetAsync("/admin/empleados")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await mismoToken.PostAsJsonAsync("/admin/cambiar_clave", new { nueva = "otra22" })).StatusCode);
    }
}
