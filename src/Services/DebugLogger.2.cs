/*
 * Collects debug lines from any thread in a concurrent queue and writes them to a log file in
 * batches. A batch is written every 500 ms by a timer and once more when logging is switched off.
 * The public log methods build a timestamped line and only enqueue it, or drop it when debug mode
 * is off, so callers never wait on file access. SetEnabled opens or closes the writer, adds
 * session header and footer lines, and starts or stops the timer. FlushQueue and ClearLog take the
 * same lock, so the writer is never replaced while a batch is being written.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;

namespace SyvoNia.Services;

/// <summary>
/// Umfassender Debug-Logger für SyvoNiaClient
/// Protokolliert alle HTTP-Requests, UI-Aktionen und Programmfluss
/// </summary>
public static class DebugLogger
{
    /// <summary>
    /// Guards _writer and the enabled switch; Monitor locks are re-entrant, which ClearLog relies
    /// on when it calls SetEnabled while holding this lock.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// The log methods enqueue without taking the lock; only FlushQueue dequeues.
    /// </summary>
    private static readonly ConcurrentQueue<string> _logQueue = new();
    private static readonly System.Timers.Timer _flushTimer = new(500); // Flush alle 500ms
    /// <summary>
    /// Null while debug mode is off; FlushQueue then returns, and any queued lines wait for the
    /// next session.
    /// </summary>
    private static StreamWriter? _writer;
    private static bool _isEnabled;
    private static DateTime _sessionStart;

    public static bool IsEnabled => _isEnabled;
    public static string DebugLogPath => Path.Combine(AppConfig.AppDir, "debug.log");
    public static string RcloneLogPath => Path.Combine(AppConfig.AppDir, "rclone-debug.log");

    static DebugLogger()
    {
        // The handler runs on a thread-pool thread, and AutoReset keeps it firing every interval
        // until Stop.
        _flushTimer.Elapsed += (_, _) => FlushQueue();
        _flushTimer.AutoReset = true;
    }

    /// <summary>
    /// Aktiviert oder deaktiviert den Debug-Modus
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            // Repeated calls with the same value do nothing, so each session gets exactly one
            // header and one footer.
            if (enabled == _isEnabled) return;

            if (enabled)
            {
                try
                {
                    _sessionStart = DateTime.Now;

                    // Log-Datei rotieren wenn zu groß (>50MB)
                    if (File.Exists(DebugLogPath))
                    {
                        var info = new FileInfo(DebugLogPath);
                        // Above 50 MB (52428800 bytes) the old file is deleted rather than kept,
                        // so the new session starts with an empty file.
                        if (info.Length > 50 * 1024 * 1024)
                        {
                            File.Delete(DebugLogPath);
                        }
                    }

                    // append: true keeps earlier sessions; AutoFlush is off because FlushQueue
                    // flushes once per batch.
                    _writer = new StreamWriter(DebugLogPath, append: true, Encoding.UTF8)
                    {
                        AutoFlush = false
                    };
                    // LogRaw ignores this flag, so the header lines below are queued the same way
                    // as other lines.
                    _isEnabled = true;
                    _flushTimer.Start();

                    LogRaw($"═══════════════════════════════════════════════════════════════════");
                    LogRaw($"DEBUG SESSION GESTARTET: {_sessionStart:yyyy-MM-dd HH:mm:ss}");
                    LogRaw($"Version: {UpdateService.CurrentVersion}");
                    LogRaw($"OS: {Environment.OSVersion}");
                    LogRaw($"User: {Environment.UserName}");
                    LogRaw($"Machine: {Environment.MachineName}");
                    LogRaw($"═══════════════════════════════════════════════════════════════════");

                    AppLogger.Log("Debug-Modus AKTIVIERT");
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"Debug-Modus Fehler: {ex.Message}");
                    // If opening the file fails, debug mode stays off.
                    _isEnabled = false;
                }
            }
            else
            {
                // Cleared first so the public log methods stop queuing before the footer lines are
                // added.
                _isEnabled = false;
                _flushTimer.Stop();

                LogRaw($"═══════════════════════════════════════════════════════════════════");
                LogRaw($"DEBUG SESSION BEENDET: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                LogRaw($"Dauer: {DateTime.Now - _sessionStart}");
                LogRaw($"═══════════════════════════════════════════════════════════════════");

                // Writes the footer and any remaining lines directly, since the timer is already
                // stopped; FlushQueue re-enters the lock held here.
                FlushQueue();
                _writer?.Dispose();
                _writer = null;

                AppLogger.Log("Debug-Modus DEAKTIVIERT");
            }
        }
    }

    /// <summary>
    /// Protokolliert eine allgemeine Nachricht
    /// </summary>
    public static void Log(string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        // The compiler fills in the caller attributes, so each line is prefixed with
        // [FileName.Member:Line] of the call site.
        if (!_isEnabled) return;

        var fileName = Path.GetFileNameWithoutExtension(filePath);
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var logLine = $"[{timestamp}] [{fileName}.{memberName}:{lineNumber}] {message}";
        _logQueue.Enqueue(logLine);
    }

    /// <summary>
    /// Protokolliert einen HTTP-Request
    /// </summary>
    public static void LogRequest(string method, string url, string? body = null)
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        sb.AppendLine($">>> HTTP {method} {url}");
        if (!string.IsNullOrEmpty(body))
        {
            // Request bodies are cut to 1000 characters, response bodies to 2000.
            sb.AppendLine($"    Body: {TruncateForLog(body, 1000)}");
        }
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {sb}");
    }

    /// <summary>
    /// Protokolliert eine HTTP-Response
    /// </summary>
    public static void LogResponse(string method, string url, int statusCode, string? body = null, long? elapsedMs = null)
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        sb.Append($"<<< HTTP {statusCode} {method} {url}");
        if (elapsedMs.HasValue) sb.Append($" ({elapsedMs}ms)");
        sb.AppendLine();
        if (!string.IsNullOrEmpty(body))
        {
            sb.AppendLine($"    Response: {TruncateForLog(body, 2000)}");
        }
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {sb}");
    }

    /// <summary>
    /// Protokolliert Datei-Operationen
    /// </summary>
    public static void LogFileOp(string operation, string path, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[FILE] {operation}: {path}";
        if (!string.IsNullOrEmpty(details)) msg += $" | {details}";
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
    }

    /// <summary>
    /// Protokolliert Rclone-Befehle
    /// </summary>
    public static void LogRclone(string operation, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[RCLONE] {operation}";
        if (!string.IsNullOrEmpty(details)) msg += $": {details}";
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
    }

    /// <summary>
    /// Protokolliert UI-Aktionen
    /// </summary>
    public static void LogUI(string action, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[UI] {action}";
        if (!string.IsNullOrEmpty(details)) msg += $": {details}";
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
    }

    /// <summary>
    /// Protokolliert Exceptions mit vollständigem Stacktrace
    /// </summary>
    public static void LogException(Exception ex, string? context = "")
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        // Only the message of the inner exception is kept, not its stack trace.
        sb.AppendLine($"[EXCEPTION] {(string.IsNullOrEmpty(context) ? "" : context + ": ")}{ex.GetType().Name}: {ex.Message}");
        sb.AppendLine($"    StackTrace: {ex.StackTrace}");
        if (ex.InnerException != null)
        {
            sb.AppendLine($"    Inner: {ex.InnerException.Message}");
        }
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {sb}");
    }

    /// <summary>
    /// Protokolliert Suchanfragen
    /// </summary>
    public static void LogSearch(string action, string? query = null, int? resultCount = null)
    {
        if (!_isEnabled) return;

        var msg = $"[SEARCH] {action}";
        if (!string.IsNullOrEmpty(query)) msg += $" Query=\"{query}\"";
        if (resultCount.HasValue) msg += $" Results={resultCount}";
        _logQueue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
    }

    private static void LogRaw(string message)
    {
        _logQueue.Enqueue(message);
    }

    private static void FlushQueue()
    {
        // The timer thread and SetEnabled can both flush; the lock keeps the timer from writing
        // while SetEnabled or ClearLog flushes, disposes or replaces the writer.
        lock (_lock)
        {
            // Returns with the lines still queued when no writer is open.
            if (_writer == null) return;

            try
            {
                // Drains everything queued so far in one pass, including lines added while it
                // runs.
                while (_logQueue.TryDequeue(out var line))
                {
                    _writer.WriteLine(line);
                }
                _writer.Flush();
            }
            catch { }
        }
    }

    private static string TruncateForLog(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";

        // Entferne Zeilenumbrüche für kompaktere Logs
        text = text.Replace("\r\n", " ").Replace("\n", " ");

        // Line breaks were turned into spaces so each body stays on one log line. For example, a
        // 2500-character response with limit 2000 keeps its first 2000 characters and appends "...
        // (2500 chars total)".
        if (text.Length <= maxLength) return text;
        return text[..maxLength] + $"... ({text.Length} chars total)";
    }

    /// <summary>
    /// Gibt die Größe der Debug-Log-Datei zurück
    /// </summary>
    public static long GetLogSize()
    {
        try
        {
            if (File.Exists(DebugLogPath))
            {
                return new FileInfo(DebugLogPath).Length;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Löscht die Debug-Log-Datei
    /// </summary>
    public static void ClearLog()
    {
        lock (_lock)
        {
            var wasEnabled = _isEnabled;
            // Closing the writer first releases the file so it can be deleted; re-enabling then
            // starts an empty file with a fresh header.
            if (wasEnabled) SetEnabled(false);

            try
            {
                if (File.Exists(DebugLogPath))
                {
                    File.Delete(DebugLogPath);
                }
            }
            catch { }

            if (wasEnabled) SetEnabled(true);
        }
    }
}
