/*
 * Keeps the rclone executable, embedded as an assembly resource, written out at
 * AppConfig.RclonePath. It re-extracts only when the file is missing, the version marker is
 * missing, or the marker's text differs from EmbeddedVersion. The marker is written only after
 * Extract succeeds, so a failed extraction is retried on the next call.
 */
namespace SyvoNia.Services;

using System.Reflection;

public static class RcloneExtractor
{
    public const string EmbeddedVersion = "1.73.0";

    public static string EnsureExtracted()
    {
        string targetPath = AppConfig.RclonePath;
        string versionFile = Path.Combine(AppConfig.AppDir, "rclone.version");

        bool needsExtract = !File.Exists(targetPath);

        // Example: a marker holding "1.72.0" logs an update to "1.73.0" and forces extraction. An
        // existing executable without a marker is also re-extracted, through the else branch.
        if (!needsExtract && File.Exists(versionFile))
        {
            var installed = File.ReadAllText(versionFile).Trim();
            if (installed != EmbeddedVersion)
            {
                AppLogger.Log($"[Rclone] Update: {installed} -> {EmbeddedVersion}");
                needsExtract = true;
            }
        }
        else if (!needsExtract)
        {
            needsExtract = true;
        }

        if (needsExtract)
        {
            Extract(targetPath);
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
        // Matches by suffix and ignores case, because manifest names carry a namespace prefix. The
        // first match wins.
        string? resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("rclone.exe", StringComparison.OrdinalIgnoreCase));

        if (resourceName == null)
        {
            string available = string.Join(", ", assembly.GetManifestResourceNames());
            throw new FileNotFoundException($"rclone.exe nicht in Assembly gefunden! Verfügbar: {available}");
        }

        AppLogger.Log($"[Rclone] Extrahiere aus: {resourceName}");

        using Stream resourceStream = assembly.GetManifestResourceStream(resourceName)!;
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        if (File.Exists(targetPath))
        {
            // If deleting fails, for example because the file is in use, it is renamed to .old so
            // a new file can still be created at the path.
            try { File.Delete(targetPath); }
            // Ein .old vom letzten Update zuerst entfernen, sonst scheitert Move
            catch { File.Delete(targetPath + ".old"); File.Move(targetPath, targetPath + ".old"); }
        }

        using var fileStream = new FileStream(targetPath, FileMode.Create);
        resourceStream.CopyTo(fileStream);

        // The length is the number of bytes copied, so 52,428,800 bytes logs as 50.0 MB.
        double sizeMb = fileStream.Length / 1024.0 / 1024.0;
        AppLogger.Log($"[Rclone] Extrahiert: {sizeMb:F1} MB -> {targetPath}");
    }
}
