using System.Text.RegularExpressions;

namespace SyvoNia.Services;

/// <summary>
/// Vom Admin auf dem Server zentral gepflegte Client-Einstellungen.
/// </summary>
public class ClientSettings
{
    // Validierung: rclone-Format für Zeitspannen bzw. Größenangaben.
    private static readonly Regex Duration = new(@"^(\d{1,5}(ms|s|m|h|d))+$");
    private static readonly Regex Size = new(@"^(\d{1,6}[KMGT]?|off)$");

    /// <summary>Aktuelle, vom Server gelieferte Einstellungen (für Mount-Optionen).</summary>
    public static ClientSettings Current { get; set; } = new();

    public string VfsCacheMaxAge { get; set; } = "24h";
    public string VfsCacheMaxSize { get; set; } = "5G";
    public string VfsWriteBack { get; set; } = "5s";
    public string DirCacheTime { get; set; } = "10s";
    public string PollInterval { get; set; } = "15s";
    public string VfsReadAhead { get; set; } = "256M";
    public int MountTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Schaltet den Upload-Schutz (automatische Schutzaktionen bei
    /// fehlgeschlagenen Uploads) ein oder aus.
    /// </summary>
    public bool UploadGuardEnabled { get; set; } = true;

    /// <summary>
    /// Anzahl FAILED-Meldungen, ab der eine Schutzaktion erfolgt.
    /// </summary>
    public int UploadGuardFailures { get; set; } = 3;

    /// <summary>
    /// Übernimmt vom Server angebotene Einstellungen; ungültige Werte
    /// fallen auf die Vorgaben zurück.
    /// </summary>
    public static ClientSettings FromServer(ClientSettings? s)
    {
        var d = new ClientSettings();
        if (s == null) return d;
        var r = new ClientSettings
        {
            VfsCacheMaxAge = Take(s.VfsCacheMaxAge, d.VfsCacheMaxAge),
            VfsCacheMaxSize = TakeSize(s.VfsCacheMaxSize, d.VfsCacheMaxSize),
            VfsWriteBack = Take(s.VfsWriteBack, d.VfsWriteBack),
            DirCacheTime = Take(s.DirCacheTime, d.DirCacheTime),
            PollInterval = Take(s.PollInterval, d.PollInterval),
            VfsReadAhead = TakeSize(s.VfsReadAhead, d.VfsReadAhead),
        };
        // Mount-Timeout auf 10–600 s begrenzen.
        r.MountTimeoutSeconds = s.MountTimeoutSeconds is >= 10 and <= 600
            ? s.MountTimeoutSeconds : d.MountTimeoutSeconds;
        r.UploadGuardEnabled = s.UploadGuardEnabled;
        r.UploadGuardFailures = s.UploadGuardFailures is >= 1 and <= 50
            ? s.UploadGuardFailures : d.UploadGuardFailures;
        return r;
    }

    // Nur gültige Werte übernehmen, sonst die Vorgabe.
    // TakeSize akzeptiert zusätzlich "off" als Wert.
    internal static string Take(string? v, string def) =>
        v != null && Duration.IsMatch(v) ? v : def;
    internal static string TakeSize(string? v, string def) =>
        v != null && Size.IsMatch(v) ? v : def;

    public override string ToString() =>
        $"Cache-Alter {VfsCacheMaxAge}, Cache-Größe {VfsCacheMaxSize}, Write-Back {VfsWriteBack}, Dir-Cache {DirCacheTime}, " +
        $"Poll {PollInterval}, Read-Ahead {VfsReadAhead}, Mount-Timeout {MountTimeoutSeconds}s, Upload-Schutz {(UploadGuardEnabled ? $"an ({UploadGuardFailures}x)" : "aus")}";
}
