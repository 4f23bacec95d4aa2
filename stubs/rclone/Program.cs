// Stand-in für rclone.exe mit WinFsp (nicht das echte rclone): versteht nur
// "rclone mount <share>: <X>: --config ... --rc --rc-addr 127.0.0.1:<port> ... --log-file ...",
// wie RcloneService es startet. Ohne Laufwerksbuchstaben auf diesem Rechner liegt das
// Laufwerk als einfache Namen im Arbeitsordner: der Ordner "X:\" ist die Wurzel, die
// Datei "dir/a.txt" des Shares ist die Datei namens "X:\dir\a.txt". Lädt den Share per
// WebDAV beim Start und bei vfs/refresh herunter, lädt neue oder geänderte Dateien hoch
// (403: rclones ERROR-Zeile im Log, erneuter Versuch beim nächsten Durchlauf), hält
// RCLONE_BWLIMIT ein und bedient die RC-API (core/stats, job/stopgroup, vfs/refresh,
// core/quit) mit Basic-Auth aus RCLONE_RC_USER / RCLONE_RC_PASS.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SyvoNia.Services;

namespace RcloneStub;

class Transfer
{
    public string Group = "", Name = "", SrcFs = "", DstFs = "";
    public long Size, Bytes;
    public DateTime Started = DateTime.UtcNow;
    public CancellationTokenSource Cancel = new();
}

static class Program
{
    static string _remote = "", _root = "", _baseUrl = "", _logFile = "", _cacheDir = "";
    static HttpClient _http = null!;
    static StreamWriter? _log;
    static long _bwLimit;
    static readonly object _bwLock = new();
    static DateTime _bwNext = DateTime.UtcNow;
    static int _groupCounter;
    static volatile bool _quit;
    static readonly ConcurrentDictionary<string, Transfer> _transfers = new();
    static readonly ConcurrentDictionary<string, (long Size, DateTime Time)> _synced = new();
    static readonly ConcurrentDictionary<string, (long Size, DateTime Time)> _seen = new();
    static readonly ConcurrentDictionary<string, bool> _busy = new();
    static readonly SemaphoreSlim _slots = new(4);

    static int Main(string[] args)
    {
        if (args.Length < 3 || args[0] != "mount")
        {
            Console.Error.WriteLine("Stand-in: nur 'mount <remote>: <X>: ...' wird unterstützt");
            return 2;
        }
        var opts = new Dictionary<string, string>();
        for (int i = 3; i < args.Length; i++)
            if (args[i].StartsWith("--"))
                opts[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";

        _remote = args[1].TrimEnd(':');
        _root = args[2].TrimEnd(':') + @":\";
        _logFile = opts.TryGetValue("--log-file", out var lf) ? lf : "";
        if (_logFile != "")
            _log = new StreamWriter(new FileStream(_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        _cacheDir = Path.Combine(opts.TryGetValue("--cache-dir", out var cd) ? cd : Path.GetTempPath(), "vfs", _remote);
        _bwLimit = ParseSize(Environment.GetEnvironmentVariable("RCLONE_BWLIMIT"));

        // A missing --config throws here instead of falling back to a default config file as
        // rclone does.
        var section = ReadConfig(opts["--config"], _remote);
        if (!section.TryGetValue("url", out var url))
        {
            Log("ERROR", $"Remote \"{_remote}\" nicht in der Konfiguration");
            return 1;
        }
        _baseUrl = url.TrimEnd('/');
        var pass = section.TryGetValue("pass", out var p) ? RcloneObscure.Reveal(p) : "";
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(section["user"] + ":" + pass)));

        if (!ClaimMountpoint()) return 1;

        var listener = new HttpListener();
        // A missing --rc-addr throws here, while rclone would listen on localhost:5572.
        listener.Prefixes.Add("http://" + opts["--rc-addr"] + "/");
        // Der Client ruft die RC-API auch als localhost auf
        listener.Prefixes.Add("http://localhost:" + opts["--rc-addr"].Split(':').Last() + "/");
        listener.Start();
        _ = Task.Run(() => ServeRc(listener));
        // Erst wenn die RC-API läuft, erscheint das Laufwerk
        Directory.CreateDirectory(_root);
        File.WriteAllText(Path.Combine(_root, ".pid"), Process.GetCurrentProcess().Id.ToString());

        // Laufwerk erscheint sofort, der Inhalt folgt (wie rclone: Auflisten im Hintergrund)
        Log("INFO", $"{_remote}: Mounted on {_root}");
        _ = Task.Run(() => RefreshAsync("", true));

        // Ende nur über core/quit (Environment.Exit, nachdem das Laufwerk entfernt ist)
        while (true)
        {
            try { if (!_quit) UploadChanged(); } catch (Exception ex) { Log("ERROR", "upload scan: " + ex.Message); }
            Thread.Sleep(1000);
        }
    }

    // ---------------------------------------------------------------- Laufwerk

    static string Local(string rel) => _root + rel.Replace('/', '\\');

    /// <summary>Prüft die Wurzel; eine verwaiste eines beendeten Prozesses wird abgeräumt.</summary>
    static bool ClaimMountpoint()
    {
        var pidFile = Path.Combine(_root, ".pid");
        if (Directory.Exists(_root))
        {
            if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile), out var pid) && IsAlive(pid))
            {
                Log("ERROR", $"Mountpoint {_root} is already in use");
                return false;
            }
            RemoveDrive();
        }
        var self = Process.GetCurrentProcess().Id;
        // Wie bei WinFsp verschwindet das Laufwerk auch, wenn der Prozess hart beendet wird
        // (beendet heißt hier: weg oder Zombie)
        Process.Start(new ProcessStartInfo("sh", $"-c \"while s=$(cut -d' ' -f3 /proc/{self}/stat 2>/dev/null) && [ $s != Z ]; do sleep 0.1; done; " +
            $"[ \\\"$(cat '{_root}'/.pid 2>/dev/null)\\\" = {self} ] && rm -rf -- '{_root}'*\"")
            { UseShellExecute = false });
        return true;
    }

    static bool IsAlive(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    static void RemoveDrive()
    {
        foreach (var d in Directory.GetDirectories(".", _root + "*").OrderByDescending(x => x.Length))
            try { Directory.Delete(d, true); } catch { }
        foreach (var f in Directory.GetFiles(".", _root + "*"))
            try { File.Delete(f); } catch { }
    }

    // ---------------------------------------------------------------- WebDAV

    record Entry(string Rel, bool IsDir, long Size, DateTime Modified);

    static async Task<List<Entry>> ListAsync(string rel)
    {
        using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), Url(rel) + (rel == "" ? "/" : ""));
        req.Headers.Add("Depth", "1");
        using var resp = await _http.SendAsync(req);
        if ((int)resp.StatusCode != 207) throw new IOException($"PROPFIND {rel}: {(int)resp.StatusCode}");
        XNamespace dav = "DAV:";
        var prefix = Uri.UnescapeDataString(new Uri(_baseUrl).AbsolutePath).TrimEnd('/') + "/";
        var list = new List<Entry>();
        foreach (var r in XDocument.Parse(await resp.Content.ReadAsStringAsync()).Descendants(dav + "response"))
        {
            var href = Uri.UnescapeDataString(r.Element(dav + "href")!.Value);
            if (href.StartsWith("http")) href = Uri.UnescapeDataString(new Uri(href).AbsolutePath);
            var path = href.StartsWith(prefix) ? href.Substring(prefix.Length).Trim('/') : href.Trim('/');
            if (path == rel.Trim('/')) continue;
            var prop = r.Descendants(dav + "prop").First();
            var isDir = prop.Element(dav + "resourcetype")?.Element(dav + "collection") != null;
            long.TryParse(prop.Element(dav + "getcontentlength")?.Value, out var size);
            DateTime.TryParse(prop.Element(dav + "getlastmodified")?.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var mod);
            list.Add(new Entry(path, isDir, size, mod));
        }
        return list;
    }

    static string Url(string rel) =>
        _baseUrl + (rel == "" ? "" : "/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)));

    /// <summary>Listet einen Ordner und lädt neue oder auf dem Server geänderte Dateien im Hintergrund.</summary>
    static async Task RefreshAsync(string dir, bool recursive)
    {
        try
        {
            // Folders and files deleted on the server stay on the drive, because this listing only
            // adds and replaces; rclone mount would drop them from the view.
            foreach (var e in await ListAsync(dir))
            {
                if (e.IsDir)
                {
                    Directory.CreateDirectory(Local(e.Rel));
                    if (recursive) await RefreshAsync(e.Rel, true);
                }
                else if (!_synced.TryGetValue(e.Rel, out var s) || s.Size != e.Size || !File.Exists(Local(e.Rel)))
                {
                    if (_busy.TryAdd(e.Rel, true))
                        _ = Task.Run(() => DownloadAsync(e));
                }
            }
        }
        catch (Exception ex) { Log("ERROR", $"{dir}: error listing: {ex.Message}"); }
    }

    static async Task DownloadAsync(Entry e)
    {
        await _slots.WaitAsync();
        // Inhalt landet im VFS-Cache und von dort auf dem Laufwerk
        var cached = Path.Combine(_cacheDir, e.Rel.Replace('/', Path.DirectorySeparatorChar));
        var t = Begin(e.Rel, e.Size, _remote + ":", "local");
        try
        {
            using (var resp = await _http.GetAsync(Url(e.Rel), HttpCompletionOption.ResponseHeadersRead, t.Cancel.Token))
            {
                resp.EnsureSuccessStatusCode();
                using var src = await resp.Content.ReadAsStreamAsync();
                Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
                using var dst = File.Create(cached);
                await CopyAsync(src, dst, t);
            }
            var local = Local(e.Rel);
            File.Copy(cached, local, true);
            var fi = new FileInfo(local);
            _synced[e.Rel] = (fi.Length, fi.LastWriteTimeUtc);
            Log("INFO", $"{e.Rel}: Copied (new) to local");
        }
        catch (Exception ex)
        {
            Log("ERROR", $"{e.Rel}: Failed to copy: {(t.Cancel.IsCancellationRequested ? "transfer stopped" : ex.Message)}");
            try { File.Delete(cached); } catch { }
        }
        finally
        {
            End(t);
            _busy.TryRemove(e.Rel, out _);
            _slots.Release();
        }
    }

    /// <summary>Neue oder geänderte Dateien hochladen, sobald sie einen Durchlauf lang unverändert sind.</summary>
    static void UploadChanged()
    {
        var present = new HashSet<string>();
        foreach (var f in Directory.GetFiles(".", _root + "*"))
        {
            var rel = Path.GetFileName(f).Substring(_root.Length).Replace('\\', '/');
            if (rel == "" || rel.StartsWith("/")) continue;
            present.Add(rel);
            var fi = new FileInfo(f);
            var state = (fi.Length, fi.LastWriteTimeUtc);
            if (_busy.ContainsKey(rel) || (_synced.TryGetValue(rel, out var s) && s == state)) continue;
            if (!_seen.TryGetValue(rel, out var seen) || seen != state) { _seen[rel] = state; continue; }
            _busy[rel] = true;
            _ = Task.Run(() => UploadAsync(rel, state));
        }
        // For a vanished file only the bookkeeping is dropped, so deletes and renames on the drive
        // never reach the server, while rclone mount passes them on.
        foreach (var gone in _synced.Keys.Where(k => !present.Contains(k) && !_busy.ContainsKey(k)).ToList())
            _synced.TryRemove(gone, out _);
    }

    static async Task UploadAsync(string rel, (long Size, DateTime Time) state)
    {
        var t = Begin(rel, state.Size, "local", _remote + ":");
        try
        {
            using var src = new FileStream(Local(rel), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var body = new MemoryStream();
            await CopyAsync(src, body, t);
            body.Position = 0;
            using var resp = await _http.PutAsync(Url(rel), new StreamContent(body), t.Cancel.Token);
            if (!resp.IsSuccessStatusCode)
            {
                Log("ERROR", $"{rel}: Failed to copy: upload failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
                return;
            }
            _synced[rel] = state;
            Log("INFO", $"{rel}: Copied (new)");
        }
        catch (Exception ex)
        {
            Log("ERROR", $"{rel}: Failed to copy: {(t.Cancel.IsCancellationRequested ? "transfer stopped" : ex.Message)}");
        }
        finally
        {
            End(t);
            _seen.TryRemove(rel, out _);
            _busy.TryRemove(rel, out _);
        }
    }

    // ---------------------------------------------------------------- Übertragungen

    static Transfer Begin(string name, long size, string srcFs, string dstFs)
    {
        var t = new Transfer { Group = "job/" + Interlocked.Increment(ref _groupCounter), Name = name, Size = size, SrcFs = srcFs, DstFs = dstFs };
        _transfers[t.Group] = t;
        return t;
    }

    static void End(Transfer t) => _transfers.TryRemove(t.Group, out _);

    static async Task CopyAsync(Stream src, Stream dst, Transfer t)
    {
        var buf = new byte[_bwLimit > 0 ? (int)Math.Max(1024, Math.Min(65536, _bwLimit / 10)) : 65536];
        int n;
        while ((n = await src.ReadAsync(buf, 0, buf.Length, t.Cancel.Token)) > 0)
        {
            await dst.WriteAsync(buf, 0, n, t.Cancel.Token);
            Interlocked.Add(ref t.Bytes, n);
            await ThrottleAsync(n, t.Cancel.Token);
        }
    }

    /// <summary>RCLONE_BWLIMIT gilt wie bei rclone für alle Übertragungen zusammen.</summary>
    static Task ThrottleAsync(int bytes, CancellationToken ct)
    {
        if (_bwLimit <= 0) return Task.CompletedTask;
        TimeSpan wait;
        lock (_bwLock)
        {
            var now = DateTime.UtcNow;
            if (_bwNext < now) _bwNext = now;
            _bwNext += TimeSpan.FromSeconds((double)bytes / _bwLimit);
            wait = _bwNext - now;
        }
        return wait > TimeSpan.Zero ? Task.Delay(wait, ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Accepts only a single rate. A bare number counts as bytes per second, where rclone reads
    /// KiB/s. A timetable, an upload:download pair such as "10M:1M", or a T or P suffix fails to
    /// parse and gives 0, which means no limit here.
    /// </summary>
    static long ParseSize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s == "off") return 0;
        s = s!.Trim();
        long mult = char.ToUpperInvariant(s[s.Length - 1]) switch { 'K' => 1024, 'M' => 1024 * 1024, 'G' => 1024L * 1024 * 1024, _ => 1 };
        if (mult > 1) s = s.Substring(0, s.Length - 1);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (long)(v * mult) : 0;
    }

    // ---------------------------------------------------------------- RC-API

    static async Task ServeRc(HttpListener listener)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            Environment.GetEnvironmentVariable("RCLONE_RC_USER") + ":" + Environment.GetEnvironmentVariable("RCLONE_RC_PASS")));
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            string body;
            using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
            int status = 200;
            string json;
            if (ctx.Request.Headers["Authorization"] != expected)
            {
                status = 401;
                json = "{\"error\":\"authentication required\"}";
            }
            else
            {
                switch (ctx.Request.Url.AbsolutePath.Trim('/'))
                {
                    case "core/stats":
                        // Answers only the transferring list; the totals rclone reports, such as
                        // bytes, speed, errors and transfers, are absent.
                        json = "{\"transferring\":[" + string.Join(",", _transfers.Values.Select(StatsJson)) + "]}";
                        break;
                    case "job/stopgroup":
                        if (_transfers.TryGetValue(Field(body, "group"), out var t)) t.Cancel.Cancel();
                        json = "{}";
                        break;
                    case "vfs/refresh":
                        // Reads only dir, not the dir2, dir3 and further parameters that rclone
                        // also accepts.
                        var dir = Field(body, "dir").Trim('/');
                        await RefreshAsync(dir, Regex.IsMatch(body, "\"recursive\"\\s*:\\s*\"?true"));
                        json = "{\"result\":{\"" + Esc(dir == "" ? "" : dir) + "\":\"OK\"}}";
                        break;
                    // An exitCode parameter is ignored: the process always exits with 0, after
                    // removing the drive folders.
                    case "core/quit":
                        json = "{}";
                        _quit = true;
                        break;
                    default:
                        status = 404;
                        json = "{\"error\":\"couldn't find method\"}";
                        break;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.KeepAlive = !_quit;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            if (_quit)
            {
                foreach (var tr in _transfers.Values) tr.Cancel.Cancel();
                Log("INFO", $"{_remote}: Unmounted {_root}");
                RemoveDrive();
                Environment.Exit(0);
            }
        }
    }

    static string StatsJson(Transfer t)
    {
        var secs = Math.Max(0.001, (DateTime.UtcNow - t.Started).TotalSeconds);
        var pct = t.Size > 0 ? (int)(100 * t.Bytes / t.Size) : 0;
        return string.Format(CultureInfo.InvariantCulture,
            "{{\"name\":\"{0}\",\"size\":{1},\"bytes\":{2},\"percentage\":{3},\"speed\":{4:0.##},\"group\":\"{5}\",\"srcFs\":\"{6}\",\"dstFs\":\"{7}\"}}",
            Esc(t.Name), t.Size, t.Bytes, pct, t.Bytes / secs, Esc(t.Group), Esc(t.SrcFs), Esc(t.DstFs));
    }

    static string Field(string json, string name)
    {
        var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? Regex.Unescape(m.Groups[1].Value) : "";
    }

    static string Esc(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
            sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", < ' ' => $"\\u{(int)c:x4}", _ => c.ToString() });
        return sb.ToString();
    }

    // ---------------------------------------------------------------- Konfiguration und Log

    static Dictionary<string, string> ReadConfig(string path, string remote)
    {
        var result = new Dictionary<string, string>();
        string? current = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
            else if (current == remote && line.Contains("="))
            {
                var i = line.IndexOf('=');
                result[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        }
        return result;
    }

    static void Log(string level, string text)
    {
        var line = $"{DateTime.Now:yyyy/MM/dd HH:mm:ss} {level,-5} : {text}";
        lock (_bwLock) { if (_log != null) _log.WriteLine(line); else Console.Error.WriteLine(line); }
    }
}
