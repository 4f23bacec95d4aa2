/*
 * Mounts each share as a Windows drive by starting one rclone mount process per share, each with
 * its own RC port, and tracks the processes in a list guarded by a lock. ConnectWithProgressAsync
 * fetches the shares and client settings, writes a shared rclone config, resolves drive letters
 * and calls MountAsync per share. It then stores the process IDs with their start times in a PID
 * file. CleanupOnStartup uses that file to end mounts left over from an earlier run, and
 * UnmountAll asks each tracked process to quit over RC before killing it.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using SyvoNia.Models;

namespace SyvoNia.Services;

/// <summary>
/// Hängt die Shares des Benutzers über je einen "rclone mount"-Prozess als Laufwerk ein
/// und räumt sie wieder ab.
/// </summary>
public static class RcloneService
{
    /// <summary>
    /// Fragt nach einem freien Buchstaben, wenn der gewünschte belegt ist; null überspringt den Share.
    /// </summary>
    public delegate string? DriveLetterSelectionCallback(string shareName, string originalLetter, List<string> availableLetters);

    /// <summary>
    /// Guards every access to _mounts, which MountAsync, SavePids and UnmountAll all use.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly List<(MountedDrive Drive, Process Process)> _mounts = new();

    /// <summary>Prozess-IDs der laufenden Mounts (für das Aufräumen nach einem Absturz).</summary>
    private static string PidFile => Path.Combine(AppConfig.AppDir, "rclone.pids");

    /// <summary>
    /// Beendet die rclone-Prozesse, die die letzte Sitzung vermerkt und laufen gelassen hat.
    /// Ein Eintrag gilt nur, wenn Prozess-ID und Startzeit übereinstimmen (eine neu vergebene ID zählt nicht).
    /// </summary>
    public static void CleanupOnStartup()
    {
        if (!File.Exists(PidFile)) return;
        foreach (var line in File.ReadAllLines(PidFile))
        {
            var parts = line.Split(' ');
            // Each line has the form "pid utcTicks"; malformed lines are skipped.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var pid) || !long.TryParse(parts[1], out var started))
                continue;
            try
            {
                using var p = Process.GetProcessById(pid);
                // Mono liefert die Startzeit je Prozess leicht verschieden: eine Sekunde Spielraum
                if (Math.Abs(p.StartTime.ToUniversalTime().Ticks - started) > TimeSpan.TicksPerSecond) continue;
                p.Kill();
                p.WaitForExit(5000);
                AppLogger.Log($"[Rclone] Alter Mount beendet (PID {pid})");
            }
            catch
            {
                // Prozess läuft nicht mehr
            }
        }
        // The file is removed after all entries are handled, whether or not any process was still
        // running.
        File.Delete(PidFile);
    }

    /// <summary>WinFsp: Registry-Schlüssel des Installers mit vorhandenem InstallDir.</summary>
    public static bool IsWinFspInstalled()
    {
        // Checks the 32-bit registry path and the native path; keys that cannot be read are
        // ignored.
        foreach (var path in new[] { @"SOFTWARE\WOW6432Node\WinFsp", @"SOFTWARE\WinFsp" })
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(path);
                if (key?.GetValue("InstallDir") is string dir && dir.Length > 0 && Directory.Exists(dir))
                    return true;
            }
            catch { }
        }
        return false;
    }

    public static async Task<bool> EnsureRcloneInstalledAsync()
    {
        try
        {
            await Task.Run(() => RcloneExtractor.EnsureExtracted());
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Rclone] Installation fehlgeschlagen: " + ex.Message);
            return false;
        }
    }

    /// <summary>Verbinden ohne Fortschritt und Rückfrage: ein belegter Buchstabe überspringt den Share.</summary>
    public static Task<List<MountedDrive>> ConnectAsync(string serverUrl, string username, string password) =>
        ConnectWithProgressAsync(serverUrl, username, password, null, null);

    /// <summary>
    /// Holt Shares und Client-Einstellungen, schreibt rclone.conf und hängt jeden Share ein.
    /// Eine leere Liste bedeutet: Anmeldung fehlgeschlagen oder nichts eingehängt.
    /// </summary>
    public static async Task<List<MountedDrive>> ConnectWithProgressAsync(string serverUrl, string username, string password,
        IProgress<ConnectProgress>? progress, DriveLetterSelectionCallback? driveLetterCallback)
    {
        var result = new List<MountedDrive>();
        // The trailing slash is removed so the WebDAV URLs built in WriteConfig contain a single
        // slash.
        serverUrl = serverUrl.TrimEnd('/');
        progress?.Report(new ConnectProgress { Percentage = 5, Status = "Anmeldung am Server..." });

        var api = new ApiClient(serverUrl);
        api.SetCredentials(username, password);
        var shares = await api.GetSharesAsync();
        if (shares == null || shares.Count == 0)
        {
            AppLogger.Log("[Rclone] Keine Shares erhalten (Anmeldung fehlgeschlagen?)");
            return result;
        }

        // Must be set before any mount, because MountAsync builds its arguments from
        // ClientSettings.Current.
        ClientSettings.Current = ClientSettings.FromServer(await api.GetClientSettingsAsync());
        AppLogger.Log("[Rclone] Client-Einstellungen: " + ClientSettings.Current);

        progress?.Report(new ConnectProgress { Percentage = 10, Status = "Konfiguration wird geschrieben..." });
        WriteConfig(serverUrl, username, password, shares);

        // Letters assigned in this run, compared case-insensitively. Together with the existence
        // check in IsTaken, this stops two shares from getting the same letter.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < shares.Count; i++)
        {
            var share = shares[i];
            // Normalizes a value such as "h:" to "H". An empty or multi-character value fails the
            // length check below.
            var letter = share.DriveLetter.TrimEnd(':').ToUpperInvariant();
            // Progress is spread from 10 upward by share index; with 4 shares the steps are 10,
            // 31, 52 and 73 (integer division).
            progress?.Report(new ConnectProgress
            {
                Percentage = 10 + 85 * i / shares.Count,
                Status = $"Verbinde {share.Name} ({letter}:)..."
            });

            if (letter.Length != 1 || IsTaken(letter, used))
            {
                if (driveLetterCallback == null)
                {
                    AppLogger.Log($"[Rclone] {share.Name}: Laufwerk {letter}: belegt - übersprungen");
                    continue;
                }
                // Candidates are D through Z (23 letters), minus those used in this run or already
                // present as a drive.
                var free = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => ((char)c).ToString())
                    .Where(l => !IsTaken(l, used)).ToList();
                var chosen = driveLetterCallback(share.Name, letter, free);
                if (string.IsNullOrEmpty(chosen))
                {
                    AppLogger.Log($"[Rclone] {share.Name}: kein Laufwerk gewählt - übersprungen");
                    continue;
                }
                // The chosen letter is normalized the same way as the share's own letter.
                letter = chosen!.TrimEnd(':').ToUpperInvariant();
            }
            used.Add(letter);

            // Ports follow the share index, so a skipped share leaves its port unused; the third
            // share always gets RcBasePort + 2.
            var drive = await MountAsync(share.Name, letter, AppConfig.RcBasePort + i);
            if (drive != null) result.Add(drive);
        }

        // Written once after all mounts, so the file lists every process currently in _mounts.
        SavePids();
        progress?.Report(new ConnectProgress { Percentage = 100, Status = $"{result.Count} Laufwerk(e) verbunden" });
        return result;
    }

    /// <summary>
    /// A letter counts as taken when it was assigned in this run or when its root directory exists.
    /// </summary>
    private static bool IsTaken(string letter, HashSet<string> used) =>
        used.Contains(letter) || Directory.Exists(letter + @":\");

    private static void WriteConfig(string serverUrl, string username, string password, List<ShareInfo> shares)
    {
        var sb = new StringBuilder();
        // The password is stored in rclone's obscured form, computed once and reused for every
        // share section.
        var pass = RcloneObscure.Obscure(password);
        foreach (var share in shares)
        {
            sb.AppendLine($"[{share.Name}]");
            sb.AppendLine("type = webdav");
            // Share names are escaped in the URL path; for example, "My Files" becomes My%20Files.
            sb.AppendLine($"url = {serverUrl}/webdav/{Uri.EscapeDataString(share.Name)}");
            sb.AppendLine("vendor = other");
            sb.AppendLine($"user = {username}");
            sb.AppendLine($"pass = {pass}");
            sb.AppendLine();
        }
        Directory.CreateDirectory(AppConfig.AppDir);
        File.WriteAllText(AppConfig.ConfigPath, sb.ToString());
    }

    /// <summary>
    /// Startet "rclone mount" und wartet, bis das Laufwerk da ist, der Prozess endet oder die Zeit abläuft.
    /// </summary>
    private static async Task<MountedDrive?> MountAsync(string shareName, string letter, int port)
    {
        var s = ClientSettings.Current;
        // There is one log file per share. Its last lines are copied to the app log if rclone
        // exits before the drive appears.
        var logFile = Path.Combine(AppConfig.AppDir, "rclone-" + shareName + ".log");
        var args = $"mount \"{shareName}:\" {letter}: --config \"{AppConfig.ConfigPath}\" --rc --rc-addr 127.0.0.1:{port} " +
                   $"--cache-dir \"{AppConfig.CacheDir}\" --vfs-cache-mode full --vfs-cache-max-age {s.VfsCacheMaxAge} " +
                   $"--vfs-cache-max-size {s.VfsCacheMaxSize} --vfs-write-back {s.VfsWriteBack} --dir-cache-time {s.DirCacheTime} " +
                   $"--poll-interval {s.PollInterval} --vfs-read-ahead {s.VfsReadAhead} " +
                   $"--log-file \"{logFile}\" --log-level INFO --volname \"{shareName}\"";
        var psi = new ProcessStartInfo(AppConfig.RclonePath, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        RcloneRc.Apply(psi);
        DebugLogger.LogRclone("mount", args);

        var process = Process.Start(psi)!;
        var root = letter + @":\";
        // Polls every 250 ms until the drive root appears, rclone exits, or MountTimeoutSeconds
        // elapses.
        var deadline = DateTime.UtcNow.AddSeconds(s.MountTimeoutSeconds);
        while (!Directory.Exists(root))
        {
            if (process.HasExited)
            {
                AppLogger.Log($"[Rclone] {shareName}: rclone beendet (Code {process.ExitCode}), Log: {logFile}");
                var lines = File.Exists(logFile) ? File.ReadAllLines(logFile) : new string[0];
                AppLogger.Log(string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 10))));
                return null;
            }
            if (DateTime.UtcNow > deadline)
            {
                AppLogger.Log($"[Rclone] {shareName}: {letter}: nach {s.MountTimeoutSeconds}s nicht verfügbar, Log: {logFile}");
                // A failure to kill the process is ignored. Returning null keeps the share out of
                // the result.
                try { process.Kill(); } catch { }
                return null;
            }
            await Task.Delay(250);
        }

        var drive = new MountedDrive { DriveLetter = letter, ShareName = shareName, RcPort = port };
        // Only mounts whose drive actually appeared are tracked for SavePids and UnmountAll.
        lock (_lock) _mounts.Add((drive, process));
        AppLogger.Log($"[Rclone] {shareName} -> {letter}: (RC-Port {port})");
        return drive;
    }

    private static void SavePids()
    {
        lock (_lock)
        {
            // The start time is stored as UTC ticks, matching the comparison in CleanupOnStartup.
            var lines = _mounts.Select(m => $"{m.Process.Id} {m.Process.StartTime.ToUniversalTime().Ticks}");
            File.WriteAllLines(PidFile, lines);
        }
    }

    /// <summary>
    /// Bittet jeden Mount über RC core/quit um das Ende, beendet ihn sonst hart und vergisst die IDs.
    /// </summary>
    public static void UnmountAll()
    {
        List<(MountedDrive Drive, Process Process)> mounts;
        lock (_lock)
        {
            // The list is copied and cleared under the lock; the slow quit and wait calls then run
            // outside it.
            mounts = _mounts.ToList();
            _mounts.Clear();
        }
        using var rc = RcloneRc.CreateClient(TimeSpan.FromSeconds(5));
        foreach (var (drive, process) in mounts)
        {
            try
            {
                // Task.Run with Wait(5000) bounds the blocking call on top of the client's own
                // five-second timeout.
                Task.Run(() => rc.PostAsync($"http://127.0.0.1:{drive.RcPort}/core/quit",
                    new StringContent("{}", Encoding.UTF8, "application/json"))).Wait(5000);
            }
            catch (Exception ex)
            {
                DebugLogger.LogException(ex, "core/quit " + drive.DriveLetter);
            }
            try
            {
                // Gives rclone five seconds to exit after core/quit, then kills it.
                if (!process.WaitForExit(5000)) process.Kill();
                AppLogger.Log($"[Rclone] {drive.DriveLetter}: ({drive.ShareName}) getrennt");
            }
            catch { }
            process.Dispose();
        }
        // With no tracked mounts left, the PID file is removed so the next start has nothing to
        // clean up.
        try { if (File.Exists(PidFile)) File.Delete(PidFile); } catch { }
    }
}
