using System.Diagnostics;
using System.IO.Compression;

namespace CiberServer;

/// <summary>Cómo va la descarga de la actualización del servidor.</summary>
public static class UpdateState
{
    /// <summary>
    /// Static and shared by every request; info reads these for the admin panel.
    /// </summary>
    public static string Estado = "idle";   // idle / descargando / lista
    public static int Progreso;             // %
    public static long Bajados, Total;      // bytes
    public static string? Mensaje;
    public static string? Version;
}

/// <summary>Actualiza el servidor desde la nube: baja el zip, lo descomprime encima y se reinicia.</summary>
public static class ServerUpdater
{
    public const string Version = "1.0.0";
    static string Zip => Path.Combine(AppContext.BaseDirectory, "actualizacion.zip");

    /// <summary>
    /// A version that does not parse never counts as newer.
    /// </summary>
    public static bool EsMasNueva(string? v) =>
        System.Version.TryParse(v, out var nueva) && nueva > System.Version.Parse(Version);

    public static async Task<bool> DescargarAsync(string? cloud, string version)
    {
        try
        {
            UpdateState.Estado = "descargando"; UpdateState.Version = version; UpdateState.Mensaje = null; UpdateState.Progreso = 0;
            // Bajados is written here and read by info on other threads, hence Interlocked.
            Interlocked.Exchange(ref UpdateState.Bajados, 0);
            using var http = new HttpClient();
            using var resp = await http.GetAsync($"{cloud?.TrimEnd('/')}/api/server-package/{version}", HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // 0 when the response has no Content-Length; Progreso then stays at 0 until it jumps
            // to 100.
            Interlocked.Exchange(ref UpdateState.Total, resp.Content.Headers.ContentLength ?? 0);
            // Written to a side file and renamed only when complete, so HayDescargaLista never
            // sees a half-written zip.
            await using (var origen = await resp.Content.ReadAsStreamAsync())
            await using (var destino = File.Create(Zip + ".parcial"))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await origen.ReadAsync(buf)) > 0)
                {
                    await destino.WriteAsync(buf.AsMemory(0, n));
                    var bajados = Interlocked.Add(ref UpdateState.Bajados, n);
                    // Example: 5,000,000 of 20,000,000 bytes gives 25; the multiplication is done
                    // in long, before dividing.
                    if (UpdateState.Total > 0) UpdateState.Progreso = (int)(bajados * 100 / UpdateState.Total);
                }
            }
            File.Move(Zip + ".parcial", Zip, true);
            UpdateState.Progreso = 100;
            UpdateState.Estado = "lista";
            Program.Log("Actualización " + version + " descargada.");
            return true;
        }
        catch (Exception ex)
        {
            // Back to idle so a later check can start the download again.
            UpdateState.Estado = "idle";
            UpdateState.Mensaje = ex.Message;
            Program.Log("No se pudo descargar la actualización " + version + ": " + ex.Message);
            return false;
        }
    }

    public static bool HayDescargaLista() => UpdateState.Estado == "lista" && File.Exists(Zip);

    public static bool InstalarYReiniciar()
    {
        try
        {
            var root = AppContext.BaseDirectory;
            // Entries with an empty Name are folders; the folders are created from each file's own
            // path instead.
            using (var zip = ZipFile.OpenRead(Zip))
                foreach (var e in zip.Entries.Where(e => e.Name != ""))
                {
                    var destino = Path.Combine(root, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                    // A file already in place is renamed to .viejo first, keeping the previous
                    // copy beside the new one.
                    if (File.Exists(destino)) File.Move(destino, destino + ".viejo", true);
                    e.ExtractToFile(destino, true);
                }
            File.Delete(Zip);
            UpdateState.Estado = "idle";
            Program.Log("Actualización " + UpdateState.Version + " instalada; reiniciando.");
            // El programa vuelve a arrancar con los mismos argumentos cuando la respuesta ya salió.
            var exe = Environment.ProcessPath!;
            var args = Environment.GetCommandLineArgs();
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                // GetCommandLineArgs starts with the program path; under the dotnet host that
                // element is the dll to run and must be passed, otherwise it is dropped.
                Process.Start(exe, Path.GetFileNameWithoutExtension(exe) == "dotnet" ? args : args.Skip(1));
                Environment.Exit(0);
            });
            return true;
        }
        catch (Exception ex)
        {
            UpdateState.Mensaje = ex.Message;
            Program.Log("No se pudo instalar la actualización: " + ex.Message);
            return false;
        }
    }

    /// <summary>Consulta, descarga e instala de una vez; true si la instalación arrancó.</summary>
    public static async Task<bool> CheckAsync(string? cloud)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var v = (await http.GetStringAsync(cloud?.TrimEnd('/') + "/api/server-version")).Trim();
            // Short-circuits: nothing is downloaded unless the version is newer, and nothing is
            // installed unless the download succeeded.
            return EsMasNueva(v) && await DescargarAsync(cloud, v) && InstalarYReiniciar();
        }
        catch (Exception ex)
        {
            Program.Log("No se pudo consultar la actualización: " + ex.Message);
            return false;
        }
    }
}

/// <summary>El programa de las PCs que el servidor reparte, traído de la nube a la carpeta "agente".</summary>
public static class AgentPackage
{
    static string Dir => Path.Combine(AppContext.BaseDirectory, "agente");
    static string VersionFile => Path.Combine(Dir, "version.txt");
    public static string? Mensaje;

    public static async Task<string?> VersionEnLaNubeAsync(string? cloud)
    {
        // Without a cloud address there is nothing to compare, so no update is reported.
        if (string.IsNullOrWhiteSpace(cloud)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            return (await http.GetStringAsync(cloud.TrimEnd('/') + "/api/agent-version")).Trim();
        }
        catch (Exception ex) { Mensaje = ex.Message; return null; }
    }

    /// <summary>
    /// Newer unless a local version.txt parses to the same or a higher version: cloud 1.2.0 over
    /// local 1.1.9 is newer, and an absent or unreadable file always is.
    /// </summary>
    public static bool HayMasNueva(string? v) =>
        System.Version.TryParse(v, out var nueva)
        && !(File.Exists(VersionFile) && System.Version.TryParse(File.ReadAllText(VersionFile).Trim(), out var actual) && actual >= nueva);

    public static async Task<bool> DescargarAsync(string? cloud, string? v)
    {
        try
        {
            using var http = new HttpClient();
            var bytes = await http.GetByteArrayAsync($"{cloud?.TrimEnd('/')}/api/agent-package/{v}");
            Directory.CreateDirectory(Dir);
            await File.WriteAllBytesAsync(Path.Combine(Dir, "agente.zip"), bytes);
            // Written after the zip, so a failed download keeps the old version number and is
            // tried again.
            await File.WriteAllTextAsync(VersionFile, v);
            return true;
        }
        catch (Exception ex) { Mensaje = ex.Message; return false; }
    }
}
