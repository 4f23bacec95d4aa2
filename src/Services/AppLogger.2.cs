namespace SyvoNia.Services;

/// <summary>
/// Global Application Logger that writes to the shared log file.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Writes synchronously on every call and swallows all errors, so logging can never throw into
    /// the caller.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            // The folder is created on each call because this can run before Program creates
            // AppDir.
            Directory.CreateDirectory(AppConfig.AppDir);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var logEntry = $"{timestamp}: {message}\n";
            File.AppendAllText(AppConfig.LogFile, logEntry);
            Console.WriteLine(message);
        }
        catch { }
    }
}
