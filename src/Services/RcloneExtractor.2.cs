using System.Reflection;

namespace SyvoNia.Services;

/// <summary>
/// Extrahiert rclone.exe aus den eingebetteten Ressourcen.
/// Version wird bei Bedarf neu extrahiert.
/// </summary>
public static class RcloneExtractor
{
    /// <summary>
    /// Written to rclone.version after extraction; any other stored text causes re-extraction on
    /// the next start.
    /// </summary>
    public const string EmbeddedVersion = "1.68.2";

    /// <summary>
    /// Stellt sicher dass rclone.exe extrahiert ist
    /// </summary>
    public static string EnsureExtracted()
    {
        string targetPath = AppConfig.RclonePath;
        string versionFile = Path.Combine(AppConfig.AppDir, "rclone.version");
        
        // Re-extracts when the exe is missing, the version file is missing, or its trimmed content
        // differs from EmbeddedVersion.
        bool needsExtraction = !File.Exists(targetPath);
        
        // Prüfe Version
        if (!needsExtraction && File.Exists(versionFile))
        {
            string? currentVersion = File.ReadAllText(versionFile).Trim();
            if (currentVersion != EmbeddedVersion)
            {
                AppLogger.Log($"[Rclone] Update: {currentVersion} -> {EmbeddedVersion}");
                needsExtraction = true;
            }
        }
        else if (!needsExtraction)
        {
            needsExtraction = true; // Keine Versions-Datei = neu extrahieren
        }

        if (needsExtraction)
        {
            Extract(targetPath);
            // The version file is written only after Extract returns, so a failed extraction is
            // retried next time.
            File.WriteAllText(versionFile, EmbeddedVersion);
        }
        else
        {
            AppLogger.Log($"[Rclone] OK (v{EmbeddedVersion})");
        }
        
        return targetPath;
    }

    private static void Extract(string targetPath)
    {
        var assembly = Assembly.GetExecutingAssembly();
        string? resourceName = assembly
            .GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("rclone.exe", StringComparison.OrdinalIgnoreCase));

        if (resourceName == null)
        {
            var available = string.Join(", ", assembly.GetManifestResourceNames());
            throw new FileNotFoundException($"rclone.exe nicht in Assembly gefunden! Verfügbar: {available}");
        }

        AppLogger.Log($"[Rclone] Extrahiere aus: {resourceName}");

        using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
        
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        
        // Vorhandene Datei löschen, falls gesperrt umbenennen
        if (File.Exists(targetPath))
        {
            try 
            { 
                // If delete fails, the running or locked exe is moved aside; an earlier ".old" file
                // is removed first, since the move would throw on it.
                File.Delete(targetPath); 
            }
            catch 
            {
                // Datei ist gesperrt - umbenennen
                var oldPath = targetPath + ".old";
                File.Delete(oldPath);
                File.Move(targetPath, oldPath);
            }
        }
        
        // FileMode.Create truncates any file that appeared in the meantime.
        using var fileStream = new FileStream(targetPath, FileMode.Create);
        stream.CopyTo(fileStream);

        var size = fileStream.Length / 1024.0 / 1024.0;
        AppLogger.Log($"[Rclone] Extrahiert: {size:F1} MB -> {targetPath}");
    }
}
