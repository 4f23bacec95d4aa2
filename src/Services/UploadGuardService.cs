using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SyvoNia.Models;

namespace SyvoNia.Services;

// rclone erkennt einen mit 403 abgelehnten Upload nicht als endgültig: die Datei
// bleibt im Cache hängen. Meldet das rclone-Log für eine Datei mehrfach 403 und
// kennt der Server sie nicht, wird eine Kopie gerettet und die Datei aus dem
// Laufwerk entfernt.
public class UploadGuardService
{
    /// <summary>
    /// Captures the path before ": Failed to copy" or ": vfs cache: failed to upload" and needs 403
    /// as a whole word later in the line. For example, "ERROR : docs/a.txt: Failed to copy: … 403
    /// Forbidden" gives "docs/a.txt".
    /// </summary>
    private static readonly Regex Forbidden =
        new("(?:ERROR|NOTICE) : (?<path>.+?): (?:Failed to copy|vfs cache: failed to upload).*\\b403\\b",
            RegexOptions.Compiled);

    private readonly Func<IReadOnlyList<MountedDrive>> _drives;
    private readonly Func<ApiClient> _api;
    private readonly Action<string> _notify;
    /// <summary>
    /// A WinForms timer ticks on the UI thread every 60 s. The async handler can overlap the next
    /// tick at an await, which _busy prevents.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer =
        new() { Interval = 60000 };
    /// <summary>
    /// Share names and paths are compared ignoring case, like Windows paths.
    /// </summary>
    private readonly Dictionary<string, long> _offsets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _done = new(StringComparer.OrdinalIgnoreCase);
    private bool _busy;

    // Was der Nutzer wiederfindet, statt im Cache eingemauert zu sein
    public static string RescueDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SyvoNia - nicht gespeichert");

    public UploadGuardService(Func<IReadOnlyList<MountedDrive>> drives, Func<ApiClient> api,
        Action<string> notify)
    {
        _drives = drives;
        _api = api;
        _notify = notify;
        _timer.Tick += async (_, _) => await TickAsync();
    }

    // rclone-Log je Freigabe im App-Verzeichnis
    private static string LogFile(MountedDrive d) =>
        Path.Combine(AppConfig.AppDir, "rclone-" + d.ShareName + ".log");

    public void Start()
    {
        foreach (var d in _drives())
        {
            // Bestehendes Log überspringen: nach einem Neustart soll nicht
            // rückwirkend aufgeräumt werden.
            var log = LogFile(d);
            _offsets[d.ShareName] = File.Exists(log) ? new FileInfo(log).Length : 0;
        }
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    private async Task TickAsync()
    {
        // The setting is read on every tick. While it is off, offsets don't move, so on
        // re-enabling the lines logged in the meantime are processed.
        if (_busy || !ClientSettings.Current.UploadGuardEnabled) return;
        _busy = true;
        try
        {
            foreach (var d in _drives().ToList())
            {
                foreach (var path in ReadNewForbidden(d))
                {
                    var key = d.ShareName + "|" + path;
                    if (_done.Contains(key)) continue;
                    // ReadNewForbidden returns each path at most once, so each tick adds at most
                    // 1. With a threshold of 3, the third tick that shows a 403 for a file acts.
                    _failures[key] = (_failures.TryGetValue(key, out var n) ? n : 0) + 1;
                    if (_failures[key] >= ClientSettings.Current.UploadGuardFailures)
                        await HandleAsync(d, path, key);
                }
            }
        }
        catch (Exception ex) { DebugLogger.LogException(ex, "UploadGuard"); }
        finally { _busy = false; }
    }

    // Neue Zeilen seit dem letzten Tick lesen; rclone hält das Log dabei offen.
    private List<string> ReadNewForbidden(MountedDrive d)
    {
        var found = new List<string>();
        var log = LogFile(d);
        if (!File.Exists(log)) return found;
        try
        {
            using var fs = new FileStream(log, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            _offsets.TryGetValue(d.ShareName, out var off);
            // A log that is shorter than the saved offset has been truncated or recreated, so it
            // is read from the start.
            if (off > fs.Length) off = 0;
            fs.Seek(off, SeekOrigin.Begin);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                // Nur abgelehnte Uploads (403)
                var m = Forbidden.Match(line);
                if (m.Success) found.Add(m.Groups["path"].Value.Trim());
            }
            // Bis hierher gelesen: was rclone seit dem Dateiende angehängt hat, kommt beim nächsten Tick
            _offsets[d.ShareName] = fs.Position;
        }
        catch (IOException) { }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task HandleAsync(MountedDrive d, string path, string key)
    {
        var exists = await _api().ExistsAsync(d.ShareName, path);
        // null means the server couldn't answer. The key is not marked done and the count stays at
        // the threshold, so the next 403 checks again.
        if (exists != false)
        {
            // Existiert die Datei auf dem Server, bleibt sie unverändert;
            // ist das unklar, wird später erneut geprüft
            if (exists == true)
            {
                _done.Add(key);
                AppLogger.Log($"[UploadGuard] {d.ShareName}/{path}: 403, existiert aber auf dem Server - unverändert gelassen");
            }
            return;
        }
        // Log paths use '/', and the share is reached through its drive letter.
        var full = d.DriveLetter + @":\" + path.Replace('/', '\\');
        if (!File.Exists(full)) { _done.Add(key); return; }  // im Cache schon weg
        var name = Path.GetFileName(path);
        var transient = name.StartsWith("~$")
            || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
            || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
        string? rescued = null;
        try
        {
            if (!transient)
            {
                // Kopie retten, bevor die abgelehnte Datei aus dem Cache entfernt
                // wird (nicht für Office-Sperrdateien und Systemdateien)
                var dest = Path.Combine(RescueDir, d.ShareName,
                    path.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // A name that already exists gets a time suffix, e.g. "a.txt" becomes "a
                // (yyyy-MM-dd HHmmss).txt". If that name exists too, Copy throws.
                if (File.Exists(dest))
                    dest = Path.Combine(Path.GetDirectoryName(dest)!,
                        $"{Path.GetFileNameWithoutExtension(dest)} ({DateTime.Now:yyyy-MM-dd HHmmss}){Path.GetExtension(dest)}");
                File.Copy(full, dest);
                rescued = dest;
            }
            // Runs only after the copy succeeded; a failed copy leaves the file in place.
            File.Delete(full);  // aus dem Cache entfernen
            _done.Add(key);
            AppLogger.Log($"[UploadGuard] {d.ShareName}/{path}: vom Server abgelehnt (keine Berechtigung) - aus dem Cache entfernt"
                + (rescued != null ? ", Kopie: " + rescued : ""));
            if (rescued != null)
                _notify($"„{name}“ konnte auf {d.DriveLetter}: nicht gespeichert werden (keine Berechtigung, dort Dateien anzulegen).\n" +
                        $"Eine Kopie liegt unter Dokumente\\SyvoNia - nicht gespeichert.");
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[UploadGuard] {d.ShareName}/{path}: Aufräumen fehlgeschlagen: {ex.Message}");
            // The key is not marked done. The file is tried again only after the threshold number
            // of new 403 ticks.
            _failures[key] = 0;  // nicht jede Runde neu versuchen
        }
    }
}
