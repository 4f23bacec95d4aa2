/*
 * Wraps one HttpClient bound to a single server base URL and turns every HTTP exchange into a
 * result value instead of an exception. The constructor fixes the base URL, a 15-second timeout
 * and the device-ID header. SetCredentials adds Basic auth to those same default headers, so every
 * request sent afterwards carries it. Most methods log through DebugLogger and return null, false
 * or an empty list on failure. The generic GetAsync<T> builds on the string GetAsync, and
 * ExistsAsync gives a three-way answer from a WebDAV PROPFIND.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using SyvoNia.Models;

namespace SyvoNia.Services;

/// <summary>
/// HTTP-Client für die SyvoNia API.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// One client per ApiClient instance, whose default headers (device ID, Authorization) apply to
    /// every request sent through it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ApiClient(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        
        DebugLogger.Log($"ApiClient erstellt: {_baseUrl}");
        
        // Bei internen URLs (IP/lokale Domain) SSL-Zertifikat-Fehler ignorieren
        var handler = new HttpClientHandler();
        if (IsInternalUrl(baseUrl))
        {
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            DebugLogger.Log("  SSL-Bypass aktiviert (interne URL)");
        }
        
        // The timeout applies to every call; when it expires an exception is thrown, and each
        // method catches it and returns its failure value.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        
        // Device-ID für Remote-Löschung erkennen
        _http.DefaultRequestHeaders.Add("X-Device-ID", DeviceIdService.GetDeviceId());
        DebugLogger.Log($"  Device-ID: {DeviceIdService.GetDeviceId()}");
    }

    /// <summary>
    /// Setzt Basic Auth Credentials.
    /// </summary>
    public void SetCredentials(string username, string password)
    {
        // Basic auth sends "username:password" as UTF-8 bytes in Base64, e.g. "user:pw" becomes
        // "dXNlcjpwdw==".
        var credentials = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{username}:{password}"));
        // Replaces any earlier Authorization header on this instance, so later calls use the new
        // credentials; calls made before this run without one.
        _http.DefaultRequestHeaders.Authorization = 
            new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        
        DebugLogger.Log($"Credentials gesetzt für: {username}");
    }

    /// <summary>
    /// Holt alle verfügbaren Shares.
    /// </summary>
    public async Task<List<ShareInfo>?> GetSharesAsync()
    {
        var url = $"{_baseUrl}/api/shares";
        DebugLogger.LogRequest("GET", url);
        
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // A non-success status does not throw here, so the body is read either way and can be
            // logged below.
            var response = await _http.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            sw.Stop();
            
            DebugLogger.LogResponse("GET", url, (int)response.StatusCode, content, sw.ElapsedMilliseconds);
            
            if (!response.IsSuccessStatusCode)
            {
                DebugLogger.Log($"  FEHLER: HTTP {(int)response.StatusCode}");
                // Callers receive null both for an HTTP error and for an exception, and cannot
                // tell the two apart.
                return null;
            }
            
            // Case-insensitive matching lets camelCase JSON fill PascalCase properties; malformed
            // JSON throws into the catch below and also yields null.
            var shares = JsonSerializer.Deserialize<List<ShareInfo>>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            
            DebugLogger.Log($"  Parsed: {shares?.Count ?? 0} Shares");
            return shares;
        }
        catch (Exception ex)
        {
            sw.Stop();
            DebugLogger.LogException(ex, $"GetSharesAsync ({sw.ElapsedMilliseconds}ms)");
            return null;
        }
    }

    /// <summary>
    /// Generischer GET-Request.
    /// </summary>
    public async Task<string?> GetAsync(string endpoint)
    {
        // Leading slashes are trimmed from the endpoint, so "api/x" and "/api/x" both produce base
        // + "/api/x".
        var url = $"{_baseUrl}/{endpoint.TrimStart('/')}";
        DebugLogger.LogRequest("GET", url);
        
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var response = await _http.GetAsync(url);
            var content = await response.Content.ReadAsStringAsync();
            sw.Stop();
            
            DebugLogger.LogResponse("GET", url, (int)response.StatusCode, content, sw.ElapsedMilliseconds);
            
            // Null stands for a non-success status as well as for a caught exception.
            return response.IsSuccessStatusCode ? content : null;
        }
        catch (Exception ex)
        {
            sw.Stop();
            DebugLogger.LogException(ex, $"GetAsync {endpoint} ({sw.ElapsedMilliseconds}ms)");
            return null;
        }
    }

    /// <summary>
    /// Generischer GET-Request mit JSON-Parsing.
    /// </summary>
    public async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        // A null from the string overload (HTTP error or exception) stops here, before any
        // deserialization is attempted.
        var content = await GetAsync(endpoint);
        if (content == null) return null;
        
        try
        {
            // A body holding the JSON literal null deserializes to null without throwing, yet the
            // success line below is still logged.
            var result = JsonSerializer.Deserialize<T>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            DebugLogger.Log($"GetAsync<{typeof(T).Name}>: Deserialisiert");
            return result;
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, $"GetAsync<{typeof(T).Name}> Deserialisierung");
            return null;
        }
    }

    /// <summary>
    /// Generischer POST-Request.
    /// </summary>
    public async Task<bool> PostAsync(string endpoint, object? body = null)
    {
        var url = $"{_baseUrl}/{endpoint.TrimStart('/')}";
        // Without a body, the text {} is sent instead of an empty payload.
        var json = body != null ? JsonSerializer.Serialize(body) : "{}";
        
        DebugLogger.LogRequest("POST", url, json);
        
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(url, content);
            var responseContent = await response.Content.ReadAsStringAsync();
            sw.Stop();
            
            DebugLogger.LogResponse("POST", url, (int)response.StatusCode, responseContent, sw.ElapsedMilliseconds);
            
            // Only the status code decides the result; the response body is logged and then
            // discarded.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            sw.Stop();
            DebugLogger.LogException(ex, $"PostAsync {endpoint} ({sw.ElapsedMilliseconds}ms)");
            return false;
        }
    }

    /// <summary>
    /// Holt die konfigurierten Tunnel (mit WebDAV-Base-URL) vom Server.
    /// Liefert eine leere Liste, wenn der Endpoint nicht verfügbar ist (Altbetrieb).
    /// </summary>
    public async Task<List<TunnelInfo>> GetTunnelsAsync()
    {
        try
        {
            // Unlike GetSharesAsync, this call writes no request or response log, and every
            // failure collapses to an empty list, so callers can iterate without a null check.
            using var resp = await _http.GetAsync(_baseUrl + "/api/tunnels");
            if (!resp.IsSuccessStatusCode) return new List<TunnelInfo>();
            var json = await resp.Content.ReadAsStringAsync();
            // The ?? covers a body that is the JSON literal null.
            return JsonSerializer.Deserialize<List<TunnelInfo>>(
                       json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new List<TunnelInfo>();
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "GetTunnelsAsync");
            return new List<TunnelInfo>();
        }
    }

    /// <summary>
    /// Lädt das Icon eines Tunnels vom Server. Liefert null wenn nicht vorhanden
    /// oder Fehler (der Client nimmt dann seinen lokalen Fallback).
    /// </summary>
    public async Task<byte[]?> GetTunnelIconAsync(string name)
    {
        try
        {
            // Escaping keeps the tunnel name a single path segment, e.g. "a b" becomes "a%20b" and
            // a slash becomes "%2F".
            using var resp = await _http.GetAsync(
                _baseUrl + "/api/tunnels/" + Uri.EscapeDataString(name) + "/icon");
            // Exceptions here are swallowed without any log entry.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Holt die vom Admin zentral gepflegten Client-Einstellungen
    /// (Cache, Polling, Mount-Timeout). null bei Fehler/Altbetrieb.
    /// </summary>
    public async Task<ClientSettings?> GetClientSettingsAsync()
    {
        try
        {
            using var resp = await _http.GetAsync(_baseUrl + "/api/client-config");
            if (!resp.IsSuccessStatusCode)
            {
                DebugLogger.Log($"client-config: HTTP {(int)resp.StatusCode}");
                return null;
            }
            var json = await resp.Content.ReadAsStringAsync();
            // Values arrive unchecked; ClientSettings.FromServer is where invalid formats and
            // out-of-range numbers are replaced with defaults.
            return JsonSerializer.Deserialize<ClientSettings>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "GetClientSettingsAsync");
            return null;
        }
    }

    /// <summary>
    /// Prüft per WebDAV PROPFIND, ob ein konkreter Pfad existiert.
    /// true/false sind verlässliche Ergebnisse des Servers; null bei Fehler
    /// (offline o.ä.) oder unklarem Status.
    /// </summary>
    public async Task<bool?> ExistsAsync(string share, string relativePath)
    {
        // Splits on '/', drops empty segments and escapes each one, so "/Docs//a b.txt" becomes
        // "Docs/a%20b.txt". An empty path leaves the URL ending in "/", which addresses the share
        // root.
        var encoded = string.Join("/", relativePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(Uri.EscapeDataString));
        var url = $"{_baseUrl}/webdav/{Uri.EscapeDataString(share)}/{encoded}";
        try
        {
            using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), url);
            // Depth 0 asks only about the resource itself, not its children.
            req.Headers.Add("Depth", "0");
            using var resp = await _http.SendAsync(req);
            var code = (int)resp.StatusCode;
            DebugLogger.Log($"PROPFIND {url} => {code}");
            // 207 Multi-Status is the normal WebDAV answer to PROPFIND; 200 is accepted as well.
            if (code == 207 || code == 200) return true;   // existiert
            if (code == 404) return false;                 // nachweislich weg
            // Statuses such as 401, 403 or 5xx say nothing reliable about existence, so they give
            // null rather than false.
            return null;                                   // 403/5xx = unsicher
        }
        catch (Exception ex)
        {
            DebugLogger.LogException(ex, "ExistsAsync " + url);
            return null;
        }
    }

    /// <summary>
    /// Prüft ob eine URL zu einer internen/lokalen Adresse gehört.
    /// </summary>
    internal static bool IsInternalUrl(string url)
    {
        try
        {
            // Relative or malformed strings make the Uri constructor throw, and the catch below
            // returns false for them.
            var uri = new Uri(url);
            var host = uri.Host;
            
            // IP-Adressen
            if (System.Net.IPAddress.TryParse(host, out var ip))
            {
                // Only a host that parses as an IP address reaches the byte checks; names fall
                // through to the suffix tests below.
                var bytes = ip.GetAddressBytes();
                // 10.x.x.x
                if (bytes[0] == 10) return true;
                // 172.16.x.x - 172.31.x.x
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
                // 192.168.x.x
                if (bytes[0] == 192 && bytes[1] == 168) return true;
                // 127.x.x.x
                if (bytes[0] == 127) return true;
            }
            
            // Lokale Domains
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            // The leading dot is required, so "nas.local" matches but a host named just "local"
            // does not.
            if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)) return true;
            
            // Public addresses and every other host name land here.
            return false;
        }
        catch
        {
            return false;
        }
    }
}
