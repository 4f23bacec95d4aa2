using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SyvoNia.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Sonderaufruf aus dem Net-Installer (siehe HostsFile.ApplyFromArgs):
        // schreibt die Hosts-Datei mit erhöhten Rechten und beendet sich danach.
        if (args.Length >= 2 && args[0] == "--hosts-apply")
        {
            Environment.Exit(HostsFile.ApplyFromArgs(args[1]));
            return;
        }

        // Frisches Symbol direkt zu Beginn (vor dem Start-Mutex).
        IconRefresh.AfterUpdate();

        // Verhindere doppelte Instanzen
        // Bei --show-login (von UpdateService nach Update gestartet) auf die alte Instanz warten
        bool isShowLoginMode = args.Contains("--show-login") || args.Contains("--after-update");

        using var mutex = new Mutex(false, "Local\\SyvoNia.Client");
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(isShowLoginMode ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // Alte Instanz ohne ReleaseMutex beendet – Mutex wurde trotzdem geholt
            acquired = true;
        }

        if (!acquired)
        {
            MessageBox.Show(
                "SyvoNia läuft bereits (Symbol im Infobereich der Taskleiste).",
                "SyvoNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppLogger.Log($"=== SyvoNia Client {UpdateService.CurrentVersion} gestartet ===");

            // Verzeichnisse erstellen
            Directory.CreateDirectory(AppConfig.AppDir);
            Directory.CreateDirectory(AppConfig.CacheDir);

            // Nachfolger eines gerade installierten Setups starten, bevor irgendetwas anderes passiert
            var pendingInstaller = UpdateService.GetPendingInstaller();
            if (pendingInstaller != null &&
                UpdateService.LaunchInstaller(pendingInstaller, TimeSpan.FromSeconds(20)))
            {
                return; // Setup ist gestartet – beim nächsten Start geht es normal weiter
            }

            // Mounts aus der letzten Sitzung abräumen
            RcloneService.CleanupOnStartup();

            // Systemweite Einstellungen, die der Client früher gesetzt hat, wiederherstellen
            WindowsConfig.RevertLegacySecuritySettings();

            // System-Check: WinFsp prüfen
            if (!RcloneService.IsWinFspInstalled())
            {
                var result = MessageBox.Show(
                    "SyvoNia benötigt WinFsp um Netzlaufwerke zu mounten.\n\n" +
                    "WinFsp ist ein kostenloser Windows-Treiber für virtuelle Dateisysteme.\n\n" +
                    "Soll die WinFsp-Downloadseite geöffnet werden?",
                    "SyvoNia - WinFsp erforderlich",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (result == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "https://winfsp.dev/rel/") { UseShellExecute = true });
                }

                MessageBox.Show(
                    "Bitte installieren Sie WinFsp und starten Sie SyvoNia erneut.",
                    "SyvoNia",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }


            using (var startup = new StartupContext(args)) Application.Run(startup);
        }
        finally
        {
            // Bei jedem Exit alle Mounts aushängen, damit kein toter
            // Endpunkt unter "Dieser PC" zurückbleibt.
            RcloneService.UnmountAll();
            mutex.ReleaseMutex();
        }
    }
}

/// <summary>
/// Startup-Context der im Message-Loop bleibt bis Login erfolgreich ist.
/// </summary>
class StartupContext : ApplicationContext
{
    private TrayApplicationContext? _tray;
    
    public StartupContext(string[] args)
    {
        SynchronizationContext.SetSynchronizationContext(
            new WindowsFormsSynchronizationContext());

        RunAsync(args);
    }

    private async Task RunAsync(string[] args)
    {
        try
        {
            // rclone.exe herunterladen, falls nicht vorhanden
            if (!await RcloneService.EnsureRcloneInstalledAsync())
            {
                MessageBox.Show("Rclone konnte nicht installiert werden.", 
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitThread();
                return;
            }

            // Auto-Connect wenn Credentials vorhanden (außer bei --show-login)
            var settings = AppSettings.Load();
            bool skipAutoConnect = args.Contains("--show-login");
            
            if (skipAutoConnect)
            {
                AppLogger.Log("--show-login Flag erkannt, überspringe Auto-Connect");
            }

            if (!skipAutoConnect && settings.AutoConnect &&
                !string.IsNullOrEmpty(settings.Username) &&
                !string.IsNullOrEmpty(settings.EncryptedPassword))
            {
                AppLogger.Log("Auto-Connect aktiviert...");
                var password = settings.DecryptPassword();
                var drives = await RcloneService.ConnectAsync(
                    settings.ServerUrl, settings.Username, password);
                
                if (drives.Count > 0)
                {
                    _tray = new TrayApplicationContext(drives, settings.ServerUrl, settings.Username, password);
                }
                else
                {
                    AppLogger.Log("Auto-Connect fehlgeschlagen, zeige Login-Dialog");
                }
            }

            // Wenn noch kein Tray existiert, zeige Login
            if (_tray == null)
            {
                using var loginForm = new LoginForm(settings);
                if (loginForm.ShowDialog() == DialogResult.OK)
                {
                    _tray = new TrayApplicationContext(
                        loginForm.MountedDrives, loginForm.ServerUrl, loginForm.Username, loginForm.Password);
                }
            }

            // Wenn Login erfolgreich war, bleibt der Message-Loop am Leben
            // Wenn der Benutzer ohne Login beendet, exit
            if (_tray == null)
            {
                ExitThread();
                return;
            }

            // Wenn Tray-Context endet (Quit), auch diesen beenden
            _tray.ThreadExit += (_, _) => ExitThread();
        }
        catch (Exception ex)
        {
            AppLogger.Log($"Startfehler: {ex}");
            MessageBox.Show("SyvoNia konnte nicht gestartet werden:\n" + ex.Message,
                "SyvoNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ExitThread();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray?.Dispose();
        }
        base.Dispose(disposing);
    }
}
