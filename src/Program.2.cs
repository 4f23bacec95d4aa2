/*
 * Starts the client: it creates the app and cache folders, clears leftovers from an earlier run
 * and applies Windows settings. It stops early unless WinFsp is present and rclone can be
 * installed. It then either auto-connects with saved credentials or shows the login form. On
 * success, the mounted drives and credentials go to a tray context whose message loop runs until
 * the app exits. UnmountAll runs after that loop ends and also after a cancelled login.
 */
using SyvoNia.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        AppLogger.Log("=== SyvoNia Client gestartet ===");

        // Created before any later step uses them; CreateDirectory leaves folders that already
        // exist, and their contents, as they are.
        Directory.CreateDirectory(AppConfig.AppDir);
        Directory.CreateDirectory(AppConfig.CacheDir);

        // Bereinigung beim Start (falls vorheriger Absturz)
        RcloneService.CleanupOnStartup();

        // Windows-Konfiguration (UNC-Pfade, Office-Einstellungen)
        WindowsConfig.ConfigureSecuritySettings();

        // WinFsp prüfen (benötigt für VFS mount)
        if (!RcloneService.IsWinFspInstalled())
        {
            if (MessageBox.Show(
                "SyvoNia benötigt WinFsp um Netzlaufwerke zu mounten.\n\n" +
                "WinFsp ist ein kostenloser Windows-Treiber für virtuelle Dateisysteme.\n\n" +
                "Soll die WinFsp-Downloadseite geöffnet werden?",
                "SyvoNia - WinFsp erforderlich",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://winfsp.dev/rel/",
                    UseShellExecute = true
                });
            }
            MessageBox.Show("Bitte installieren Sie WinFsp und starten Sie SyvoNia erneut.", "SyvoNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Startup ends here whether or not the download page was opened, so the user has to
            // restart after installing.
            return;
        }

        // Rclone installieren
        // Synchron gewartet: so bleibt Main im STA-Thread, in dem danach Formulare und Nachrichtenschleife laufen
        if (!RcloneService.EnsureRcloneInstalledAsync().GetAwaiter().GetResult())
        {
            MessageBox.Show("Rclone konnte nicht installiert werden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var settings = AppSettings.Load();

        // Check for --show-login flag
        bool showLoginDialog = args.Contains("--show-login");
        // The flag is matched exactly and case-sensitively; when it is present, saved auto-connect
        // settings are ignored and the login form always shows.
        if (showLoginDialog)
        {
            AppLogger.Log("--show-login Flag erkannt, überspringe Auto-Connect");
        }

        // Auto-Connect if enabled (and not explicitly requesting login)
        if (!showLoginDialog && settings.AutoConnect && !string.IsNullOrEmpty(settings.Username) && !string.IsNullOrEmpty(settings.EncryptedPassword))
        {
            AppLogger.Log("Auto-Connect aktiviert...");
            var password = settings.DecryptPassword();
            var mountedDrives = RcloneService.ConnectAsync(settings.ServerUrl, settings.Username, password).GetAwaiter().GetResult();
            // An empty drive list counts as failure and falls through to the login form, which is
            // given the same settings.
            if (mountedDrives.Count > 0)
            {
                using var trayContext = new TrayApplicationContext(mountedDrives, settings.ServerUrl, settings.Username, password);
                Application.Run(trayContext);
                // Needed here because the return below skips the final UnmountAll.
                RcloneService.UnmountAll();
                return;
            }
            else
            {
                AppLogger.Log("Auto-Connect fehlgeschlagen, zeige Login-Dialog");
            }
        }

        // Login dialog
        using var loginForm = new LoginForm(settings);
        // On cancel the tray never starts, but the drives are still unmounted below.
        if (loginForm.ShowDialog() == DialogResult.OK)
        {
            using var trayContext = new TrayApplicationContext(loginForm.MountedDrives, loginForm.ServerUrl, loginForm.Username, loginForm.Password);
            Application.Run(trayContext);
        }

        RcloneService.UnmountAll();
    }
}
