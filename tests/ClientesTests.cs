using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;

namespace CiberServer.Tests;

// Jobs 6 y 14: clientes (registro, login, saldo, pedir horas, recuperar clave) y fidelización.
public class ClientesTests
{
    /// <summary>
    /// Logs in and attaches the token. The login is assumed to succeed; a null token throws here.
    /// </summary>
    static async Task<HttpClient> Cliente(Servidor s, string usuario, string clave)
    {
        var c = s.CreateClient();
        var (_, r) = await c.Post("/cliente/login", new { username = usuario, password = clave });
        c.DefaultRequestHeaders.Add("X-Token", (string)r!["token"]!);
        return c;
    }

    [Fact]
    public async Task RegistroLoginSaldoYSesionEnLaPcYPedidoDeHoras()
    {
        await using var s = new Servidor();
        var c = s.CreateClient();
        Assert.Equal("Poné un email válido.", (string)(await c.Post("/cliente/registro", new { username = "ana", password = "abcd", name = "Ana" })).Item2!["error"]!);
        // The email is stored so that a differently cased address counts as a duplicate. The name
        // is trimmed (" Ana " reads back as "Ana").
        Assert.Equal(HttpStatusCode.OK, (await c.Post("/cliente/registro", new { username = "Ana@Mail.com", password = "abcd", name = " Ana " })).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Post("/cliente/registro", new { username = "ana@mail.com", password = "x", name = "Otra" })).Item1);
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Post("/cliente/login", new { username = "ana@mail.com", password = "mala" })).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.Get("/cliente/yo")).Item1);

        var ana = await Cliente(s, "ana@mail.com", "abcd");
        var (_, yo) = await ana.Get("/cliente/yo");
        Assert.Equal("Ana", (string)yo!["nombre"]!);
        Assert.Equal(0, (long)yo["saldo"]!);
        Assert.Null(yo["sesion"]);

        var (agente, _) = await s.Agente("PC3");
        // Member 1 is Ana, the only registered client. The agent's status sets her balance and
        // ties the session to PC3.
        await agente.InvokeAsync("Status", true, 1, 1234L);
        (_, yo) = await ana.Get("/cliente/yo");
        Assert.Equal(1234, (long)yo!["saldo"]!);
        Assert.Equal("PC3", (string)yo["sesion"]!["pc"]!);
        await agente.DisposeAsync();

        Assert.Equal(HttpStatusCode.OK, (await ana.Post("/cliente/pedir_horas")).Item1);
        // chat.json is in the shared base directory, not the server's data folder.
        Assert.Contains("Ana", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chat.json")));
    }

    [Fact]
    public async Task RecuperarClaveMandaUnaTemporalPorMail()
    {
        // Port 0 lets the OS pick a free port, which is then passed to the server as Email:Port.
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        // Started before the server so the accept is already pending when the mail is sent.
        var mail = UnMail(smtp);
        await using var s = new Servidor(null, new() { ["Email:Host"] = "127.0.0.1", ["Email:Port"] = ((IPEndPoint)smtp.LocalEndpoint).Port.ToString(), ["Email:From"] = "caja@ciber.test" });
        var c = s.CreateClient();
        await c.Post("/cliente/registro", new { username = "ana@mail.com", password = "abcd", name = "Ana" });
        // An unknown email gets the same 200 as a known one.
        Assert.Equal(HttpStatusCode.OK, (await c.Post("/cliente/recuperar", new { username = "nadie@mail.com" })).Item1);
        Assert.Equal(HttpStatusCode.OK, (await c.Post("/cliente/recuperar", new { username = "ana@mail.com" })).Item1);

        var texto = await mail.WaitAsync(TimeSpan.FromSeconds(15));
        // The body starts after the first blank line. It is taken to be base64 HTML split over
        // several lines.
        var cuerpo = texto[(texto.IndexOf("\n\n") + 2)..];
        var html = Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo.Replace("\n", "")));
        var clave = Regex.Match(html, "<b>([0-9a-f]{12})</b>").Groups[1].Value;
        Assert.Contains("To: ana@mail.com", texto);
        // hasta que se use la del mail, la clave de siempre sigue entrando
        Assert.Equal(HttpStatusCode.OK, (await c.Post("/cliente/login", new { username = "ana@mail.com", password = "abcd" })).Item1);
        Assert.Equal(HttpStatusCode.OK, (await c.Post("/cliente/login", new { username = "ana@mail.com", password = clave })).Item1);
        // Logging in with the temporary key makes the old key stop working.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.Post("/cliente/login", new { username = "ana@mail.com", password = "abcd" })).Item1);
        smtp.Stop();
    }

    /// <summary>Un servidor SMTP mínimo: recibe un mail y devuelve sus líneas (encabezados y cuerpo).</summary>
    static async Task<string> UnMail(TcpListener escucha)
    {
        // Accepts a single connection, so it captures only one mail.
        using var cliente = await escucha.AcceptTcpClientAsync();
        var red = cliente.GetStream();
        var leer = new StreamReader(red);
        var escribir = new StreamWriter(red) { AutoFlush = true, NewLine = "\r\n" };
        await escribir.WriteLineAsync("220 sink");
        var mail = new StringBuilder();
        var datos = false;
        while (await leer.ReadLineAsync() is { } linea)
        {
            if (datos)
            {
                // A lone "." ends the data. Every other command gets 250, and reading stops at
                // QUIT or when the client disconnects.
                if (linea == ".") { datos = false; await escribir.WriteLineAsync("250 ok"); }
                else mail.Append(linea).Append('\n');
            }
            else if (linea.StartsWith("DATA")) { datos = true; await escribir.WriteLineAsync("354 dale"); }
            else if (linea.StartsWith("QUIT")) { await escribir.WriteLineAsync("221 chau"); break; }
            else await escribir.WriteLineAsync("250 ok");
        }
        return mail.ToString();
    }

    [Fact]
    public async Task FidelizacionCanjeaPuntosPorMinutos()
    {
        await using var s = new Servidor();
        var admin = await s.Entrar();
        var cajero = await s.Cajero();
        await s.CreateClient().Post("/cliente/registro", new { username = "ana@mail.com", password = "abcd", name = "Ana" });
        // Loyalty starts switched off.
        Assert.Equal("La fidelización está apagada.", (string)(await admin.Post("/admin/miembros/1/canjear")).Item2!["error"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await cajero.Post("/admin/fidelizacion", new { activo = false })).Item1);
        Assert.Equal("Poné cuántos minutos regala el premio.",
            (string)(await admin.Post("/admin/fidelizacion", new { activo = true, pesosPorPunto = 100, puntosPremio = 10 })).Item2!["error"]!);
        await admin.Post("/admin/fidelizacion", new { activo = true, pesosPorPunto = 100, puntosPremio = 10, minutosPremio = 30 });

        // Points are set in the database directly, since no sale was made to earn them.
        s.Db(db => { db.Members.Single().Points = 25; return db.SaveChanges(); });
        var (st, r) = await cajero.Post("/admin/miembros/1/canjear");
        Assert.Equal(HttpStatusCode.OK, st);
        // Redeeming costs 10 points: 25 − 10 = 15. The prize is 30 minutes = 1800 s of balance,
        // logged as a zero-amount Premio payment.
        Assert.Equal(15, (int)r!["puntos"]!);
        var ana = s.Db(db => db.Members.Single());
        Assert.Equal(1800, ana.BalanceSeconds);
        Assert.Equal(1, ana.Rewards);
        var premio = s.Db(db => db.Payments.Single());
        Assert.Equal(("Premio", 0m, "caja1"), (premio.Method, premio.Amount, premio.Cashier));

        s.Db(db => { db.Members.Single().Points = 5; return db.SaveChanges(); });
        // 5 points against a prize of 10 leaves 5 missing.
        Assert.Equal("Le faltan 5 puntos para el premio.", (string)(await admin.Post("/admin/miembros/1/canjear")).Item2!["error"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.Post("/admin/miembros/9/canjear")).Item1);
    }
}
