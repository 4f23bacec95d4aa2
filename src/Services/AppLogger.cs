namespace SyvoNia.Services;

/// <summary>
/// Einfacher Logger für SyvoNia.
/// Geht in die zentrale Log-Datei und gibt alles auf Console aus.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Loggt eine Nachricht in die Log-Datei und auf die Console.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.AppDir);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var logLine = $"{timestamp}: {message}\n";
            File.AppendAllText(AppConfig.LogFile, logLine);
            Console.WriteLine(message);
        }
        catch
        {
            // Logging-Fehler ignorieren (z.B. Datei gesperrt)
        }
    }
}
