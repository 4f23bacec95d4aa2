/*
 * Polls a server health endpoint every 30 seconds with Basic credentials and turns the results
 * into connection state and status callbacks. Each check ends in OnPingSuccess or OnPingFailure.
 * Three failures in a row flip the service to disconnected and invoke the disconnect action. The
 * next success after that starts a background reconnect through the supplied async delegate, and
 * timer checks return without pinging while that reconnect runs. Start and Stop pause or resume
 * the timer without resetting any state, and Dispose releases the timer and the HTTP client.
 */
namespace SyvoNia.Services;

using System.Net.Http.Headers;
using System.Text;
using System.Threading;

/// <summary>
/// Proaktiver Heartbeat-Service der die Server-Verbindung überwacht.
/// Trennt WebDAV-Laufwerke automatisch bei Verbindungsverlust.
/// </summary>
public class HeartbeatService : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private readonly string _serverUrl;
    private readonly string _username;
    private readonly string _password;
    private readonly HttpClient _http;
    private readonly Action<HeartbeatStatus> _statusCallback;
    private readonly Action _onDisconnect;
    private readonly Func<Task> _onReconnect;

    private const int HEARTBEAT_INTERVAL_MS = 30_000; // 30 Sekunden
    private const int FAILURE_THRESHOLD = 3;           // 3 Fehler = Verbindung weg
    private const int PING_TIMEOUT_MS = 10_000;        // 10s Timeout

    /// <summary>
    /// Reset to 0 by any success; compared against FAILURE_THRESHOLD to decide when drives are
    /// disconnected.
    /// </summary>
    private int _consecutiveFailures = 0;
    private bool _isConnected = true;
    /// <summary>
    /// Set for the whole duration of a reconnect; it makes both TryReconnectAsync and the timer's
    /// health check return early.
    /// </summary>
    private bool _isReconnecting = false;
    private DateTime _lastSuccessfulPing = DateTime.Now;

    public bool IsConnected => _isConnected;
    public DateTime LastSuccessfulPing => _lastSuccessfulPing;
    public int ConsecutiveFailures => _consecutiveFailures;

    public HeartbeatService(string serverUrl, string username, string password,
        Action<HeartbeatStatus> statusCallback, Action onDisconnect, Func<Task> onReconnect)
    {
        _serverUrl = serverUrl;
        _username = username;
        _password = password;
        _statusCallback = statusCallback;
        _onDisconnect = onDisconnect;
        _onReconnect = onReconnect;

        // When the 10 s timeout expires, the request ends in TaskCanceledException, which
        // CheckConnectionAsync reports as "Timeout".
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromMilliseconds(PING_TIMEOUT_MS)
        };
        // The header value is the Base64 encoding of the UTF-8 bytes of "username:password", sent
        // with every request from this client.
        var credentials = Encoding.UTF8.GetBytes($"{username}:{password}");
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(credentials));

        AppLogger.Log("[Heartbeat] Service gestartet");
        DebugLogger.Log($"[Heartbeat] Init - Server: {serverUrl}, Interval: {HEARTBEAT_INTERVAL_MS}ms, Threshold: {FAILURE_THRESHOLD}");

        // Both the first due time and the period are 30 s, so the first check runs 30 s after
        // construction; with failures at 30, 60 and 90 s, the disconnect fires on the third check.
        _timer = new System.Threading.Timer(async _ => await CheckConnectionAsync(),
            null, HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
    }

    private async Task CheckConnectionAsync()
    {
        // Skips the ping while a reconnect is in progress, so a failing ping cannot count against
        // the reconnect or trigger another one.
        if (_isReconnecting) return;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var response = await _http.GetAsync($"{_serverUrl}/api/health");
            sw.Stop();

            if (response.IsSuccessStatusCode)
            {
                OnPingSuccess(sw.ElapsedMilliseconds);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // 401 bedeutet Server ist erreichbar aber Auth fehlgeschlagen - hier trotzdem als Erfolg werten
                // da die Verbindung zum Server funktioniert
                DebugLogger.Log("[Heartbeat] Auth-Fehler (401) - Verbindung OK aber Credentials ungültig");
                // Because a 401 counts as success, wrong credentials alone never cause the drives
                // to be disconnected.
                OnPingSuccess(sw.ElapsedMilliseconds);
            }
            else
            {
                OnPingFailure($"HTTP {(int)response.StatusCode}");
            }
        }
        catch (TaskCanceledException)
        {
            OnPingFailure("Timeout");
        }
        catch (HttpRequestException ex)
        {
            OnPingFailure(ex.Message);
        }
        catch (Exception ex)
        {
            OnPingFailure(ex.Message);
            DebugLogger.LogException(ex, "Heartbeat.CheckConnection");
        }
    }

    private void OnPingSuccess(long responseTimeMs)
    {
        // Captured before the state is reset, so only the first success after a disconnect starts
        // a reconnect.
        var wasDisconnected = !_isConnected;
        _consecutiveFailures = 0;
        _isConnected = true;
        _lastSuccessfulPing = DateTime.Now;

        DebugLogger.Log($"[Heartbeat] OK ({responseTimeMs}ms)");

        _statusCallback?.Invoke(new HeartbeatStatus
        {
            IsConnected = true,
            ResponseTimeMs = responseTimeMs,
            Message = $"Verbunden ({responseTimeMs}ms)"
        });

        // Wenn wir vorher disconnected waren, versuche Drives wiederzuverbinden
        if (wasDisconnected)
        {
            AppLogger.Log("[Heartbeat] Server wieder erreichbar - starte Reconnect");
            // The reconnect is started without awaiting it, so the timer callback returns right
            // away while the reconnect runs on.
            _ = TryReconnectAsync();
        }
    }

    private void OnPingFailure(string reason)
    {
        _consecutiveFailures++;

        DebugLogger.Log($"[Heartbeat] FEHLER #{_consecutiveFailures}: {reason}");
        AppLogger.Log($"[Heartbeat] Verbindungsfehler ({_consecutiveFailures}/{FAILURE_THRESHOLD}): {reason}");

        _statusCallback?.Invoke(new HeartbeatStatus
        {
            IsConnected = _consecutiveFailures < FAILURE_THRESHOLD,
            ConsecutiveFailures = _consecutiveFailures,
            Message = $"Fehler: {reason} ({_consecutiveFailures}/{FAILURE_THRESHOLD})"
        });

        // Nach 3 Fehlern: Drives trennen
        if (_consecutiveFailures >= FAILURE_THRESHOLD && _isConnected)
        {
            _isConnected = false;
            AppLogger.Log("[Heartbeat] Server nicht erreichbar - trenne Laufwerke");

            _statusCallback?.Invoke(new HeartbeatStatus
            {
                IsConnected = false,
                Message = "Server nicht erreichbar - Laufwerke werden getrennt"
            });

            _onDisconnect?.Invoke();
        }
    }

    private async Task TryReconnectAsync()
    {
        if (_isReconnecting) return;
        // The flag is not changed atomically; the guard relies on this method being started only
        // from OnPingSuccess.
        _isReconnecting = true;

        try
        {
            _statusCallback?.Invoke(new HeartbeatStatus
            {
                IsConnected = false,
                IsReconnecting = true,
                Message = "Verbinde neu..."
            });

            await _onReconnect();

            _statusCallback?.Invoke(new HeartbeatStatus
            {
                IsConnected = true,
                Message = "Verbindung wiederhergestellt"
            });
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Heartbeat] Reconnect fehlgeschlagen: " + ex.Message);
            DebugLogger.LogException(ex, "Heartbeat.TryReconnect");
            // Weiter als getrennt führen, damit der nächste erfolgreiche Ping erneut verbindet
            _isConnected = false;

            _statusCallback?.Invoke(new HeartbeatStatus
            {
                IsConnected = false,
                Message = "Reconnect fehlgeschlagen: " + ex.Message
            });
        }
        finally
        {
            _isReconnecting = false;
        }
    }

    /// <summary>
    /// Manueller Ping zur Verbindungsprüfung (für den "Testen"-Button).
    /// </summary>
    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            using var response = await _http.GetAsync($"{_serverUrl}/api/health");
            // Uses the same criterion as the timer check, including treating 401 as reachable, but
            // it leaves the failure count and callbacks untouched.
            return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
        }
        catch
        {
            return false;
        }
    }

    public void Stop()
    {
        // Stopping only suspends the timer; the failure count and connection state keep their
        // values until Start resumes the checks.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        AppLogger.Log("[Heartbeat] Service gestoppt");
    }

    public void Start()
    {
        _timer?.Change(HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
        AppLogger.Log("[Heartbeat] Service gestartet");
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http?.Dispose();
    }
}

/// <summary>
/// Status-Info vom Heartbeat-Service.
/// </summary>
public class HeartbeatStatus
{
    /// <summary>
    /// Only success reports fill ResponseTimeMs and only failure reports fill ConsecutiveFailures;
    /// the other reports leave them at 0.
    /// </summary>
    public bool IsConnected { get; set; }
    public bool IsReconnecting { get; set; }
    public long ResponseTimeMs { get; set; }
    public int ConsecutiveFailures { get; set; }
    public string Message { get; set; } = "";
}
