/*
 * Runs the built SyvoNia.exe with --hosts-apply against a hosts file in a fresh temporary working
 * directory, one call after another on the same file. A valid Base64 list of address=name pairs
 * must be added after the existing localhost line. A list holding a non-127.77 address must be
 * refused with exit code 2 and leave the file unchanged. The argument "-" must return the file to
 * its single original line.
 */
using System.Diagnostics;
using System.Text;

namespace SyvoNia.Tests;

public class HostsApplyTests
{
    /// <summary>
    /// ExitCode is read after a wait of at most 60 seconds; if the process is still running then,
    /// reading ExitCode throws instead of returning a code.
    /// </summary>
    private static int RunExe(string workDir, string arg)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "SyvoNia.exe");
        using var p = Process.Start(new ProcessStartInfo(exe, "--hosts-apply " + arg)
            { WorkingDirectory = workDir, UseShellExecute = false })!;
        p.WaitForExit(60000);
        return p.ExitCode;
    }

    [Fact]
    public void HostsApply_WritesRemovesAndRejectsThroughTheExe()
    {
        var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syvonia-hosts-" + Guid.NewGuid().ToString("N"))).FullName;
        // The test depends on the exe finding drivers\etc\hosts relative to its working directory.
        var hosts = Path.Combine(work, "drivers", "etc", "hosts");
        Directory.CreateDirectory(Path.GetDirectoryName(hosts)!);
        File.WriteAllText(hosts, "127.0.0.1 localhost\r\n");
        var list = Convert.ToBase64String(Encoding.UTF8.GetBytes("127.77.1.2=app.example;127.77.3.4=db.example"));

        Assert.Equal(0, RunExe(work, list));
        var text = File.ReadAllText(hosts);
        Assert.Contains("127.77.1.2 app.example", text);
        // The second pair is expected in IPv4-mapped IPv6 form, and the first in plain IPv4 form.
        Assert.Contains("::ffff:127.77.3.4 db.example", text);
        Assert.StartsWith("127.0.0.1 localhost", text);

        // Ein falsches Paar (keine 127.77-Adresse) lässt die Datei unverändert
        var bad = Convert.ToBase64String(Encoding.UTF8.GetBytes("10.0.0.1=evil.example"));
        Assert.Equal(2, RunExe(work, bad));
        Assert.Equal(text, File.ReadAllText(hosts));

        Assert.Equal(0, RunExe(work, "-"));
        Assert.Equal("127.0.0.1 localhost\r\n", File.ReadAllText(hosts));
    }
}
