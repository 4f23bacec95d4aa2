using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SyvoNia.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Tests;

/// <summary>
/// The collection keeps these tests from running in parallel with each other, since they share
/// drive letters, RC ports and the settings file.
/// </summary>
[Collection("StandIns")]
public class ConnectTests
{
    private readonly StandIns _s;
    public ConnectTests(StandIns s) => _s = s;

    /// <summary>
    /// Keeps only each report's percentage, in order, so a test can check that the sequence never
    /// falls and ends at 100.
    /// </summary>
    private sealed class Collect : IProgress<ConnectProgress>
    {
        public readonly List<int> Values = new();
        public void Report(ConnectProgress value) => Values.Add(value.Percentage);
    }

    /// <summary>
    /// Fills the controls and clicks Connect on the UI thread through Ui.Run, then returns the
    /// shown form at once, so callers must wait for the outcome themselves.
    /// </summary>
    private static async Task<LoginForm> LoginAsync(AppSettings settings, string server, string user, string password, bool saveLogin)
    {
        return await Ui.Run(() =>
        {
            var form = new LoginForm(settings);
            form.Show();
            Ui.Field<TextBox>(form, "txtServer").Text = server;
            Ui.Field<TextBox>(form, "txtUsername").Text = user;
            Ui.Field<TextBox>(form, "txtPassword").Text = password;
            Ui.Field<CheckBox>(form, "chkSaveLogin").Checked = saveLogin;
            Ui.Field<Button>(form, "btnConnect").PerformClick();
            return form;
        });
    }

    [Fact]
    public async Task Login_MountsEveryShareAndSavesSettings()
    {
        var form = await LoginAsync(new AppSettings(), _s.Url, "anna", "geheim", saveLogin: false);
        // DialogResult becomes OK only after a successful connect, which finishes after the click
        // has returned, so the test polls for it.
        Wait.Until(() => Ui.Run(() => form.DialogResult).Result == DialogResult.OK, 90);
        var drives = form.MountedDrives;
        Assert.Equal(new[] { "S", "P" }, drives.Select(d => d.DriveLetter));
        // Shares get consecutive RC ports from RcBasePort in mount order: Dokumente on S first,
        // Projekte on P second.
        Assert.Equal(new[] { AppConfig.RcBasePort, AppConfig.RcBasePort + 1 }, drives.Select(d => d.RcPort));

        var conf = File.ReadAllText(AppConfig.ConfigPath);
        Assert.Contains($"[Dokumente]{Environment.NewLine}type = webdav{Environment.NewLine}url = {_s.Url}/webdav/Dokumente", conf);
        Assert.Contains($"url = {_s.Url}/webdav/Projekte", conf);
        // The stored password must differ from the plain text but still give it back through
        // RcloneObscure.Reveal.
        var pass = Regex.Match(conf, "pass = (.+)").Groups[1].Value.Trim();
        Assert.NotEqual("geheim", pass);
        Assert.Equal("geheim", RcloneObscure.Reveal(pass));

        using (var rc = RcloneRc.CreateClient())
            foreach (var d in drives)
                Assert.Equal(HttpStatusCode.OK, (await rc.PostAsync($"http://127.0.0.1:{d.RcPort}/core/stats", new StringContent("{}"))).StatusCode);
        Wait.Until(() => File.Exists(@"S:\Berichte\Bericht-Q3.txt") && File.Exists(@"P:\Alpha\Plan.txt"));

        // Ohne "Anmeldedaten speichern" bleibt kein Passwort zurück
        var saved = AppSettings.Load();
        Assert.Equal("anna", saved.Username);
        Assert.Equal(_s.Url, saved.ServerUrl);
        Assert.Equal("", saved.EncryptedPassword);
        await Ui.Run(() => form.Dispose());

        RcloneService.UnmountAll();
        Assert.False(Directory.Exists(@"S:\"));
        using var probe = new TcpClient();
        Assert.ThrowsAny<Exception>(() => probe.Connect("127.0.0.1", AppConfig.RcBasePort));
    }

    [Fact]
    public async Task Login_FailsWithoutPasswordOrWithWrongPassword()
    {
        var settings = new AppSettings();
        var form = await LoginAsync(settings, _s.Url, "anna", "", saveLogin: true);
        // This is read without waiting because the empty-password check answers during the click
        // itself.
        Assert.Equal("Bitte Benutzername und Passwort eingeben.", await Ui.Run(() => Ui.Field<Label>(form, "lblStatus").Text));

        await Ui.Run(() => { Ui.Field<TextBox>(form, "txtPassword").Text = "falsch"; Ui.Field<Button>(form, "btnConnect").PerformClick(); });
        Wait.Until(() => Ui.Run(() => Ui.Field<Label>(form, "lblStatus").Text).Result.StartsWith("Anmeldung fehlgeschlagen"), 30);
        Assert.Empty(form.MountedDrives);
        // Save Login was checked, yet a failed login must store no password.
        Assert.Equal("", settings.EncryptedPassword);
        Assert.False(Directory.Exists(@"S:\"));
        await Ui.Run(() => form.Dispose());
    }

    [Fact]
    public async Task TakenLetter_CallbackChoosesOrSkips()
    {
        // A folder named S:\ makes letter S look taken, which triggers the callback for the share
        // that wants S.
        Directory.CreateDirectory(@"S:\");
        try
        {
            var asked = new List<(string Share, string Letter, List<string> Free)>();
            var progress = new Collect();
            var drives = await RcloneService.ConnectWithProgressAsync(_s.Url, "anna", "geheim", progress,
                (share, letter, free) => { asked.Add((share, letter, free)); return "T"; });
            Assert.Equal(("Dokumente", "S"), (asked.Single().Share, asked.Single().Letter));
            Assert.DoesNotContain("S", asked.Single().Free);
            Assert.Equal(new[] { "T:Dokumente", "P:Projekte" }, drives.Select(d => d.DriveLetter + ":" + d.ShareName));
            Assert.Equal(100, progress.Values.Last());
            // Percentages must never go down.
            Assert.Equal(progress.Values.OrderBy(v => v), progress.Values);
            RcloneService.UnmountAll();

            // A callback that returns null skips the share, so only P is mounted.
            drives = await RcloneService.ConnectWithProgressAsync(_s.Url, "anna", "geheim", null, (_, _, _) => null);
            Assert.Equal(new[] { "P" }, drives.Select(d => d.DriveLetter));
            RcloneService.UnmountAll();

            // Ohne Rückfrage (Auto-Connect, Reconnect) wird der Share übersprungen
            drives = await RcloneService.ConnectAsync(_s.Url, "anna", "geheim");
            Assert.Equal(new[] { "P" }, drives.Select(d => d.DriveLetter));
            RcloneService.UnmountAll();
        }
        finally
        {
            Directory.Delete(@"S:\", true);
        }
    }

    [Fact]
    public async Task Connect_MountWhoseProcessEndsIsNotReturned()
    {
        // Log-Datei nicht schreibbar: rclone für den ersten Share beendet sich
        var log = Path.Combine(AppConfig.AppDir, "rclone-Dokumente.log");
        File.Delete(log);
        Directory.CreateDirectory(log);
        try
        {
            var drives = await RcloneService.ConnectAsync(_s.Url, "anna", "geheim");
            Assert.Equal(new[] { "Projekte" }, drives.Select(d => d.ShareName));
        }
        finally
        {
            Directory.Delete(log);
            RcloneService.UnmountAll();
        }
    }

    [Fact]
    public async Task AutoConnect_UsesSavedLoginUnlessShowLogin()
    {
        var settings = new AppSettings { ServerUrl = _s.Url, Username = "anna", SaveLogin = true, AutoConnect = true };
        settings.EncryptPassword("geheim");
        Assert.DoesNotContain("geheim", settings.EncryptedPassword);
        settings.Save();
        Assert.Equal("geheim", AppSettings.Load().DecryptPassword());

        // Given no arguments and a saved login with AutoConnect, StartupContext connects by
        // itself, and its _tray field is set once that finishes.
        var start = await Ui.Run(() => new StartupContext(new string[0]));
        Wait.Until(() => Ui.Run(() => Ui.Field<TrayApplicationContext?>(start, "_tray") != null).Result, 90);
        Assert.True(Directory.Exists(@"S:\") && Directory.Exists(@"P:\"));
        await Ui.Run(() => start.Dispose());
        RcloneService.UnmountAll();

        // --show-login: das Programm selbst starten, es zeigt den Login statt zu verbinden
        using var winFsp = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WinFsp")!;
        var before = winFsp.GetValue("InstallDir");
        // The finally block restores the former value, or removes the value if there was none.
        winFsp.SetValue("InstallDir", _s.WorkDir);
        winFsp.Flush(); // Mono schreibt den Schlüssel erst dann auf die Platte, wo das gestartete Programm ihn liest
        var exe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(AppContext.BaseDirectory, "SyvoNia.exe"), "--show-login") { UseShellExecute = false })!;
        try
        {
            Wait.Until(() => File.ReadAllText(AppConfig.LogFile).Contains("--show-login Flag erkannt"), 60);
            // Three more seconds show that the program stays open at the login and mounts nothing.
            Thread.Sleep(3000);
            Assert.False(exe.HasExited);
            Assert.False(Directory.Exists(@"S:\"));
        }
        finally
        {
            exe.Kill();
            if (before != null) winFsp.SetValue("InstallDir", before); else winFsp.DeleteValue("InstallDir");
        }
        // Removes the saved login this test wrote, encrypted password included.
        File.Delete(AppConfig.SettingsPath);
    }
}
