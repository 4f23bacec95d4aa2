/*
 * Wraps one HttpClient bound to a server base URL and sends JSON GET and POST requests to it.
 * Every request, response, duration and exception is logged through DebugLogger. Each client
 * carries a device ID header from the start, and SetCredentials adds Basic authentication for all
 * later calls. Failures never reach the caller as exceptions: non-success status codes, network
 * errors, timeouts and invalid JSON all become null or false. The typed GetAsync builds on the
 * string GetAsync and only adds deserialization.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SyvoNia.Models;

namespace SyvoNia.Services;

/// <summary>
/// HTTP-Client für SyvoNia API mit vollständigem Logging
/// </summary>
public class ApiClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ApiClient(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        DebugLogger.Log($"ApiClient erstellt: {_baseUrl}");

        // Create HttpClientHandler with proper SSL settings
        var handler = new HttpClientHandler();

        // The 15-second timeout applies to each request; when it runs out HttpClient throws, and
        // the methods below catch and log that and return null or false.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // Device-ID Header für nicht authentifizierte Endpunkte
        _http.DefaultRequestHeaders.Add("X-Device-ID", SyvoNia.Services.DeviceIdService.GetDeviceId());
        DebugLogger.Log($"  Device-ID: {SyvoNia.Services.DeviceIdService.GetDeviceId()}");
    }

    public void SetCredentials(string username, string password)
    {
        // Basic scheme: the user name and password are joined by a colon and Base64-encoded from
        // UTF-8, so "a:b" becomes "YTpi".
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        // Replaces any earlier credentials on the shared default headers, so it affects every
        // later request from this client; HttpClient expects default headers to be set before
        // requests are in flight.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        DebugLogger.Log($"Credentials gesetzt für: {username}");
    }

    public async Task<List<ShareInfo>?> GetSharesAsync()
    {
        var url = $"{_baseUrl}/api/shares";
        DebugLogger.LogRequest("GET", url);

        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _http.GetAsync(url);
            // The body is read before the status check so error responses are logged in full too.
            var body = await response.Content.ReadAsStringAsync();
            sw.Stop();

            DebugLogger.LogResponse("GET", url, (int)response.StatusCode, body, sw.ElapsedMilliseconds);

            if (!response.IsSuccessStatusCode)
            {
                DebugLogger.Log($"  FEHLER: HTTP {(int)response.StatusCode}");
                // Callers cannot tell an HTTP error from a network error; both give null.
                return null;
            }

            // Case-insensitive matching lets camelCase JSON fill PascalCase properties; a literal
            // null body yields null, an empty array an empty list, and invalid JSON throws into
            // the catch below.
            var shares = JsonSerializer.Deserialize<List<ShareInfo>>(body, new JsonSerializerOptions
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
    /// Generischer GET-Request, der den Response-Body als String zurückgibt
    /// </summary>
    public async Task<string?> GetAsync(string endpoint)
    {
        // Leading slashes on the endpoint are removed, so api/x and /api/x both give base/api/x.
        var url = $"{_baseUrl}/{endpoint.TrimStart('/')}";
        DebugLogger.LogRequest("GET", url);

        var sw = Stopwatch.StartNew();
        try
        {
            var response = await _http.GetAsync(url);
            var body = await response.Content.ReadAsStringAsync();
            sw.Stop();

            DebugLogger.LogResponse("GET", url, (int)response.StatusCode, body, sw.ElapsedMilliseconds);

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return body;
        }
        catch (Exception ex)
        {
            sw.Stop();
            DebugLogger.LogException(ex, $"GetAsync {endpoint} ({sw.ElapsedMilliseconds}ms)");
            return null;
        }
    }

    /// <summary>
    /// Generischer GET-Request mit typisierter Rückgabe
    /// </summary>
    public async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        // HTTP and network failures already arrive here as null and are never deserialized.
        var body = await GetAsync(endpoint);
        if (body == null) return null;

        try
        {
            var result = JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions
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
    /// POST-Request ohne typisierte Rückgabe
    /// </summary>
    public async Task<bool> PostAsync(string endpoint, object? body = null)
    {
        var url = $"{_baseUrl}/{endpoint.TrimStart('/')}";
        // A null body still sends an empty JSON object, not an empty request.
        var json = body != null ? JsonSerializer.Serialize(body) : "{}";

        DebugLogger.LogRequest("POST", url, json);

        var sw = Stopwatch.StartNew();
        try
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();
            sw.Stop();

            DebugLogger.LogResponse("POST", url, (int)response.StatusCode, responseBody, sw.ElapsedMilliseconds);

            // Only the status decides the result; the response body is logged but not returned.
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
    /// Prüft ob eine URL eine interne Netzwerk-URL ist (RFC1918 Private Adressen)
    /// </summary>
    private static bool IsInternalUrl(string url)
    {
        try
        {
            var uri = new Uri(url);
            var host = uri.Host;

            // IP-Adressen prüfen (RFC1918 Private Ranges)
            if (System.Net.IPAddress.TryParse(host, out var ip))
            {
                var bytes = ip.GetAddressBytes();

                // 10.0.0.0/8 (10.0.0.0 - 10.255.255.255)
                if (bytes[0] == 10) return true;

                // 172.16.0.0/12 (172.16.0.0 - 172.31.255.255)
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;

                // 192.168.0.0/16 (192.168.0.0 - 192.168.255.255)
                if (bytes[0] == 192 && bytes[1] == 168) return true;

                // 127.0.0.0/8 (Localhost)
                if (bytes[0] == 127) return true;
            }

            // Hostnamen prüfen
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }
        catch
        {
            return false;
        }
    }
}
