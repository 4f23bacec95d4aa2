namespace SyvoNia.Services;

/// <summary>
/// Zentrale Konfiguration für SyvoNia Client.
/// Alle hardcoded Werte an einem Ort.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Basis-Port für rclone RC-Endpoints.
    /// </summary>
    public const int RcBasePort = 5572;
    
    /// <summary>
    /// Mindestdateigröße für "Download abgeschlossen" Notification.
    /// 25 MB - kleinere Downloads erzeugen keine Notification.
    /// </summary>
    public const long MinSizeForNotification = 25 * 1024 * 1024;
    
    /// <summary>
    /// Anwendungsverzeichnis (immer konsistent).
    /// </summary>
    public static string AppDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyvoNia");
    
    /// <summary>
    /// Pfad zur rclone.exe (immer gleich, keine Suche).
    /// </summary>
    public static string RclonePath => Path.Combine(AppDir, "rclone.exe");
    
    /// <summary>
    /// Pfad zur rclone.conf (Backend-Definitionen).
    /// </summary>
    public static string ConfigPath => Path.Combine(AppDir, "rclone.conf");
    
    /// <summary>
    /// Pfad zur settings.json (alle Metadaten).
    /// </summary>
    public static string SettingsPath => Path.Combine(AppDir, "settings.json");
    
    /// <summary>
    /// Pfad zur Log-Datei.
    /// </summary>
    public static string LogFile => Path.Combine(AppDir, "syvonia.log");
    
    /// <summary>
    /// Cache-Verzeichnis für rclone VFS.
    /// </summary>
    public static string CacheDir => Path.Combine(AppDir, "cache");

    /// <summary>
    /// Löscht den gesamten VFS-Cache und legt das Verzeichnis neu an.
    /// Gibt die Anzahl freigemachter Bytes zurück.
    /// </summary>
    public static long ClearCache()
    {
        long freed = 0;
        if (Directory.Exists(CacheDir))
        {
            try
            {
                var info = new DirectoryInfo(CacheDir);
                freed = info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                Directory.Delete(CacheDir, true);
                Directory.CreateDirectory(CacheDir);
            }
            catch
            {
                // Teilweise verwendete Dateien – was geht, geht: gezählt wird nur, was wirklich weg ist.
                freed = Math.Max(0, freed - GetCacheSize());
            }
        }
        return freed;
    }

    public static long GetCacheSize()
    {
        if (!Directory.Exists(CacheDir)) return 0;
        try
        {
            var info = new DirectoryInfo(CacheDir);
            return info.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.##} {units[i]}";
    }
}
