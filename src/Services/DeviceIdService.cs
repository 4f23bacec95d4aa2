/*
 * Returns a device identifier kept in the app directory. An existing non-empty file is reused;
 * otherwise a new GUID in "N" format (32 hex digits) is written and returned. Any I/O failure is
 * logged and yields a fixed fallback string instead of an exception.
 */
namespace SyvoNia.Services;

/// <summary>
/// Stabile Geräte-ID (für die Remote-Löschung): einmal erzeugt und im App-Verzeichnis abgelegt.
/// </summary>
public static class DeviceIdService
{
    private static string IdFile => Path.Combine(AppConfig.AppDir, "device-id");

    public static string GetDeviceId()
    {
        try
        {
            if (File.Exists(IdFile))
            {
                var id = File.ReadAllText(IdFile).Trim();
                if (id.Length > 0) return id;
            }
            var created = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(AppConfig.AppDir);
            File.WriteAllText(IdFile, created);
            return created;
        }
        catch (Exception ex)
        {
            AppLogger.Log("Geräte-ID nicht lesbar: " + ex.Message);
            return "unbekannt";
        }
    }
}
