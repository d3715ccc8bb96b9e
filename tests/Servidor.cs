using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

// Cada servidor arranca en su propia carpeta de trabajo (base y claves nuevas), como lo haría un dueño:
// por eso las pruebas no corren en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CiberServer.Tests;

internal class Servidor : WebApplicationFactory<Program>
{
    public readonly string Carpeta;
    readonly Dictionary<string, string?> settings;

    public Servidor() : this(null) { }

    public Servidor(string? carpeta, Dictionary<string, string?>? settings = null)
    {
        Carpeta = carpeta ?? Directory.CreateTempSubdirectory("ciber").FullName;
        this.settings = settings ?? [];
        // la base se abre por su ruta relativa: sin conexiones viejas de otra carpeta en el pool
        SqliteConnection.ClearAllPools();
        Directory.SetCurrentDirectory(Carpeta);
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_CIBERSERVER", Carpeta);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (k, v) in settings) builder.UseSetting(k, v);
    }

    /// <summary>La clave que el primer arranque dejó en claves_iniciales.txt.</summary>
    public string ClaveAdmin => File.ReadLines(Path.Combine(Carpeta, "claves_iniciales.txt")).First().Split('/')[1].Trim();

    public async Task<HttpClient> Entrar(string usuario = "admin", string? clave = null)
    {
        var c = CreateClient();
        var r = await c.PostAsJsonAsync("/admin/login", new { username = usuario, password = clave ?? ClaveAdmin });
        c.DefaultRequestHeaders.Add("X-Token", (string)(await Json(r))["token"]!);
        return c;
    }

    /// <summary>Un cajero nuevo (creado por el dueño) ya logueado.</summary>
    public async Task<HttpClient> Cajero(string usuario = "caja1")
    {
        var admin = await Entrar();
        await admin.PostAsJsonAsync("/admin/empleados", new { username = usuario, password = "clave1", name = usuario });
        return await Entrar(usuario, "clave1");
    }

    public static async Task<JsonNode> Json(HttpResponseMessage r) => JsonNode.Parse(await r.Content.ReadAsStringAsync())!;

    /// <summary>Un agente de PC conectado al hub; lo que el servidor le manda queda en la cola.</summary>
    public async Task<(HubConnection, ChannelReader<string>)> Agente(string pc)
    {
        var cola = Channel.CreateUnbounded<string>();
        var hub = new HubConnectionBuilder().WithUrl(new Uri(Server.BaseAddress, "/hub"), o =>
        {
            o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        hub.On<string, string>("Config", (fondo, texto) => cola.Writer.TryWrite($"Config {fondo} {texto}"));
        hub.On("StartCapture", () => cola.Writer.TryWrite("StartCapture"));
        hub.On<JsonElement>("Input", e => cola.Writer.TryWrite("Input " + e.GetRawText()));
        await hub.StartAsync();
        await hub.InvokeAsync("Register", pc, true, true);
        return (hub, cola.Reader);
    }

    /// <summary>Lee o cambia la base del servidor directamente.</summary>
    public T Db<T>(Func<CiberDb, T> f)
    {
        using var scope = Services.CreateScope();
        return f(scope.ServiceProvider.GetRequiredService<CiberDb>());
    }

    public static async Task<string> Recibir(ChannelReader<string> cola) =>
        await cola.ReadAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
}

internal static class Pedidos
{
    public static async Task<(HttpStatusCode, JsonNode?)> Enviar(this HttpClient c, HttpMethod metodo, string url, object? body = null)
    {
        var r = await c.SendAsync(new HttpRequestMessage(metodo, url) { Content = body == null ? null : JsonContent.Create(body) });
        var texto = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, texto == "" ? null : JsonNode.Parse(texto));
    }
    public static Task<(HttpStatusCode, JsonNode?)> Post(this HttpClient c, string url, object? body = null) => c.Enviar(HttpMethod.Post, url, body);
    public static Task<(HttpStatusCode, JsonNode?)> Get(this HttpClient c, string url) => c.Enviar(HttpMethod.Get, url);
    public static Task<(HttpStatusCode, JsonNode?)> Delete(this HttpClient c, string url) => c.Enviar(HttpMethod.Delete, url);
}
