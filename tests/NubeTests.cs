using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CiberServer.Tests;

// Jobs 21 y 22: actualización del servidor y del programa de las PCs desde la nube (Cloud:Url).
public class NubeTests
{
    /// <summary>Una nube en 127.0.0.1 que ofrece el servidor 2.0.0 y el programa de las PCs 3.1.0.</summary>
    static async Task<WebApplication> Nube()
    {
        var nube = WebApplication.Create();
        // Port 0 picks a free port; Urls.First() then gives the address passed to the server as
        // Cloud:Url.
        nube.Urls.Add("http://127.0.0.1:0");
        nube.MapGet("/api/server-version", () => "2.0.0");
        // Only version 2.0.0 has a server package: 300 000 bytes. Any other version gives 404.
        nube.MapGet("/api/server-package/{v}", (string v) => v == "2.0.0" ? Results.Bytes(new byte[300_000], "application/zip") : Results.NotFound());
        nube.MapGet("/api/agent-version", () => "3.1.0");
        // The agent package is the same 4 bytes for any version.
        nube.MapGet("/api/agent-package/{v}", (string v) => Results.Bytes(new byte[] { 80, 75, 5, 6 }, "application/zip"));
        await nube.StartAsync();
        return nube;
    }

    [Fact]
    public async Task LaInfoVeLaVersionNuevaYLaDescargaQuedaLista()
    {
        await using (var sinNube = new Servidor())
        {
            // Without Cloud:Url, searching fails and installing is refused.
            Assert.Equal("No pude consultar la nube. ¿Hay internet?", (string)(await sinNube.CreateClient().Post("/admin/actualizacion/buscar")).Item2!["error"]!);
            Assert.Equal(HttpStatusCode.BadRequest, (await sinNube.CreateClient().Post("/admin/actualizacion/instalar")).Item1);
        }

        await using var nube = await Nube();
        await using var s = new Servidor(null, new() { ["Cloud:Url"] = nube.Urls.First() });
        var c = s.CreateClient();
        var (_, info) = await c.Get("/admin/actualizacion?forzar=true");
        Assert.Equal(("1.0.0", "2.0.0", true), ((string)info!["actual"]!, (string)info["disponible"]!, (bool)info["hayNueva"]!));
        var hasta = DateTime.Now.AddSeconds(20);
        while (!(bool)(await c.Get("/admin/actualizacion")).Item2!["listaParaInstalar"]! && DateTime.Now < hasta) await Task.Delay(200);
        (_, info) = await c.Get("/admin/actualizacion");
        Assert.Equal(("lista", 100), ((string)info!["estado"]!, (int)info["progreso"]!));
        Assert.Equal(300_000, new FileInfo(Path.Combine(AppContext.BaseDirectory, "actualizacion.zip")).Length);
        Assert.True((bool)(await c.Post("/admin/actualizacion/buscar")).Item2!["descargando"]!);
    }

    [Fact]
    public async Task UnMinutoDespuesDeArrancarTraeElProgramaNuevoDeLasPcs()
    {
        var carpeta = Path.Combine(AppContext.BaseDirectory, "agente");
        // Removed first so that a version.txt appearing later can only come from this run.
        if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
        await using var nube = await Nube();
        await using var s = new Servidor(null, new() { ["Cloud:Url"] = nube.Urls.First() });
        s.CreateClient();
        var version = Path.Combine(carpeta, "version.txt");
        // The agent download happens a while after start, so this waits up to 90 s.
        var hasta = DateTime.Now.AddSeconds(90);
        while (!File.Exists(version) && DateTime.Now < hasta) await Task.Delay(500);
        Assert.Equal("3.1.0", File.ReadAllText(version));
        Assert.Equal(4, new FileInfo(Path.Combine(carpeta, "agente.zip")).Length);
        // A short pause before reading the log after the files appear.
        await Task.Delay(500);
        Assert.Contains("Programa de las PCs 3.1.0 listo para repartir.", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gestionarena-log.txt")));
    }
}
