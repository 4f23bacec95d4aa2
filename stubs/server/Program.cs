// Stand-in für den SyvoNia-Server (nicht der echte Server): bedient die Routen, die der
// Client ruft, aus einer JSON-Datei (Benutzer, ihre Shares, Tunnel, Client-Einstellungen)
// und den Share-Ordnern daneben (shares/<Name>). Aufruf:
//   dotnet SyvoNia.StubServer.dll --urls http://127.0.0.1:<port> [--data <data.json>]
using Microsoft.AspNetCore.Http.Features;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var dataFile = Path.GetFullPath(app.Configuration["data"] ?? "data.json");
var shareRoot = Path.Combine(Path.GetDirectoryName(dataFile)!, "shares");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
Data Load() => JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), json)!;

// Basic-Auth auf allen Routen außer /api/health
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path == "/api/health") { await next(); return; }
    var header = ctx.Request.Headers.Authorization.ToString();
    User? user = null;
    if (header.StartsWith("Basic "))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2);
        user = Load().Users.FirstOrDefault(u => pair.Length == 2 && u.Name == pair[0] && u.Password == pair[1]);
    }
    if (user == null)
    {
        ctx.Response.StatusCode = 401;
        ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"SyvoNia\"";
        return;
    }
    ctx.Items["user"] = user;
    await next();
});

User CurrentUser(HttpContext ctx) => (User)ctx.Items["user"]!;
string ShareDir(string name) => Path.Combine(shareRoot, name);

app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));
app.MapGet("/api/shares", (HttpContext ctx) => CurrentUser(ctx).Shares);
app.MapGet("/api/client-config", () => Load().ClientSettings);
app.MapGet("/api/tunnels", () => Load().Tunnels);

app.MapGet("/api/tunnels/{name}/icon", (string name) =>
{
    var icon = Path.Combine(Path.GetDirectoryName(dataFile)!, "icons", name + ".ico");
    return File.Exists(icon) ? Results.File(File.ReadAllBytes(icon), "image/x-icon") : Results.NotFound();
});

app.MapGet("/api/search", (HttpContext ctx, string q, int? limit) =>
{
    var results = new List<object>();
    foreach (var share in CurrentUser(ctx).Shares)
    {
        var root = ShareDir(share.Name);
        if (!Directory.Exists(root)) continue;
        foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (!entry.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
            var rel = Path.GetRelativePath(root, entry.FullName).Replace('\\', '/');
            var folder = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
            results.Add(new
            {
                shareName = share.Name, path = rel, fileName = entry.Name, folderPath = folder,
                fileSize = entry is FileInfo f ? f.Length : 0, modifiedDate = entry.LastWriteTime,
                isFolder = entry is DirectoryInfo
            });
        }
    }
    return new { totalCount = results.Count, query = q, results = results.Take(limit ?? 100) };
});

// Tunnel: WebSocket, durchgereicht an die TCP-Zieladresse des Tunnels
app.Map("/api/tunnel/{name}/{port:int}", async (HttpContext ctx, string name, int port) =>
{
    var tunnel = Load().Tunnels.FirstOrDefault(t => t.Name == name && t.Ports.Contains(port));
    if (tunnel == null || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 404; return; }
    var target = tunnel.Target.Split(':');
    using var tcp = new TcpClient();
    await tcp.ConnectAsync(target[0], int.Parse(target[1]));
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var stream = tcp.GetStream();
    using var cts = new CancellationTokenSource();
    var up = Task.Run(async () =>
    {
        var buf = new byte[65536];
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, cts.Token);
            if (r.MessageType == WebSocketMessageType.Close) break;
            await stream.WriteAsync(buf.AsMemory(0, r.Count), cts.Token);
        }
    });
    var down = Task.Run(async () =>
    {
        var buf = new byte[65536];
        int n;
        while ((n = await stream.ReadAsync(buf, cts.Token)) > 0)
            await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, cts.Token);
    });
    await Task.WhenAny(up, down);
    // Erst die eigene Richtung schließen und die andere auslaufen lassen: ein abgebrochenes
    // ReceiveAsync bricht den WebSocket ab und verwirft, was noch nicht gesendet ist
    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Ende", CancellationToken.None); } catch { }
    await Task.WhenAny(up, Task.Delay(TimeSpan.FromSeconds(10)));
    cts.Cancel();
});

// WebDAV: PROPFIND (Tiefe 0 und 1), GET, PUT
app.MapMethods("/webdav/{share}/{**path}", new[] { "PROPFIND", "GET", "PUT" }, async (HttpContext ctx, string share, string? path) =>
{
    var info = CurrentUser(ctx).Shares.FirstOrDefault(s => s.Name == share);
    if (info == null) return Results.NotFound();
    var root = ShareDir(share);
    var rel = (path ?? "").Trim('/');
    var full = Path.GetFullPath(Path.Combine(root, rel));
    if (!full.StartsWith(Path.GetFullPath(root))) return Results.BadRequest();

    switch (ctx.Request.Method)
    {
        case "GET":
            return File.Exists(full) ? Results.File(full, "application/octet-stream") : Results.NotFound();
        case "PUT":
            if (info.ReadOnly) return Results.StatusCode(403);
            // Der Server nimmt Dateien jeder Größe an (Kestrel begrenzt sonst auf 30 MB)
            ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            await using (var dst = File.Create(full))
                await ctx.Request.Body.CopyToAsync(dst);
            return Results.StatusCode(201);
        default:
            if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound();
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><d:multistatus xmlns:d=\"DAV:\">");
            AppendEntry(sb, share, rel, full);
            if (Directory.Exists(full) && ctx.Request.Headers["Depth"] != "0")
                foreach (var child in Directory.EnumerateFileSystemEntries(full))
                    AppendEntry(sb, share, (rel == "" ? "" : rel + "/") + Path.GetFileName(child), child);
            sb.Append("</d:multistatus>");
            return Results.Content(sb.ToString(), "application/xml; charset=utf-8", Encoding.UTF8, 207);
    }
});

static void AppendEntry(StringBuilder sb, string share, string rel, string full)
{
    var isDir = Directory.Exists(full);
    var href = "/webdav/" + Uri.EscapeDataString(share) + "/" +
               string.Join("/", rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString)) +
               (isDir && rel != "" ? "/" : "");
    var modified = (isDir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full)).ToString("R");
    sb.Append("<d:response><d:href>").Append(SecurityElement.Escape(href)).Append("</d:href><d:propstat><d:prop>")
      .Append(isDir ? "<d:resourcetype><d:collection/></d:resourcetype>"
                    : $"<d:resourcetype/><d:getcontentlength>{new FileInfo(full).Length}</d:getcontentlength>")
      .Append("<d:getlastmodified>").Append(modified).Append("</d:getlastmodified>")
      .Append("</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>");
}

app.Run();

record Share(string Name, string DriveLetter, bool ReadOnly);
record User(string Name, string Password, List<Share> Shares);
record Tunnel(string Name, string Host, string Address, List<int> Ports, string Target, string Description,
    string? Url, string? Shortcut, bool ShortcutIcon);
record Data(List<User> Users, List<Tunnel> Tunnels, JsonElement ClientSettings);
