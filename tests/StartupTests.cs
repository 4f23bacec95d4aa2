/*
 * Tests two RcloneService startup helpers. CleanupOnStartup runs after the in-memory mount list
 * has been emptied by reflection. It must end exactly the mount processes listed in rclone.pids,
 * free S: and P:, and leave an unrelated process running. IsWinFspInstalled must follow the
 * InstallDir value under HKLM\SOFTWARE\WinFsp. It returns true for an existing directory, and
 * false for a missing directory or a missing value.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using SyvoNia.Services;

namespace SyvoNia.Tests;

[Collection("StandIns")]
public class StartupTests
{
    private readonly StandIns _s;
    public StartupTests(StandIns s) => _s = s;

    [Fact]
    public async Task CleanupOnStartup_EndsTheRecordedLeftoverMountAndNothingElse()
    {
        var drives = await RcloneService.ConnectAsync(_s.Url, "anna", "geheim");
        Assert.NotEmpty(drives);
        // Each line of rclone.pids begins with a PID followed by a space, one line per mounted
        // drive.
        var mounts = File.ReadAllLines(Path.Combine(AppConfig.AppDir, "rclone.pids"))
            .Select(l => Process.GetProcessById(int.Parse(l.Split(' ')[0]))).ToList();
        Assert.Equal(drives.Count, mounts.Count);
        // Neue Sitzung: die laufenden Mounts kennt nur noch die Datei der letzten
        ((IList)typeof(RcloneService).GetField("_mounts", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Clear();
        // An unrelated process that cleanup must not touch; it is checked as still running and
        // then killed.
        using var other = Process.Start("sleep", "60")!;

        RcloneService.CleanupOnStartup();

        Assert.All(mounts, p => Assert.True(p.WaitForExit(5000)));
        Wait.Until(() => !Directory.Exists(@"S:\") && !Directory.Exists(@"P:\"));
        Assert.False(other.HasExited);
        other.Kill();
    }

    [Fact]
    public void IsWinFspInstalled_FollowsTheInstallerKey()
    {
        // Writing under HKLM needs administrator rights. The previous value is restored only if
        // one existed; otherwise the delete inside the try already leaves the value absent.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WinFsp")!;
        var before = key.GetValue("InstallDir");
        try
        {
            key.SetValue("InstallDir", _s.WorkDir);
            Assert.True(RcloneService.IsWinFspInstalled());
            key.SetValue("InstallDir", Path.Combine(_s.WorkDir, "fehlt"));
            Assert.False(RcloneService.IsWinFspInstalled());
            key.DeleteValue("InstallDir");
            Assert.False(RcloneService.IsWinFspInstalled());
        }
        finally
        {
            if (before != null) key.SetValue("InstallDir", before);
        }
    }
}
