/*
 * Collects debug log lines from any thread into a concurrent queue and writes them in batches to a
 * file in the app directory, but only while debug mode is on. Each public log method checks the
 * enabled flag, formats one timestamped entry and enqueues it. A 500 ms timer, and the shutdown
 * path, drain the queue into a single StreamWriter under one lock. SetEnabled(true) must run
 * before anything is written: it opens the writer, starts the timer and queues a session header.
 * Turning the mode off queues a footer, flushes synchronously and closes the file, and ClearLog
 * switches the mode off and back on around deleting the file.
 */
namespace SyvoNia.Services;

using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;

/// <summary>
/// Debug-Logger für SyvoNia - deaktiviert per Default.
/// Loggt HTTP-Requests, Dateioperationen, Rclone, Fehler, etc.
/// </summary>
public static class DebugLogger
{
    /// <summary>
    /// Guards the writer, the enabled flag and the timer state, so the timer's flush never overlaps
    /// opening, closing or replacing the writer.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Callers only enqueue here and never touch the file; entries wait until the next flush drains
    /// them in FIFO order.
    /// </summary>
    private static readonly ConcurrentQueue<string> _logQueue = new();
    private static readonly System.Timers.Timer _flushTimer;
    private static StreamWriter? _writer = null;
    private static bool _isEnabled = false;
    /// <summary>
    /// Set when a session opens and subtracted from the current time when it closes to report the
    /// session length.
    /// </summary>
    private static DateTime _sessionStart;

    /// <summary>Ist der Debug-Modus aktiv?</summary>
    public static bool IsEnabled => _isEnabled;

    /// <summary>Pfad zur Debug-Log-Datei</summary>
    public static string DebugLogPath => Path.Combine(AppConfig.AppDir, "debug.log");

    /// <summary>Pfad zur Rclone-Debug-Log-Datei</summary>
    public static string RcloneLogPath => Path.Combine(AppConfig.AppDir, "rclone-debug.log");

    /// <summary>
    /// The timer is created here but not started, so nothing is flushed until SetEnabled(true)
    /// starts it.
    /// </summary>
    static DebugLogger()
    {
        // The flush runs every 500 ms on a thread-pool thread under the lock; writes from callers
        // only ever touch the concurrent queue.
        _flushTimer = new System.Timers.Timer(500);
        _flushTimer.Elapsed += (s, e) => FlushQueue();
        _flushTimer.AutoReset = true;
    }

    /// <summary>
    /// Aktiviert/Deaktiviert den Debug-Modus.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        lock (_lock)
        {
            // Repeating the current state is a no-op, so a second enable never opens a second
            // writer on the same file.
            if (enabled == _isEnabled) return;

            if (enabled)
            {
                try
                {
                    _sessionStart = DateTime.Now;

                    // Alte Datei löschen wenn > 50 MB
                    if (File.Exists(DebugLogPath) && new FileInfo(DebugLogPath).Length > 50 * 1024 * 1024)
                    {
                        File.Delete(DebugLogPath);
                    }

                    // AutoFlush is off, so lines reach the disk only when FlushQueue calls Flush,
                    // which batches each drain into one write.
                    _writer = new StreamWriter(DebugLogPath, append: true, Encoding.UTF8)
                    {
                        AutoFlush = false
                    };
                    // The flag is set before the header lines are queued and before AppLogger is
                    // called; if anything here throws, the catch turns it back off.
                    _isEnabled = true;
                    _flushTimer.Start();
                    LogRaw("═══════════════════════════════════════════════════════════════════");
                    LogRaw($"DEBUG SESSION GESTARTET: {_sessionStart:yyyy-MM-dd HH:mm:ss}");
                    LogRaw($"Version: {UpdateService.CurrentVersion}");
                    LogRaw($"OS: {Environment.OSVersion}");
                    LogRaw($"User: {Environment.UserName}");
                    LogRaw($"Machine: {Environment.MachineName}");
                    LogRaw("═══════════════════════════════════════════════════════════════════");
                    AppLogger.Log("Debug-Modus AKTIVIERT");
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"Debug-Modus Fehler: {ex.Message}");
                    _isEnabled = false;
                }
            }
            else
            {
                // Clearing the flag first stops the public log methods from queueing more entries
                // while the session closes.
                _isEnabled = false;
                _flushTimer.Stop();
                // LogRaw is used because it skips the enabled check, which is already false at
                // this point.
                LogRaw("═══════════════════════════════════════════════════════════════════");
                LogRaw($"DEBUG SESSION BEENDET: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                LogRaw($"Dauer: {DateTime.Now - _sessionStart}");
                LogRaw("═══════════════════════════════════════════════════════════════════");
                // The flush runs on this thread before the writer is disposed; it re-enters the
                // lock this thread already holds, so queued entries reach the file before it
                // closes.
                FlushQueue();
                _writer?.Dispose();
                _writer = null;
                AppLogger.Log("Debug-Modus DEAKTIVIERT");
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Logging-Methoden
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Allgemeine Debug-Log-Nachricht.
    /// </summary>
    public static void Log(string message,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string filePath = "",
        [CallerLineNumber] int lineNumber = 0)
    {
        // Checking the flag first skips the formatting work entirely while debug mode is off.
        if (!_isEnabled) return;

        var fileName = Path.GetFileNameWithoutExtension(filePath);
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        var logLine = $"[{timestamp}] [{fileName}.{memberName}:{lineNumber}] {message}";
        _logQueue.Enqueue(logLine);
    }

    /// <summary>
    /// HTTP-Request loggen.
    /// </summary>
    public static void LogRequest(string method, string url, string? body = null)
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        sb.AppendLine($">>> HTTP {method} {url}");
        if (!string.IsNullOrEmpty(body))
        {
            // Request bodies are cut to 1000 characters and put on one line by TruncateForLog.
            sb.AppendLine($"    Body: {TruncateForLog(body, 1000)}");
        }
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {sb}");
    }

    /// <summary>
    /// HTTP-Response loggen.
    /// </summary>
    public static void LogResponse(string method, string url, int statusCode, string? body = null, long? elapsedMs = null)
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        sb.Append($"<<< HTTP {statusCode} {method} {url}");
        // With elapsedMs 120 the line reads "<<< HTTP 404 GET url (120ms)"; without a value the
        // suffix is omitted.
        if (elapsedMs.HasValue) sb.Append($" ({elapsedMs}ms)");
        sb.AppendLine();
        if (!string.IsNullOrEmpty(body))
        {
            // Response bodies get a larger limit of 2000 characters than request bodies.
            sb.AppendLine($"    Response: {TruncateForLog(body, 2000)}");
        }
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {sb}");
    }

    /// <summary>
    /// Dateioperation loggen.
    /// </summary>
    public static void LogFileOp(string operation, string path, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[FILE] {operation}: {path}";
        if (!string.IsNullOrEmpty(details)) msg += $" | {details}";
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {msg}");
    }

    /// <summary>
    /// Rclone-Operation loggen.
    /// </summary>
    public static void LogRclone(string operation, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[RCLONE] {operation}";
        if (!string.IsNullOrEmpty(details)) msg += $": {details}";
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {msg}");
    }

    /// <summary>
    /// UI-Aktion loggen.
    /// </summary>
    public static void LogUI(string action, string? details = null)
    {
        if (!_isEnabled) return;

        var msg = $"[UI] {action}";
        if (!string.IsNullOrEmpty(details)) msg += $": {details}";
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {msg}");
    }

    /// <summary>
    /// Exception mit Stacktrace loggen.
    /// </summary>
    public static void LogException(Exception ex, string context = "")
    {
        if (!_isEnabled) return;

        var sb = new StringBuilder();
        // An empty context drops the prefix, giving "[EXCEPTION] IOException: msg"; with context
        // "Sync" it becomes "[EXCEPTION] Sync: IOException: msg".
        sb.AppendLine($"[EXCEPTION] {(string.IsNullOrEmpty(context) ? "" : context + ": ")}{ex.GetType().Name}: {ex.Message}");
        sb.AppendLine($"    StackTrace: {ex.StackTrace}");
        if (ex.InnerException != null)
        {
            // Only the inner exception's message is recorded, not its stack trace or any deeper
            // inner exceptions.
            sb.AppendLine($"    Inner: {ex.InnerException.Message}");
        }
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {sb}");
    }

    /// <summary>
    /// Search-Operation loggen.
    /// </summary>
    public static void LogSearch(string action, string? query = null, int? resultCount = null)
    {
        if (!_isEnabled) return;

        var msg = $"[SEARCH] {action}";
        if (!string.IsNullOrEmpty(query)) msg += $" Query=\"{query}\"";
        // A result count of 0 is still written, because only a missing value is skipped.
        if (resultCount.HasValue) msg += $" Results={resultCount}";
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        _logQueue.Enqueue($"[{timestamp}] {msg}");
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Interne Methoden
    // ══════════════════════════════════════════════════════════════════════════

    private static void LogRaw(string message)
    {
        // Bypasses the enabled check and the timestamp; it is used for the session banners,
        // including the closing ones queued after the flag is cleared.
        _logQueue.Enqueue(message);
    }

    /// <summary>
    /// Called by the timer and by SetEnabled; the lock keeps the timer from writing while
    /// SetEnabled or ClearLog flushes, disposes or replaces the writer. Write errors are swallowed
    /// so logging never throws into the app.
    /// </summary>
    private static void FlushQueue()
    {
        lock (_lock)
        {
            // With no open writer, entries stay queued rather than being discarded.
            if (_writer == null) return;

            try
            {
                // Each entry is removed before it is written, so an entry whose write throws is
                // not retried.
                while (_logQueue.TryDequeue(out var msg))
                {
                    _writer.WriteLine(msg);
                }
                _writer.Flush();
            }
            catch { }
        }
    }

    private static string TruncateForLog(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // CRLF is replaced before LF so a Windows line break becomes one space rather than two; a
        // lone CR is left as is.
        text = text.Replace("\r\n", " ").Replace("\n", " ");
        // For a 2500-character body and a limit of 2000, the result is the first 2000 characters
        // followed by "... (2500 chars total)".
        return text.Length <= maxLength ? text : text[..maxLength] + $"... ({text.Length} chars total)";
    }

    /// <summary>
    /// Log-Dateigröße abfragen.
    /// </summary>
    public static long GetLogSize()
    {
        // Reports only what has been flushed to disk, and returns 0 when the file is missing or
        // cannot be read.
        try
        {
            if (File.Exists(DebugLogPath))
                return new FileInfo(DebugLogPath).Length;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Log-Datei löschen.
    /// </summary>
    public static void ClearLog()
    {
        // The lock is held across the whole disable, delete and re-enable sequence, so the timer
        // cannot flush in between; the nested SetEnabled calls re-enter it on the same thread.
        lock (_lock)
        {
            var wasEnabled = _isEnabled;
            // Disabling first flushes and closes the writer so the file is no longer held open
            // when it is deleted.
            if (wasEnabled) SetEnabled(false);

            try
            {
                if (File.Exists(DebugLogPath))
                    File.Delete(DebugLogPath);
            }
            catch { }

            // Re-enabling opens a fresh file and writes a new session header; when the mode was
            // off, only the file is removed.
            if (wasEnabled) SetEnabled(true);
        }
    }
}
