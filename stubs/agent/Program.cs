// Stand-in for the agent program that runs on each PC (not part of the server): it connects to the
// server's /hub as one PC, reports who is using it, and answers what the server sends it.
// Usage: dotnet run --project stubs/agent -- <server url> <pc name> [member id] [seconds left]
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

var url = args[0].TrimEnd('/');
var pc = args[1];
var member = args.Length > 2 ? int.Parse(args[2]) : 0;
var seconds = args.Length > 3 ? long.Parse(args[3]) : 0;
var http = new HttpClient { BaseAddress = new Uri(url + "/") };
var hub = new HubConnectionBuilder().WithUrl(url + "/hub").Build();

// Config: the background (a path under the server) and the welcome text; the background is fetched.
hub.On<string, string>("Config", async (background, welcome) =>
{
    Console.WriteLine($"Config: background={background} welcome={welcome}");
    if (background == "") return;
    var r = await http.GetAsync(background.TrimStart('/'));
    Console.WriteLine($"  {background}: {(int)r.StatusCode}, {(await r.Content.ReadAsByteArrayAsync()).Length} bytes");
});
// StartCapture: the frame is an SVG drawn here, with the PC name and the time.
hub.On("StartCapture", async () =>
{
    var svg = $"<svg xmlns='http://www.w3.org/2000/svg' width='320' height='40'><text x='10' y='25'>{pc} {DateTime.Now:HH:mm:ss}</text></svg>";
    await hub.InvokeAsync("Screen", "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)));
    Console.WriteLine("StartCapture: frame sent");
});
hub.On<JsonElement>("Input", e => Console.WriteLine("Input: " + e.GetRawText()));

await hub.StartAsync();
await hub.InvokeAsync("Register", pc, true, true);
await hub.InvokeAsync("Status", member != 0, member, seconds);
Console.WriteLine($"Connected as {pc}" + (member != 0 ? $", member {member} with {seconds} s" : ""));
await Task.Delay(Timeout.Infinite);
