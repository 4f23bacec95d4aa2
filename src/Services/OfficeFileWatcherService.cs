/*
 * Refreshes rclone's VFS directory cache for mounted WebDAV drives when Office documents on them
 * change. Start only stores a copy of the drive list, sets the running flag and logs that watching
 * is off. StartWatchersDelayed is where one FileSystemWatcher per drive gets created. From there,
 * each event goes through Task.Run to OnFileEvent, which filters it, then to OnOfficeFileChanged,
 * which debounces each path under _lock. RefreshVfsCacheAsync then posts a non-recursive refresh
 * of the file's folder to that drive's local rc port. RefreshDriveAsync refreshes a whole drive
 * recursively. Stop and Dispose tear down the watchers, the debounce state and the HTTP client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SyvoNia.Models;

namespace SyvoNia.Services
{
    /// <summary>
    /// Überwacht Office-Dateien im gemounteten WebDAV-Laufwerk.
    /// 
    /// Verwendet die rclone RC API (vfs/refresh), um den VFS-Cache des
    /// betroffenen Verzeichnisses zu aktualisieren.
    /// 
    /// Die Überwachung ist derzeit deaktiviert.
    /// </summary>
    public class OfficeFileWatcherService : IDisposable
    {
        private const bool ENABLE_FILE_WATCHER = false;
        
        // Office-Dateiendungen
        private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx", ".xls", ".xlsm", ".xlsb",
            ".docx", ".doc", ".docm",
            ".pptx", ".ppt", ".pptm",
            ".odt", ".ods", ".odp",
            ".csv", ".accdb", ".mdb"
        };
        
        // Watcher pro Laufwerk
        private readonly List<FileSystemWatcher> _watchers = new();
        
        // RC Client für VFS API
        private readonly HttpClient _httpClient = RcloneRc.CreateClient(TimeSpan.FromSeconds(5));
        
        // Debouncing: Dateien die gerade refreshed werden
        private readonly Dictionary<string, DateTime> _lastRefresh = new();
        /// <summary>
        /// A path seen again within five seconds of its last recorded refresh is ignored;
        /// _lastRefresh holds those times, keyed by lowercased full path.
        /// </summary>
        private readonly TimeSpan _debounceTime = TimeSpan.FromSeconds(5);
        
        // Thread-Lock
        private readonly object _lock = new();
        
        // Status
        private bool _isRunning = false;
        /// <summary>
        /// Start copies the caller's list, so later additions or removals there don't change which
        /// drives are watched or looked up.
        /// </summary>
        private List<MountedDrive>? _mountedDrives;

        // =====================================================================
        // PUBLIC METHODS
        // =====================================================================

        /// <summary>
        /// Startet die Überwachung der Office-Dateien.
        /// Derzeit deaktiviert: merkt sich nur die Laufwerke und protokolliert.
        /// </summary>
        public void Start(List<MountedDrive> mountedDrives)
        {
            // A second Start while running is ignored and keeps the first drive list; Stop clears
            // the flag so Start can run again.
            if (_isRunning)
                return;

            _mountedDrives = mountedDrives.ToList();
            _isRunning = true;
            
            AppLogger.Log($"[OfficeWatcher] Deaktiviert (ENABLE_FILE_WATCHER = false)");
            DebugLogger.Log("OfficeFileWatcher DEAKTIVIERT - keine Überwachung aktiv");
        }

        /// <summary>
        /// Startet je Laufwerk einen FileSystemWatcher.
        /// Wartet bis zu 5 Sekunden, bis das Laufwerk verfügbar ist.
        /// </summary>
        private void StartWatchersDelayed()
        {
            // Does nothing if Start was never called or Stop has already run.
            if (!_isRunning || _mountedDrives == null)
                return;
            
            DebugLogger.Log("StartWatchersDelayed");
            
            foreach (var drive in _mountedDrives)
            {
                try
                {
                    var root = drive.DriveLetter + ":\\";
                    
                    // Prüfe ob Laufwerk verfügbar ist
                    DebugLogger.Log($"  Prüfe {root}...");
                    
                    int retries = 0;
                    // Polls every 500 ms up to 10 times, giving each drive about 5 seconds to
                    // appear before it is skipped; the calling thread is blocked meanwhile.
                    while (!Directory.Exists(root) && retries < 10)
                    {
                        System.Threading.Thread.Sleep(500);
                        retries++;
                    }
                    
                    if (!Directory.Exists(root))
                    {
                        AppLogger.Log($"[OfficeWatcher] {root} nicht verfügbar");
                        DebugLogger.Log($"  {root} nicht verfügbar nach {retries} Versuchen");
                        continue;
                    }
                    
                // Watches the whole drive, including subfolders, for name, size and write changes;
                // the 64 KB buffer gives room for bursts of events before the Error event fires.
                var watcher = new FileSystemWatcher(root)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                                   NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = true,
                    InternalBufferSize = 65536
                };

                // Events
                watcher.Changed += (s, e) => 
                {
                    // Handlers run on the thread pool so the watcher callback returns at once; the
                    // captured drive supplies the rc port later.
                    _ = Task.Run(() => OnFileEvent("CHANGED", e.FullPath, drive));
                };
                
                watcher.Created += (s, e) => 
                {
                    _ = Task.Run(() => OnFileEvent("CREATED", e.FullPath, drive));
                };

                watcher.Deleted += (s, e) => 
                {
                    _ = Task.Run(() => OnFileEvent("DELETED", e.FullPath, drive));
                };

                watcher.Renamed += (s, e) => 
                {
                    _ = Task.Run(() => OnRenamedEvent(e, drive));
                };

                // Errors are only logged here; the watcher stays in the list and is still disposed
                // by Stop.
                watcher.Error += (s, e) =>
                {
                    var ex = e.GetException();
                    AppLogger.Log($"[OfficeWatcher] Fehler auf {drive.DriveLetter}: {ex.Message}");
                    DebugLogger.LogException(ex, $"FileWatcher {drive.DriveLetter}");
                };

                        // Added under _lock because Stop clears the same list.
                        lock (_lock)
                        {
                            _watchers.Add(watcher);
                        }

                        AppLogger.Log($"[OfficeWatcher] Überwache {root} ({drive.ShareName})");
                        DebugLogger.Log($"  Watcher aktiv: {root}");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Log($"[OfficeWatcher] Fehler bei {drive.DriveLetter}: {ex.Message}");
                        DebugLogger.LogException(ex, $"StartWatcher {drive.DriveLetter}");
                    }
                }
                
                AppLogger.Log($"[OfficeWatcher] {_watchers.Count} Watcher aktiv");
                DebugLogger.Log($"Watcher komplett: {_watchers.Count} aktiv");
            }

        /// <summary>
        /// Stoppt alle FileSystemWatcher.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            // Clearing the flag first makes pending refreshes stop after their delay instead of
            // sending a request.
            _isRunning = false;
            DebugLogger.Log("OfficeFileWatcher Stop");

            lock (_lock)
            {
                foreach (var watcher in _watchers)
                {
                    try
                    {
                        // Events are switched off before disposal so no new callbacks start; a
                        // failure on one watcher doesn't stop the rest from being disposed.
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                    }
                    catch { /* ignore */ }
                }
                _watchers.Clear();
                // Debounce history is dropped, so after a restart the first change to any file
                // refreshes right away.
                _lastRefresh.Clear();
            }
            
            AppLogger.Log("[OfficeWatcher] Gestoppt");
        }

        // =====================================================================
        // FILE EVENT HANDLERS
        // =====================================================================

        /// <summary>
        /// Wird aufgerufen wenn eine Datei im gemounteten Drive geändert wird.
        /// </summary>
        private void OnFileEvent(string eventType, string fullPath, MountedDrive drive)
        {
            try
            {
                // Guards against events that carry no path.
                if (string.IsNullOrEmpty(fullPath))
                    return;

                // Extrahiere Dateinamen
                var fileName = Path.GetFileName(fullPath);
                var ext = Path.GetExtension(fullPath);

                // Ignoriere temporäre Dateien
                var isTempFile = fileName.StartsWith("~$") ||
                                 fileName.StartsWith("~") ||
                                 fileName.StartsWith(".") ||
                                 fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                                 fileName.EndsWith(".lck", StringComparison.OrdinalIgnoreCase);
                
                DebugLogger.LogFileOp(eventType, fullPath, $"Drive={drive.DriveLetter}, Ext={ext}, Temp={isTempFile}");
                
                // Names starting with '~' (which includes '~$' lock files) or '.', and .tmp or
                // .lck files, are skipped, as is any extension outside OfficeExtensions;
                // '~$Budget.xlsx' is dropped, while 'Budget.xlsx' goes on.
                if (isTempFile || !OfficeExtensions.Contains(ext))
                    return; // Kein Office-File oder temp file

                OnOfficeFileChanged(fullPath, drive);
            }
            catch (Exception ex)
            {
                DebugLogger.LogException(ex, $"OnFileEvent {eventType}");
            }
        }

        /// <summary>
        /// Wird aufgerufen bei Datei-Umbenennung.
        /// </summary>
        private void OnRenamedEvent(RenamedEventArgs e, MountedDrive drive)
        {
            DebugLogger.LogFileOp("RENAMED", e.FullPath, $"OldPath={e.OldFullPath}");
            // Only the new path is checked, so a rename from a temporary name to an Office file
            // name counts as a change to that file.
            OnFileEvent("RENAMED", e.FullPath, drive);
        }

        /// <summary>
        /// Hauptlogik - Office-Datei hat sich geändert.
        /// 
        /// STRATEGIE:
        /// 1. Prüfe Debounce (max 1 Refresh pro Datei pro 5 Sekunden)
        /// 2. Ermittle relativen Pfad vom DriveLetter
        /// 3. Rufe rclone VFS Refresh auf (nur gemounteter Pfad!)
        /// 4. VFS Refresh ist asynchron, blockiert nicht die Office-App
        /// </summary>
        private void OnOfficeFileChanged(string fullPath, MountedDrive drive)
        {
            try
            {
                var fileName = Path.GetFileName(fullPath);

                lock (_lock)
                {
                    // Debounce: Nicht zu oft für dieselbe Datei refreshen
                    var key = fullPath.ToLowerInvariant(); // Case-insensitive Schlüssel
                    // Keys are lowercased full paths, so 'Z:\A.xlsx' and 'z:\a.XLSX' share one
                    // debounce entry.
                    if (_lastRefresh.TryGetValue(key, out var lastRefresh))
                    {
                        // For example, a change at 10:00:00 records that time. Another at 10:00:03
                        // is 3 s later, under 5 s, so it is dropped. One at 10:00:06 passes and
                        // resets the time.
                        if (DateTime.Now - lastRefresh < _debounceTime)
                        {
                            DebugLogger.Log($"  Debounce: {fileName} (letzte Änderung vor {(DateTime.Now - lastRefresh).TotalMilliseconds:F0}ms)");
                            return; // Zu schnell, ignorieren
                        }
                    }

                    // The time is recorded before the refresh starts, so a refresh that later
                    // fails still counts toward the debounce.
                    _lastRefresh[key] = DateTime.Now;
                    
                    // Once more than 100 paths are tracked, entries older than five minutes are
                    // pruned; this check repeats on every later insert while the count stays above
                    // 100.
                    if (_lastRefresh.Count > 100)
                    {
                        // Alte Einträge löschen
                        var cutoff = DateTime.Now - TimeSpan.FromMinutes(5);
                        var toRemove = _lastRefresh.Where(kvp => kvp.Value < cutoff).Select(kvp => kvp.Key).ToList();
                        foreach (var key2 in toRemove)
                            _lastRefresh.Remove(key2);
                    }
                }

                // VFS Cache direkt über die rclone VFS Refresh API aktualisieren
                RefreshVfsCacheAsync(fullPath, drive);
            }
            catch (Exception ex)
            {
                // RefreshVfsCacheAsync catches its own exceptions, so this handler only covers the
                // filtering and bookkeeping above.
                DebugLogger.LogException(ex, "OnOfficeFileChanged");
            }
        }

        /// <summary>
        /// Ruft rclone VFS Refresh API auf um Cache zu invalidieren.
        /// 
        /// Endpunkt: /vfs/refresh
        /// Parameter:
        ///   - dir: Relativer Pfad zum Verzeichnis
        ///   - recursive: false
        /// </summary>
        private async Task RefreshVfsCacheAsync(string fullPath, MountedDrive drive)
        {
            try
            {
                // Warte kurz damit Datei bereit ist
                await Task.Delay(800);

                // The 800 ms wait comes first; if Stop ran in the meantime, no request is sent.
                if (!_isRunning)
                    return;

                // Ermittle relativen Pfad
                // Z:\Ordner\Unterordner\file.xlsm
                // -> Ordner\Unterordner\file.xlsm
                
                // Überspringe "Z:\\"
                var relativePath = fullPath.Length > 3 ? fullPath.Substring(3) : "";

                // The substring above drops the first three characters, the drive root such as
                // 'Z:\', and a path of three or fewer characters gives an empty relative path;
                // only the folder part is kept.
                var dir = Path.GetDirectoryName(relativePath) ?? "";
                
                // Normalisiere: "Ordner\Unterordner" -> "/Ordner/Unterordner"
                dir = dir.Replace("\\", "/");
                // For example, 'Z:\Ordner\Sub\file.xlsm' becomes 'Ordner\Sub\file.xlsm', then
                // 'Ordner\Sub', then '/Ordner/Sub'. A file directly in 'Z:\' yields '' and is sent
                // as '/'.
                if (string.IsNullOrEmpty(dir))
                {
                    dir = "/";
                }
                else if (!dir.StartsWith("/"))
                {
                    dir = "/" + dir;
                }

                // RC Parameter
                var port = drive.RcPort;
                // Each drive has its own rclone rc port on localhost, taken from its MountedDrive.
                var refreshUrl = $"http://localhost:{port}/vfs/refresh";
                
                // The JSON is built by hand, with recursive sent as the string "false"; EscapeJson
                // escapes only backslashes and quotes in the folder path.
                var json = $"{{\"dir\":\"{EscapeJson(dir)}\",\"recursive\":\"false\"}}";
                
                DebugLogger.LogRequest("POST", refreshUrl, json);
                
                var sw = Stopwatch.StartNew();
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Uses the shared client with its 5 second timeout; a timeout surfaces as
                // TaskCanceledException and is logged below.
                var response = await _httpClient.PostAsync(refreshUrl, content);
                var respBody = await response.Content.ReadAsStringAsync();
                sw.Stop();
                
                DebugLogger.LogResponse("POST", refreshUrl, (int)response.StatusCode, respBody, sw.ElapsedMilliseconds);
                
                // Only a success goes to the user log; failures appear just in the debug request
                // and response log.
                if (response.IsSuccessStatusCode)
                {
                    var fileName = Path.GetFileName(fullPath);
                    AppLogger.Log($"[OfficeWatcher] Sync: {fileName} ({drive.DriveLetter}:)");
                }
            }
            catch (HttpRequestException hex)
            {
                DebugLogger.Log($"VFS Refresh HttpException: {hex.Message}");
            }
            catch (TaskCanceledException)
            {
                DebugLogger.Log("VFS Refresh Timeout");
            }
            catch (Exception ex)
            {
                DebugLogger.LogException(ex, "RefreshVfsCacheAsync");
            }
        }

        /// <summary>
        /// Komplette Invalidation des gesamten VFS Caches (sparsam verwenden).
        /// </summary>
        public async Task RefreshDriveAsync(string driveLetter)
        {
            MountedDrive? drive;
            lock (_lock)
            {
                // Looked up under _lock with the drive letter compared ignoring case; an unknown
                // letter, or a service that was never started, returns without a request.
                drive = _mountedDrives?.FirstOrDefault(d => d.DriveLetter.Equals(driveLetter, StringComparison.OrdinalIgnoreCase));
            }
            if (drive == null)
                return;

            DebugLogger.Log($"RefreshDriveAsync: {driveLetter}");

            try
            {
                var port = drive.RcPort;
                var refreshUrl = $"http://localhost:{port}/vfs/refresh";
                
                // Asks for a recursive refresh starting at the drive root '/', covering the whole
                // drive.
                var json = "{\"dir\":\"/\",\"recursive\":\"true\"}";
                
                DebugLogger.LogRequest("POST", refreshUrl, json);
                
                var sw = Stopwatch.StartNew();
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(refreshUrl, content);
                var respBody = await response.Content.ReadAsStringAsync();
                sw.Stop();
                
                DebugLogger.LogResponse("POST", refreshUrl, (int)response.StatusCode, respBody, sw.ElapsedMilliseconds);
                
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

        // =====================================================================
        // HELPERS
        // =====================================================================

        private static string EscapeJson(string s)
        {
            // Backslashes are escaped first so that the backslashes added for quotes aren't
            // doubled; other characters pass through unchanged.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // =====================================================================
        // CLEANUP
        // =====================================================================

        public void Dispose()
        {
            // Stop returns at once when not running, so Dispose works whether or not Start was
            // called; the HTTP client is disposed after it.
            Stop();
            _httpClient?.Dispose();
        }
    }
}
