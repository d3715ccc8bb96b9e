using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;

namespace CiberServer;

/// <summary>Claves con PBKDF2 y sal aleatoria, en base64.</summary>
public static class Pw
{
    public static (string, string) Make(string password)
    {
        // A fresh 16-byte salt per password, so equal passwords get different hashes.
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Hash(password, salt), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// Throws if the stored salt is not valid base64.
    /// </summary>
    public static bool Verify(string password, string hash, string salt) =>
        Hash(password, Convert.FromBase64String(salt)) == hash;

    /// <summary>
    /// 100,000 iterations of SHA-256 yielding 32 bytes, which is 44 base64 characters.
    /// </summary>
    static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));
}

public record ChatMessage(DateTime At, string From, string Kind, string Text);

/// <summary>Mensajes del chat con la caja, guardados en chat.json al lado del programa.</summary>
public class ChatStore
{
    readonly string file = Path.Combine(AppContext.BaseDirectory, "chat.json");
    readonly List<ChatMessage> mensajes;

    public ChatStore()
    {
        // A missing or unreadable file starts the chat empty.
        try { mensajes = JsonSerializer.Deserialize<List<ChatMessage>>(File.ReadAllText(file)) ?? []; }
        catch { mensajes = []; }
    }

    public void Add(string from, string kind, string text)
    {
        lock (mensajes)
        {
            mensajes.Add(new ChatMessage(DateTime.Now, from, kind, text));
            // The whole list is rewritten on every message, inside the lock, so two writes never
            // interleave.
            File.WriteAllText(file, JsonSerializer.Serialize(mensajes));
        }
    }
}

/// <summary>Mails por SMTP (settings Email:*).</summary>
public static class EmailService
{
    static string? host, user, password, from;
    static int port;
    static bool ssl;

    public static void Init(IConfiguration cfg)
    {
        host = cfg["Email:Host"]; user = cfg["Email:User"]; password = cfg["Email:Password"]; from = cfg["Email:From"];
        // Port 25 when absent or unparsable; SSL stays off unless the value parses as true.
        port = int.TryParse(cfg["Email:Port"], out var p) ? p : 25;
        ssl = bool.TryParse(cfg["Email:Ssl"], out var s) && s;
    }

    public static bool Configurado => !string.IsNullOrWhiteSpace(host);

    public static async Task EnviarAsync(string to, string subject, string html)
    {
        using var smtp = new SmtpClient(host, port) { EnableSsl = ssl };
        if (!string.IsNullOrEmpty(user)) smtp.Credentials = new NetworkCredential(user, password);
        // The sender falls back to the user name, then to a fixed local address.
        using var msg = new MailMessage(string.IsNullOrWhiteSpace(from) ? user ?? "ciberapp@localhost" : from, to, subject, html) { IsBodyHtml = true };
        await smtp.SendMailAsync(msg);
    }
}

/// <summary>La dirección de la nube (Cloud:Url).</summary>
public static class CloudJobs
{
    public static string? Url;
    public static void Init(IConfiguration cfg) => Url = cfg["Cloud:Url"];
}
