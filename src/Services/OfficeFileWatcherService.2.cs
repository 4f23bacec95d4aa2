/*
 * Watches mounted network drives for changes to Office and document files and asks each drive's
 * local rclone remote-control endpoint to refresh its VFS directory cache. Start stores a copy of
 * the drive list and sets the running flag, but it only logs that watching is disabled.
 * StartWatchersDelayed, when run, creates one recursive FileSystemWatcher for each drive that can
 * be reached. Watcher events pass through OnFileEvent, which filters out temp files and non-Office
 * extensions, then OnOfficeFileChanged, which debounces per path, and finally
 * RefreshVfsCacheAsync, which posts a non-recursive refresh for the file's folder. _lock guards
 * the watcher list, the debounce map and the drive lookup in RefreshDriveAsync, which refreshes a
 * whole drive recursively on demand.
 */
using SyvoNia.Models;

namespace SyvoNia.Services;

/// <summary>
/// Watcher-Thread: OfficeFileWatcherService - Watcher auf allen gemounteten Laufwerken
/// Task: Dateiänderung in M:\ -> CheckingFiles + VFS-Refresh + UI-Update
/// </summary>
public class OfficeFileWatcherService : IDisposable
{
    // Flag um den Watcher komplett zu deaktivieren
    private const bool ENABLE_FILE_WATCHER = false;
    
    // Alle relevanten Office- und Dokument-Extensions
    private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xls", ".xlsm", ".xlsb",     // Excel
        ".docx", ".doc", ".docm",              // Word
        ".pptx", ".ppt", ".pptm",              // PowerPoint
        ".odt", ".ods", ".odp",                // LibreOffice
        ".csv", ".accdb", ".mdb"               // Weitere Office-Typen
    };

    /// <summary>
    /// Holds every watcher created so Stop can disable and dispose them; additions and removal
    /// happen under _lock.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// One client is shared by all refresh posts; its 5-second timeout surfaces as
    /// TaskCanceledException in the refresh methods.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Maps lowercased full paths to the time their last refresh was triggered; used for
    /// debouncing.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastRefresh = new();
    private readonly TimeSpan _debounceTime = TimeSpan.FromSeconds(5);
    private readonly object _lock = new();
    /// <summary>
    /// Start sets it and Stop clears it; pending refreshes check it after their delay so nothing is
    /// posted once stopped.
    /// </summary>
    private bool _isRunning;
    private List<MountedDrive>? _mountedDrives;

    public void Start(List<MountedDrive> mountedDrives)
    {
        // A second Start while running is ignored, so the drive list from the first call stays
        // until Stop.
        if (_isRunning) return;

        // ToList takes a copy, so later changes to the caller's list do not change the drives
        // watched or looked up.
        _mountedDrives = mountedDrives.ToList();
        _isRunning = true;
        
        AppLogger.Log("[OfficeWatcher] Deaktiviert (ENABLE_FILE_WATCHER = false)");
        DebugLogger.Log("OfficeFileWatcher DEAKTIVIERT - keine Überwachung aktiv", "Start");
    }

    /// <summary>
    /// Runs on the calling thread and blocks it: each unreachable drive is polled 10 times at 500
    /// ms, up to 5 s, so several offline drives add up.
    /// </summary>
    private void StartWatchersDelayed()
    {
        if (!_isRunning || _mountedDrives == null) return;

        DebugLogger.Log("StartWatchersDelayed", "StartWatchersDelayed");

        foreach (var drive in _mountedDrives)
        {
            try
            {
                string drivePath = drive.DriveLetter + ":\\";
                DebugLogger.Log($"  Prüfe {drivePath}...", "StartWatchersDelayed");
                
                // Prüfen ob Laufwerk erreichbar ist (max 5 Sekunden warten)
                int retries = 0;
                while (!Directory.Exists(drivePath) && retries < 10)
                {
                    Thread.Sleep(500);
                    retries++;
                }

                // Once the retries run out the drive is skipped, and the remaining drives are
                // still processed.
                if (!Directory.Exists(drivePath))
                {
                    AppLogger.Log($"[OfficeWatcher] {drivePath} nicht verfügbar");
                    DebugLogger.Log($"  {drivePath} nicht verfügbar nach {retries} Versuchen", "StartWatchersDelayed");
                    continue;
                }

                // Events fire for every file type in every subfolder; filtering happens later in
                // OnFileEvent.
                var watcher = new FileSystemWatcher(drivePath)
                {
                    NotifyFilter = NotifyFilters.FileName | 
                                   NotifyFilters.DirectoryName | 
                                   NotifyFilters.Size |
                                   NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                    InternalBufferSize = 65536  // Größerer Buffer
                };

                // Einfache Event-Handler ohne async
                watcher.Changed += (s, e) => Task.Run(() => OnFileEvent("CHANGED", e.FullPath, drive));
                // Handlers hand work to the thread pool so the watcher callback returns quickly,
                // which means events can be processed concurrently and out of order.
                watcher.Created += (s, e) => Task.Run(() => OnFileEvent("CREATED", e.FullPath, drive));
                watcher.Deleted += (s, e) => Task.Run(() => OnFileEvent("DELETED", e.FullPath, drive));
                watcher.Renamed += (s, e) => Task.Run(() => OnRenamedEvent(e, drive));
                // Raised, for example, when the 64 KB internal buffer overflows; events lost that
                // way are only logged, never replayed.
                watcher.Error += (s, e) => 
                {
                    var ex = e.GetException();
                    AppLogger.Log($"[OfficeWatcher] Fehler auf {drive.DriveLetter}: {ex.Message}");
                    DebugLogger.LogException(ex, $"FileWatcher {drive.DriveLetter}");
                };

                lock (_lock)
                {
                    _watchers.Add(watcher);
                }
                
                AppLogger.Log($"[OfficeWatcher] Überwache {drivePath} ({drive.ShareName})");
                DebugLogger.Log($"  Watcher aktiv: {drivePath}", "StartWatchersDelayed");
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[OfficeWatcher] Fehler bei {drive.DriveLetter}: {ex.Message}");
                DebugLogger.LogException(ex, $"StartWatcher {drive.DriveLetter}");
            }
        }
        
        // Counts only watchers that started; failed or unreachable drives are absent.
        AppLogger.Log($"[OfficeWatcher] {_watchers.Count} Watcher aktiv");
        DebugLogger.Log($"Watcher komplett: {_watchers.Count} aktiv", "StartWatchersDelayed");
    }

    public void Stop()
    {
        if (!_isRunning) return;
        
        // Cleared before disposing so refreshes already waiting see it and exit.
        _isRunning = false;
        DebugLogger.Log("OfficeFileWatcher Stop", "Stop");
        
        lock (_lock)
        {
            foreach (var watcher in _watchers)
            {
                try
                {
                    // Events are switched off before Dispose, and errors are swallowed so the
                    // remaining watchers are still released.
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch { }
            }
            _watchers.Clear();
            // Clearing the debounce map lets a later restart refresh any path immediately.
            _lastRefresh.Clear();
        }
        
        AppLogger.Log("[OfficeWatcher] Gestoppt");
    }

    /// <summary>
    /// Handles created, changed, deleted and renamed events alike; exceptions are logged and never
    /// reach the pool thread.
    /// </summary>
    private void OnFileEvent(string eventType, string fullPath, MountedDrive drive)
    {
        try
        {
            if (string.IsNullOrEmpty(fullPath)) return;
            
            // The name checks below drop lock and temp files such as "~$Report.xlsx", "Data.lck"
            // or "Book1.tmp".
            string fileName = Path.GetFileName(fullPath);
            string ext = Path.GetExtension(fullPath);
            
            // Temporäre Dateien ignorieren (Office erstellt oft temp-Dateien)
            bool isTemp = fileName.StartsWith("~$") || 
                          fileName.StartsWith("~") ||
                          fileName.StartsWith(".") ||
                          fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                          fileName.EndsWith(".lck", StringComparison.OrdinalIgnoreCase);
            
            DebugLogger.LogFileOp(eventType, fullPath, $"Drive={drive.DriveLetter}, Ext={ext}, Temp={isTemp}");
            
            // The set's comparer makes the extension check case-insensitive, so "REPORT.XLSX"
            // matches; deletions pass too, since the folder listing changed.
            if (!isTemp && OfficeExtensions.Contains(ext))
            {
                OnOfficeFileChanged(fullPath, drive);
            }
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, $"OnFileEvent {eventType}");
        }
    }

    private void OnRenamedEvent(RenamedEventArgs e, MountedDrive drive)
    {
        DebugLogger.LogFileOp("RENAMED", e.FullPath, $"OldPath={e.OldFullPath}");
        // Only the new path is filtered, so renaming "a.tmp" to "a.xlsx" triggers a refresh while
        // renaming "a.xlsx" to "a.tmp" does not.
        OnFileEvent("RENAMED", e.FullPath, drive);
    }

    private void OnOfficeFileChanged(string fullPath, MountedDrive drive)
    {
        try
        {
            string fileName = Path.GetFileName(fullPath);
            
            // Debounce: Gleiche Datei nicht mehrfach refreshen
            lock (_lock)
            {
                // Lowercasing makes "M:\A.xlsx" and "m:\a.XLSX" share one entry.
                var key = fullPath.ToLowerInvariant();
                if (_lastRefresh.TryGetValue(key, out var lastTime))
                {
                    // Example: a refresh at 0 s, then an event at 3 s is dropped and one at 6 s
                    // passes and resets the timestamp; dropped events never update the time.
                    if (DateTime.Now - lastTime < _debounceTime)
                    {
                        DebugLogger.Log($"  Debounce: {fileName} (letzte Änderung vor {(DateTime.Now - lastTime).TotalMilliseconds:F0}ms)", "OnOfficeFileChanged");
                        return;
                    }
                }
                // Stamped before the post runs, so a failed refresh still blocks repeats for 5 s.
                _lastRefresh[key] = DateTime.Now;
                
                // Alte Einträge aufräumen (> 5 Minuten)
                if (_lastRefresh.Count > 100)
                {
                    // Pruning runs only when the map exceeds 100 entries and removes only entries
                    // older than 5 minutes, so the map can stay above 100.
                    var cutoff = DateTime.Now.AddMinutes(-5);
                    var expired = _lastRefresh.Where(kvp => kvp.Value < cutoff)
                                              .Select(kvp => kvp.Key)
                                              .ToList();
                    foreach (var k in expired)
                    {
                        _lastRefresh.Remove(k);
                    }
                }
            }

            // VFS-Cache refreshen (async, nicht blockierend)
            _ = RefreshVfsCacheAsync(fullPath, drive);
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, $"OnOfficeFileChanged");
        }
    }

    /// <summary>
    /// Refreshes only the cached listing of the file's parent folder, without recursion; every
    /// error is logged and swallowed.
    /// </summary>
    private async Task RefreshVfsCacheAsync(string fullPath, MountedDrive drive)
    {
        try
        {
            // Kurz warten, damit Windows den Dateipfad freigibt
            await Task.Delay(800);
            // If Stop ran during the 800 ms wait, no request is sent.
            if (!_isRunning) return;
            
            // Pfad im Netzlaufwerk extrahieren (z.B. M:\Abteilung\Datei.xlsx -> /Abteilung/Datei.xlsx)
            string? relativePath = Path.GetDirectoryName(fullPath.Length > 3 ? fullPath.Substring(3) : "");
            
            // Pfad für rclone normalisieren
            relativePath = relativePath?.Replace("\\", "/") ?? "";
            // Examples: "M:\Datei.xlsx" yields directory "" and becomes "/"; "M:\A\B\x.docx"
            // yields "A\B", then "A/B", then "/A/B". Substring(3) assumes a "X:\" prefix.
            if (string.IsNullOrEmpty(relativePath))
            {
                relativePath = "/";  // Root des Laufwerks
            }
            else if (!relativePath.StartsWith("/"))
            {
                relativePath = "/" + relativePath;
            }
            
            // rclone RC API: /vfs/refresh
            int port = drive.RcPort;
            // Each drive's rclone instance listens on its own port, so the refresh reaches only
            // the mount that owns the file.
            string refreshUrl = $"http://localhost:{port}/vfs/refresh";
            
            // POST Request mit dir Parameter
            string body = $"{{\"dir\":\"{EscapeJson(relativePath)}\",\"recursive\":\"false\"}}";
            
            DebugLogger.LogRequest("POST", refreshUrl, body);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // A non-success status is only recorded by LogResponse here; no exception is raised
            // and no sync line is logged.
            var response = await _httpClient.PostAsync(refreshUrl, content);
            var responseBody = await response.Content.ReadAsStringAsync();
            
            sw.Stop();
            DebugLogger.LogResponse("POST", refreshUrl, (int)response.StatusCode, responseBody, sw.ElapsedMilliseconds);
            
            if (response.IsSuccessStatusCode)
            {
                string fileName = Path.GetFileName(fullPath);
                AppLogger.Log($"[OfficeWatcher] Sync: {fileName} ({drive.DriveLetter}:)");
            }
        }
        catch (HttpRequestException ex)
        {
            DebugLogger.Log($"VFS Refresh HttpException: {ex.Message}", "RefreshVfsCacheAsync");
        }
        catch (TaskCanceledException)
        {
            // Thrown when the client's 5-second timeout elapses.
            DebugLogger.Log($"VFS Refresh Timeout", "RefreshVfsCacheAsync");
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "RefreshVfsCacheAsync");
        }
    }

    /// <summary>
    /// Manueller Refresh für ein bestimmtes Laufwerk
    /// </summary>
    public async Task RefreshDriveAsync(string driveLetter)
    {
        MountedDrive? drive;
        lock (_lock)
        {
            // The lookup is case-insensitive, so "m" matches "M"; the list is null until Start has
            // run.
            drive = _mountedDrives?.FirstOrDefault(d => d.DriveLetter.Equals(driveLetter, StringComparison.OrdinalIgnoreCase));
        }
        
        // Returns silently, without logging, when no drive matches or Start was never called.
        if (drive == null) return;
        
        DebugLogger.Log($"RefreshDriveAsync: {driveLetter}", "RefreshDriveAsync");
        
        try
        {
            // Refresh des gesamten Root-Verzeichnisses
            int port = drive.RcPort;
            string refreshUrl = $"http://localhost:{port}/vfs/refresh";
            // Refreshes recursively from the root, so a large drive can exceed the 5-second
            // timeout, which is then logged as an error.
            string body = "{\"dir\":\"/\",\"recursive\":\"true\"}";
            
            DebugLogger.LogRequest("POST", refreshUrl, body);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(refreshUrl, content);
            var responseBody = await response.Content.ReadAsStringAsync();
            
            sw.Stop();
            DebugLogger.LogResponse("POST", refreshUrl, (int)response.StatusCode, responseBody, sw.ElapsedMilliseconds);
            // Ein Fehlerstatus landet als Ausnahme im Fehler-Log unten, nicht als Erfolg.
            response.EnsureSuccessStatusCode();
            AppLogger.Log($"[OfficeWatcher] Laufwerk {driveLetter}: vollständig refreshed");
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[OfficeWatcher] Drive Refresh Fehler: {ex.Message}");
            DebugLogger.LogException(ex, "RefreshDriveAsync");
        }
    }

    /// <summary>
    /// Escapes backslashes and double quotes so the path fits inside a JSON string; for example
    /// /a"b becomes /a\"b.
    /// </summary>
    private static string EscapeJson(string s)
    {
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    public void Dispose()
    {
        // Stop runs first so the watchers are released before the shared client is disposed.
        Stop();
        _httpClient.Dispose();
    }
}
