/*
 * Makes remote services reachable through local loopback addresses. Each target host and port gets
 * a TCP listener, and every accepted connection is relayed either directly to the configured
 * address or through a WebSocket to the server's tunnel endpoint. StartAsync must run first: it
 * filters the targets, checks or writes hosts-file entries, starts a pool maintenance timer and
 * opens the listeners. Per connection, a cached probe picks the route, and a pre-opened WebSocket
 * is taken from a per "name:port" pool or opened fresh. Concurrent dictionaries shared across
 * connections hold route decisions, open counts and the pool. Dispose cancels all of it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace SyvoNia.Services;

/// <summary>Ein per SyvoNia-Tunnel erreichbarer Dienst (VPN-Ersatz).</summary>
public sealed class TunnelInfo
{
    /// <summary>
    /// Key for route decisions, open counts, pool keys and the shortcut marker, and part of the
    /// tunnel URL path.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Host name that the hosts file maps to a loopback address, where the local listeners bind;
    /// targets with a blank host are dropped in StartAsync.
    /// </summary>
    public string Host { get; set; } = "";
    /// <summary>
    /// Address probed for direct reachability; when blank, the target is always tunnelled.
    /// </summary>
    public string Address { get; set; } = "";
    /// <summary>
    /// Each port is listened on locally and forwarded to the same port remotely; a target without
    /// ports is dropped.
    /// </summary>
    public List<int> Ports { get; set; } = new();
    public string Description { get; set; } = "";
    public bool WindowsAuth { get; set; }
    public string Domain { get; set; } = "";
    public string? Url { get; set; }
    /// <summary>
    /// When set, stored as the Windows user name instead of one derived from the account name and
    /// Domain.
    /// </summary>
    public string? Login { get; set; }
    public string? Shortcut { get; set; }
    public bool ShortcutIcon { get; set; }
}

/// <summary>
/// Client-Tunnel: stellt freigegebene Server-Dienste lokal bereit. Dienste, die direkt
/// erreichbar sind (Firmennetz), werden direkt verbunden; alle anderen laufen
/// ueber den WebSocket-Tunnel zum Server.
/// </summary>
public sealed class TunnelClientService : IDisposable
{
    private readonly string _serverUrl;
    private readonly string _username;
    private readonly string _password;
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Route decision per target name with the time it was made; IsDirectAsync reuses it for 60
    /// seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool direct, DateTime at)> _route = new();
    /// <summary>
    /// Number of connections currently being relayed per target name, shown by StatusText.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _open = new();
    private readonly IWebProxy? _proxy;
    // Vorrat an fertig aufgebauten Tunnel-Verbindungen: im Normalbetrieb verzoegert ein
    // frischer Handshake vor jeder Browser-Anfrage den Seitenaufbau um Sekunden.
    private readonly ConcurrentDictionary<string, ConcurrentQueue<(ClientWebSocket ws, DateTime at)>> _pool = new();
    /// <summary>
    /// Time of the last local connection per "name:port" key; the pool is only filled within
    /// PoolActiveWindow of it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastUse = new();
    /// <summary>
    /// Number of running FillPoolAsync calls per key, used as a guard so only one call fills a
    /// queue at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _filling = new();
    private const int PoolSize = 3;
    /// <summary>
    /// Sockets older than this are discarded when taken; MaintainPool already drops them at 30
    /// seconds.
    /// </summary>
    private static readonly TimeSpan PoolMaxAge = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan PoolActiveWindow = TimeSpan.FromMinutes(3);
    private System.Threading.Timer? _poolTimer;

    public List<TunnelInfo> Targets { get; } = new();
    public bool HostsReady { get; private set; }

    public TunnelClientService(string serverUrl, string username, string password)
    {
        // Trailing slashes are removed so that appending "/api/tunnel/..." yields a single slash.
        _serverUrl = serverUrl.TrimEnd('/');
        _username = username;
        _password = password;
        // Die WebSocket-Verbindung muss ueber denselben Proxy laufen wie die API.
        try
        {
            var serverUri = new Uri(_serverUrl);
            var proxyUri = WebRequest.DefaultWebProxy?.GetProxy(serverUri);
            // No proxy when none is configured, when GetProxy returns the server URI itself (a
            // direct connection), or when the server is on the bypass list.
            if (proxyUri == null || proxyUri == serverUri || WebRequest.DefaultWebProxy!.IsBypassed(serverUri))
                _proxy = null;
            else
            {
                _proxy = new WebProxy(proxyUri);
                AppLogger.Log($"[Tunnel] Proxy: {proxyUri}");
            }
        }
        catch { _proxy = null; }
        // Interne Server-URL: Zertifikat dieses Hosts wie beim ApiClient nicht pruefen.
        if (ApiClient.IsInternalUrl(serverUrl))
        {
            var host = new Uri(_serverUrl).Host;
            // This callback is process-wide and replaces any earlier one. It accepts certificates
            // without errors, plus any certificate for requests whose host equals the server host.
            ServicePointManager.ServerCertificateValidationCallback = (sender, _, _, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || (sender as HttpWebRequest)?.RequestUri.Host == host;
        }
    }

    /// <summary>
    /// Startet die Weiterleitung. Welcher Weg genutzt wird, entscheidet der Client beim
    /// Verbindungsaufbau je Ziel: ist die konfigurierte Adresse erreichbar, wird direkt
    /// verbunden, sonst ueber den Tunnel.
    /// </summary>
    public async Task StartAsync(List<TunnelInfo> targets, bool allowElevationPrompt)
    {
        Targets.Clear();
        // Only targets with a host and at least one port are kept; the previous list is replaced.
        Targets.AddRange(targets.Where(t => !string.IsNullOrWhiteSpace(t.Host) && t.Ports.Count > 0));
        if (Targets.Count == 0)
        {
            AppLogger.Log("[Tunnel] keine freigegebenen Ziele");
            return;
        }

        // ToDictionary throws on duplicate host names (compared case-insensitively), so each host
        // may appear in only one target.
        var entries = Targets.ToDictionary(t => t.Host, t => HostsFile.LoopbackFor(t.Host), StringComparer.OrdinalIgnoreCase);
        // When the entries are not current and prompting is not allowed, HostsReady stays false
        // but the listeners are still started below.
        HostsReady = HostsFile.IsCurrent(entries);
        if (!HostsReady && allowElevationPrompt)
        {
            var list = string.Join(", ", Targets.Select(t =>
                string.IsNullOrWhiteSpace(t.Description) ? t.Host : $"{t.Description} ({t.Host})"));
            System.Windows.Forms.MessageBox.Show(
                $"SyvoNia richtet den Zugriff auf\n\n{list}\n\nein, damit er auch ohne VPN funktioniert.\n\n" +
                "Dafür ist einmalig eine Bestätigung mit Administratorrechten nötig.",
                "SyvoNia – Zugriff einrichten",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            // Runs on a thread-pool thread; its result becomes HostsReady and is logged.
            HostsReady = await Task.Run(() => HostsFile.ApplyElevated(entries));
            AppLogger.Log(HostsReady ? "[Tunnel] hosts-Einträge gesetzt" : "[Tunnel] hosts-Einträge NICHT gesetzt (Abfrage abgelehnt?)");
        }

        // Fires first after 10 seconds, then every 10 seconds; exceptions from MaintainPool are
        // swallowed so the timer keeps running.
        _poolTimer = new System.Threading.Timer(_ => { try { MaintainPool(); } catch { } },
            null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));

        foreach (var t in Targets)
        {
            if (t.WindowsAuth) SetupWindowsLogin(t);
            // Binds to the loopback address the hosts entry uses for this host, so a client
            // resolving the host name reaches this listener.
            var addr = IPAddress.Parse(HostsFile.LoopbackFor(t.Host));
            foreach (var port in t.Ports)
            {
                try
                {
                    var tcp = new TcpListener(addr, port);
                    tcp.Start();
                    _listeners.Add(tcp);
                    // The accept loop runs without being awaited. A port that is already in use is
                    // logged and skipped, and the target's other ports still start.
                    _ = AcceptLoopAsync(tcp, t, port);
                    AppLogger.Log($"[Tunnel] {t.Host}:{port} -> {addr}:{port} bereit");
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"[Tunnel] {t.Host}:{port} – lokaler Port belegt: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Legt je nutzbarem Ziel ein Desktop-Symbol an (einmalig, nicht ueberschreiben).</summary>
    public async Task CreateDesktopShortcutsAsync(ApiClient api)
    {
        var marker = Path.Combine(AppConfig.AppDir, "shortcuts.txt");
        // The marker holds "serverhost|target name" keys of shortcuts already created, so a
        // shortcut the user deleted is not recreated.
        var done = File.Exists(marker) ? new HashSet<string>(File.ReadAllLines(marker), StringComparer.OrdinalIgnoreCase)
                                       : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hostApi = new Uri(_serverUrl).Host;
        foreach (var t in Targets.Where(t => !string.IsNullOrWhiteSpace(t.Shortcut) && !string.IsNullOrWhiteSpace(t.Url)))
        {
            var key = hostApi + "|" + t.Name;
            if (done.Contains(key)) continue;
            try
            {
                // Strips invalid file-name characters by splitting on them and joining the pieces,
                // e.g. "A/B" becomes "AB".
                var name = string.Concat(t.Shortcut!.Split(Path.GetInvalidFileNameChars()));
                string? icon = null;
                if (t.ShortcutIcon)
                {
                    var data = await api.GetTunnelIconAsync(t.Name);
                    if (data != null)
                    {
                        var dir = Path.Combine(AppConfig.AppDir, "icons");
                        Directory.CreateDirectory(dir);
                        icon = Path.Combine(dir, string.Concat(t.Name.Split(Path.GetInvalidFileNameChars())) + ".ico");
                        File.WriteAllBytes(icon, data);
                    }
                }
                var url = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".url");
                // A standard Internet shortcut; IconFile is only written when an icon was
                // downloaded.
                var body = "[InternetShortcut]\r\nURL=" + t.Url + "\r\n" +
                           (icon != null ? "IconFile=" + icon + "\r\nIconIndex=0\r\n" : "");
                File.WriteAllText(url, body, Encoding.ASCII);
                // The key is recorded only after the file is written, so a failed target is
                // retried on the next call.
                File.AppendAllText(marker, key + Environment.NewLine);
                AppLogger.Log($"[Tunnel] Desktop-Symbol „{name}“ angelegt ({t.Url})");
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[Tunnel] Desktop-Symbol für {t.Name} nicht angelegt: {ex.Message}");
            }
        }
    }

    public string StatusText(TunnelInfo t)
    {
        _open.TryGetValue(t.Name, out var open);
        string route = _route.TryGetValue(t.Name, out var r) ? (r.direct ? "direkt im Firmennetz" : "über SyvoNia") : "bereit";
        // A missing hosts setup overrides the route; before the first connection the route reads
        // "bereit", and a count is appended only when positive, e.g. ", 2 Verbindung(en)".
        if (!HostsReady) return "nicht eingerichtet";
        return route + (open > 0 ? $", {open} Verbindung(en)" : "");
    }

    private async Task AcceptLoopAsync(TcpListener listener, TunnelInfo t, int port)
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            // Stopping the listener in Dispose makes the pending accept throw, which ends the
            // loop.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { break; }
            // Each connection is handled without being awaited, so accepting continues at once.
            _ = HandleAsync(client, t, port);
        }
    }

    private async Task HandleAsync(TcpClient local, TunnelInfo t, int port)
    {
        // Counted before any await so StatusText includes connections still being set up; the
        // finally block decrements it, clamped at zero.
        _open.AddOrUpdate(t.Name, 1, (_, n) => n + 1);
        try
        {
            local.NoDelay = true;
            if (await IsDirectAsync(t, port))
            {
                using var direct = new TcpClient { NoDelay = true };
                // Direct route: connect to the configured address on the same port and copy in
                // both directions until one side ends.
                await direct.ConnectAsync(t.Address, port);
                await PipeAsync(local.GetStream(), direct.GetStream());
                return;
            }
            // Verbindung vorbereiten, erst dann den Browser-Datenstrom oeffnen: sonst schickt der
            // Browser seine Anfrage waehrend des Tunnelaufbaus vollstaendig in den Wind.
            var key = $"{t.Name}:{port}";
            // Recorded before taking from the pool so that FillPoolAsync and MaintainPool treat
            // this key as active.
            _lastUse[key] = DateTime.UtcNow;
            using ClientWebSocket ws = TakePooled(key) ?? await OpenTunnelAsync(t, port);
            _ = FillPoolAsync(t, port); // Vorrat nachfuellen, waehrend dieser Browser-Datenstrom laeuft
            await PipeWsAsync(local.GetStream(), ws);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            DebugLogger.Log($"[Tunnel] {t.Host}:{port}: {ex.Message}");
        }
        catch { }
        finally
        {
            // Runs on success, failure and shutdown, so the open count cannot drift upward.
            _open.AddOrUpdate(t.Name, 0, (_, n) => Math.Max(0, n - 1));
            local.Dispose();
        }
    }

    private async Task<ClientWebSocket> OpenTunnelAsync(TunnelInfo t, int port)
    {
        var ws = new ClientWebSocket();
        // Every tunnel socket authenticates with the account credentials as an HTTP Basic header.
        ws.Options.SetRequestHeader("Authorization",
            "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_username + ":" + _password)));
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        var url = new Uri(_serverUrl.Replace("https://", "wss://").Replace("http://", "ws://") +
                          $"/api/tunnel/{Uri.EscapeDataString(t.Name)}/{port}");
        try
        {
            ws.Options.Proxy = _proxy;
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The connect attempt is abandoned after 10 seconds or on shutdown; on failure the
            // socket is disposed and the exception rethrown to the caller.
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await ws.ConnectAsync(url, connectCts.Token);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    /// <summary>Frische, noch offene Verbindung aus dem Vorrat (oder null).</summary>
    private ClientWebSocket? TakePooled(string key)
    {
        if (!_pool.TryGetValue(key, out var q)) return null;
        // Closed or stale sockets are discarded while dequeuing, so a returned socket is open and
        // younger than 40 seconds; null tells the caller to open a fresh one.
        while (q.TryDequeue(out var item))
        {
            if (item.ws.State == WebSocketState.Open && DateTime.UtcNow - item.at < PoolMaxAge)
                return item.ws;
            Discard(item.ws);
        }
        return null;
    }

    /// <summary>Haelt im aktiven Fenster einen kleinen Vorrat frischer Verbindungen vorraetig.</summary>
    private async Task FillPoolAsync(TunnelInfo t, int port)
    {
        var key = $"{t.Name}:{port}";
        // Increment-and-check: only the call that raises the count to 1 fills the queue, and the
        // others undo their increment and return. For two concurrent calls, one sees 1 and the
        // other sees 2.
        if (_filling.AddOrUpdate(key, 1, (_, n) => n + 1) > 1)
        {
            _filling.AddOrUpdate(key, 0, (_, n) => n - 1);
            return;
        }
        try
        {
            var q = _pool.GetOrAdd(key, _ => new ConcurrentQueue<(ClientWebSocket, DateTime)>());
            // Stops when three sockets are queued, when the key has been idle for three minutes,
            // or on shutdown; the first failed connect ends filling until the next trigger.
            while (!_cts.IsCancellationRequested && q.Count < PoolSize &&
                   _lastUse.TryGetValue(key, out var last) && DateTime.UtcNow - last < PoolActiveWindow)
            {
                try { q.Enqueue((await OpenTunnelAsync(t, port), DateTime.UtcNow)); }
                catch (Exception ex)
                {
                    DebugLogger.Log($"[Tunnel] Vorab-Verbindung {key}: {ex.Message}");
                    return;
                }
            }
        }
        finally { _filling.AddOrUpdate(key, 0, (_, n) => n - 1); }
    }

    /// <summary>Regelmaessig: veraltete Verbindungen weg, im aktiven Fenster nachfuellen.</summary>
    private void MaintainPool()
    {
        foreach (var kv in _pool)
        {
            var (key, q) = (kv.Key, kv.Value);
            // An inactive key has its whole queue discarded, because no item passes the check
            // below.
            bool active = _lastUse.TryGetValue(key, out var last) && DateTime.UtcNow - last < PoolActiveWindow;
            var keep = new List<(ClientWebSocket, DateTime)>();
            while (q.TryDequeue(out var item))
            {
                // Keeps only sockets younger than 30 seconds (40 minus 10), so none kept here
                // reaches PoolMaxAge before the next 10-second tick.
                if (active && item.ws.State == WebSocketState.Open && DateTime.UtcNow - item.at < PoolMaxAge - TimeSpan.FromSeconds(10))
                    keep.Add(item);
                else
                    Discard(item.ws);
            }
            // Items are put back after the queue was drained, so a TakePooled call in between
            // finds it empty and opens its own socket.
            foreach (var item in keep) q.Enqueue(item);
            if (active)
            {
                // Rebuilds the target name and port from the "name:port" key to refill the pool.
                var parts = key.Split(':');
                var t = Targets.FirstOrDefault(x => x.Name == parts[0]);
                if (t != null && int.TryParse(parts[1], out var port)) _ = FillPoolAsync(t, port);
            }
        }
    }

    private static void Discard(ClientWebSocket ws)
    {
        // Waits at most one second for the close frame to be sent and ignores errors; the socket
        // is always disposed.
        try { if (ws.State == WebSocketState.Open) ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Vorrat", CancellationToken.None).Wait(1000); } catch { }
        ws.Dispose();
    }

    /// <summary>
    /// Direkt, wenn ein Verbindungsversuch zum Ziel gelingt. Das Ergebnis gilt 60 Sekunden.
    /// </summary>
    private async Task<bool> IsDirectAsync(TunnelInfo t, int port)
    {
        if (string.IsNullOrWhiteSpace(t.Address)) return false; // Cloud-Dienst: nur ueber den Server
        // The cached decision is keyed by target name, so a probe on one port decides the route
        // for all of that target's ports for 60 seconds.
        if (_route.TryGetValue(t.Name, out var r) && DateTime.UtcNow - r.at < TimeSpan.FromSeconds(60))
            return r.direct;
        bool direct = false;
        try
        {
            using var probe = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1200));
            var connect = probe.ConnectAsync(t.Address, port);
            // If the 1200 ms token fires first, the delay task wins WhenAny and the timeout
            // exception is caught below, so the route becomes the tunnel.
            if (await Task.WhenAny(connect, Task.Delay(Timeout.Infinite, cts.Token)) != connect) throw new TimeoutException();
            await connect;
            direct = true;
        }
        catch { }
        // Logs only the first decision for a target or a change of route.
        if (!_route.TryGetValue(t.Name, out var old) || old.direct != direct)
            AppLogger.Log($"[Tunnel] {t.Host}: {(direct ? "direkt erreichbar (Firmennetz)" : "über SyvoNia-Tunnel")}");
        _route[t.Name] = (direct, DateTime.UtcNow);
        return direct;
    }

    private async Task PipeAsync(NetworkStream a, NetworkStream b)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var t1 = a.CopyToAsync(b, 81920, cts.Token);
        var t2 = b.CopyToAsync(a, 81920, cts.Token);
        // Whichever direction finishes first cancels the other; the streams themselves are
        // disposed by the caller.
        await Task.WhenAny(t1, t2);
        cts.Cancel();
    }

    private async Task PipeWsAsync(NetworkStream local, ClientWebSocket ws)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var up = Task.Run(async () =>
        {
            var buf = new byte[64 * 1024];
            int n;
            // Each chunk read locally is sent as one complete binary message; the loop ends when
            // the local side closes and a read returns 0.
            while ((n = await local.ReadAsync(buf, 0, buf.Length, cts.Token)) > 0)
                await ws.SendAsync(new ArraySegment<byte>(buf, 0, n), WebSocketMessageType.Binary, true, cts.Token);
        });
        var down = Task.Run(async () =>
        {
            var buf = new byte[64 * 1024];
            while (true)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token);
                // A close frame from the server ends the download; larger messages arrive over
                // several receives, and each part is written as it comes.
                if (r.MessageType == WebSocketMessageType.Close) break;
                await local.WriteAsync(buf, 0, r.Count, cts.Token);
            }
        });
        await Task.WhenAny(up, down);
        cts.Cancel();
        // Sends a close frame whichever side ended first; errors from an already closed socket are
        // ignored.
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Ende", CancellationToken.None); } catch { }
    }

    // ---------------------------------------------------------------- Anmeldedaten

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL cred, uint flags);

    /// <summary>
    /// Win32 credential type and persistence values passed to CredWrite.
    /// </summary>
    private const uint CRED_TYPE_DOMAIN_PASSWORD = 2;
    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types must match the native credential structure, or marshalling to
    /// CredWrite breaks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags, Type;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist, AttributeCount;
        public IntPtr Attributes;
        [MarshalAs(UnmanagedType.LPWStr)] public string? TargetAlias, UserName;
    }

    /// <summary>
    /// Legt Server und Anmeldedaten beim Windows-Anmeldedienst ab, damit Browser und Explorer
    /// die Anmelde-Abfrage nicht erneut zeigen. Zusaetzlich wird die Zone „Intranet“ gesetzt,
    /// weil dort die automatische Anmeldung (Kennwort senden) greift.
    /// </summary>
    private void SetupWindowsLogin(TunnelInfo t)
    {
        var user = !string.IsNullOrWhiteSpace(t.Login) ? t.Login!
                 : (_username.Contains('@') || _username.Contains('\\') || string.IsNullOrWhiteSpace(t.Domain)
                    ? _username : t.Domain + "\\" + _username);
        if (WriteDomainCredential(t.Host, user, _password))
            AppLogger.Log($"[Tunnel] Windows-Anmeldung für {t.Host} hinterlegt ({user})");

        try
        {
            // Each scheme value of 1 under this key places the host in the Local intranet zone for
            // the current user.
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Domains\" + t.Host);
            // http is set when port 80 or any port other than 443 is listed, and https only for
            // 443. E.g. ports [443] give https only, while [443, 8080] give both.
            if (t.Ports.Contains(80) || t.Ports.Any(p => p != 443)) k.SetValue("http", 1, RegistryValueKind.DWord);
            if (t.Ports.Contains(443)) k.SetValue("https", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { AppLogger.Log($"[Tunnel] Intranet-Zone für {t.Host} nicht gesetzt: {ex.Message}"); }
    }

    private static bool WriteDomainCredential(string target, string user, string password)
    {
        // The password is stored as UTF-16 bytes without a terminator, and the size is in bytes,
        // e.g. "abc" gives 6.
        var blob = Encoding.Unicode.GetBytes(password);
        var ptr = Marshal.AllocCoTaskMem(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, ptr, blob.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_DOMAIN_PASSWORD,
                TargetName = target,
                UserName = user,
                Comment = "SyvoNia",
                CredentialBlob = ptr,
                CredentialBlobSize = (uint)blob.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE
            };
            if (CredWrite(ref cred, 0)) return true;
            AppLogger.Log($"[Tunnel] Anmeldung für {target} nicht gespeichert (Fehler {Marshal.GetLastWin32Error()})");
            return false;
        }
        finally
        {
            // The unmanaged copy is overwritten with zeros before it is freed, whether CredWrite
            // succeeded or not.
            Marshal.Copy(new byte[blob.Length], 0, ptr, blob.Length);
            Marshal.FreeCoTaskMem(ptr);
        }
    }

    public void Dispose()
    {
        // Cancelling first stops the loops and pipes and keeps HandleAsync from logging shutdown
        // errors. Then the timer, pooled sockets and listeners are released, while hosts entries
        // and stored credentials are left in place.
        _cts.Cancel();
        _poolTimer?.Dispose();
        foreach (var q in _pool.Values)
            while (q.TryDequeue(out var item)) Discard(item.ws);
        foreach (var l in _listeners) { try { l.Stop(); } catch { } }
        _listeners.Clear();
    }
}
