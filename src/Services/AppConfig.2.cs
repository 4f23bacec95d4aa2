/*
 * Derives every client file path from one folder under the user's local application data. It also
 * manages the cache folder beneath it: measuring its size, emptying it and formatting byte counts
 * for display. The paths are recomputed on each read.
 */
namespace SyvoNia.Services;

public static class AppConfig
{
    public static string AppDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyvoNia");

    public static string RclonePath => Path.Combine(AppDir, "rclone.exe");
    public static string ConfigPath => Path.Combine(AppDir, "rclone.conf");
    public static string SettingsPath => Path.Combine(AppDir, "settings.json");
    public static string LogFile => Path.Combine(AppDir, "syvonia.log");
    public static string CacheDir => Path.Combine(AppDir, "cache");

    public const int RcBasePort = 5572;

    /// <summary>
    /// Löscht den VFS-Cache
    /// </summary>
    public static long ClearCache()
    {
        // Measured before deleting, so the result is the number of bytes freed.
        long size = 0;
        if (Directory.Exists(CacheDir))
        {
            try
            {
                var dirInfo = new DirectoryInfo(CacheDir);
                size = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                Directory.Delete(CacheDir, true);
                Directory.CreateDirectory(CacheDir);
            }
            catch
            {
                // Gesperrte Dateien bleiben: gezählt wird nur, was wirklich weg ist
                size = Math.Max(0, size - GetCacheSize());
            }
        }
        // Example: 300 MB measured and 100 MB left behind by a failed delete gives 200 MB; if
        // measuring itself failed, size is still 0 and so is the result.
        return size;
    }

    /// <summary>
    /// Gibt die Cache-Größe in Bytes zurück
    /// </summary>
    public static long GetCacheSize()
    {
        if (!Directory.Exists(CacheDir)) return 0;
        try
        {
            var dirInfo = new DirectoryInfo(CacheDir);
            // Any error while walking the tree gives 0 rather than a partial sum.
            return dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Formatiert eine Byte-Größe lesbar
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB: 1536 gives 1.5 KB and
        // 1023 stays 1023 B. Negative values skip the loop and print in B.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // 0.## keeps at most two decimals and drops trailing zeros, so 1048576 prints as 1 MB.
        return $"{len:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Dateigröße ab der Benachrichtigung bei SyvoNiaClient-Transfers angezeigt wird (25 MB)
    /// </summary>
    public const long MinSizeForNotification = 26214400; // 25 * 1024 * 1024
}
