using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using static CiberServer.Tests.Servidor;

namespace CiberServer.Tests;

// Jobs 8, 9 y 20: pantallas de las PCs, control remoto y zonas.
public class PcsTests
{
    /// <summary>
    /// Every upload is sent as a form field named "file" with a .png name, because the stored URL
    /// is checked to end in .png.
    /// </summary>
    static MultipartFormDataContent Imagen(byte[] bytes) => new() { { new ByteArrayContent(bytes), "file", "fondo.png" } };

    [Fact]
    public async Task FondoYTextoDeBienvenidaLleganAlAgenteYSeSirven()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var (_, pc1) = await s.Agente("PC1");
        var (_, pc2) = await s.Agente("PC2");
        await admin.Post("/admin/pcs/PC1/texto", new { welcomeText = "Hola" });
        // The two spaces are where the background URL goes. None has been set yet, so only the
        // welcome text follows.
        Assert.Equal("Config  Hola", await Recibir(pc1));

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/admin/pcs/PC1/fondo", Imagen([1, 2, 3]))).StatusCode);
        // The message reads "Config <url> <text>", so the second token is the new background URL.
        var url = (await Recibir(pc1)).Split(' ')[1];
        Assert.StartsWith("/backgrounds/PC1_", url);
        Assert.EndsWith(".png", url);
        Assert.Equal([1, 2, 3], await s.CreateClient().GetByteArrayAsync(url));
        var cfg = JsonNode.Parse(await s.CreateClient().GetStringAsync("/pc_config/PC1"))!;
        Assert.Equal((url, "Hola"), ((string)cfg["background_url"]!, (string)cfg["welcome_text"]!));

        // "-" stands in for the PC name. With all=true every connected agent gets its own file,
        // named after that PC.
        await admin.PostAsync("/admin/pcs/-/fondo?all=true", Imagen([9]));
        Assert.StartsWith("Config /backgrounds/PC1_", await Recibir(pc1));
        Assert.StartsWith("Config /backgrounds/PC2_", await Recibir(pc2));
        // A client with no X-Token header gets Forbidden, not Unauthorized.
        Assert.Equal(HttpStatusCode.Forbidden, (await s.CreateClient().PostAsync("/admin/pcs/PC1/fondo", Imagen([1]))).StatusCode);
    }

    [Fact]
    public async Task CapturaEInputDelControlRemoto()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        // With no agent registered for PC1, capture is refused with an error body instead of being
        // queued.
        Assert.Equal("La PC no está conectada.", (string)(await admin.Post("/admin/pcs/PC1/captura")).Item2!["error"]!);
        var (agente, cola) = await s.Agente("PC1");
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/pcs/PC1/captura")).Item1);

        await admin.Post("/admin/pcs/PC1/captura");
        Assert.Equal("StartCapture", await Recibir(cola));
        await agente.InvokeAsync("Screen", "data:image/png;base64,AAAA");
        Assert.Equal("data:image/png;base64,AAAA", (string)(await admin.Get("/admin/pcs/PC1/captura")).Item2!["image"]!);

        await admin.Post("/admin/pcs/PC1/input", new { type = "click", x = 0.5, y = 0.25, button = 0 });
        // The queue entry is prefixed with "Input ". Slicing it off leaves the raw JSON the agent
        // received.
        var input = JsonNode.Parse((await Recibir(cola))["Input ".Length..])!;
        Assert.Equal(("click", 0.25), ((string)input["type"]!, (double)input["y"]!));
    }

    [Fact]
    public async Task ZonaDeLaPc()
    {
        await using var s = new Servidor();
        Assert.Equal(HttpStatusCode.Forbidden, (await s.CreateClient().Post("/admin/pcs/PC1/zona", new { zone = "VIP" })).Item1);
        // The zone is stored trimmed, and a cashier is allowed to set it.
        await (await s.Cajero()).Post("/admin/pcs/PC1/zona", new { zone = " VIP " });
        Assert.Equal("VIP", s.Db(db => db.PcConfigs.Single(c => c.PcName == "PC1").Zone));
    }
}
