/*
 * Runs the client after login from the notification area: it owns the current drive list and ties
 * the heartbeat, upload guard, Office watcher, transfer polling, tunnels and update check
 * together. Callbacks from background threads are posted through the captured UI context before
 * they touch the icon, menu or drive list. On a disconnect everything is unmounted and the drive
 * list is emptied; a later successful ReconnectAsync swaps in the new list and restarts the
 * watchers. A one-second timer reads each drive's rclone RC stats to feed the progress window and
 * the download-finished balloons, and the menu is rebuilt every time it opens.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Forms;

/// <summary>
/// Symbol im Infobereich: hält nach dem Login alle Dienste zusammen (Heartbeat, Upload-Schutz,
/// Übertragungsanzeige, Tunnel, Updates) und bietet das Menü des Clients.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly string _serverUrl;
    private readonly string _username;
    private readonly string _password;
    /// <summary>
    /// Replaced rather than mutated on disconnect and reconnect. Services that read it through a
    /// lambda therefore always see the current list.
    /// </summary>
    private List<MountedDrive> _drives;

    /// <summary>
    /// Captured in the constructor. If no context is installed yet, a new
    /// WindowsFormsSynchronizationContext is used so Post still reaches the UI thread.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _menu;
    private readonly ApiClient _api;
    private readonly HeartbeatService _heartbeat;
    private readonly UploadGuardService _uploadGuard;
    private readonly OfficeFileWatcherService _officeWatcher = new();
    private readonly TunnelClientService _tunnels;
    private readonly TransferProgressForm _transferForm = new();
    private SearchWindow? _searchWindow;

    // Übertragungen: RC core/stats je Laufwerk etwa einmal pro Sekunde
    private readonly System.Windows.Forms.Timer _transferTimer = new() { Interval = 1000 };
    /// <summary>
    /// The short timeout keeps an unresponsive RC endpoint from holding a poll for long.
    /// </summary>
    private readonly HttpClient _rc = RcloneRc.CreateClient(TimeSpan.FromSeconds(3));
    private static readonly JsonSerializerOptions StatsJson = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Large non-upload transfers seen in earlier polls, keyed by rclone group. When a group drops
    /// out of the large set, it is treated as finished.
    /// </summary>
    private readonly Dictionary<string, (TransferInfo Transfer, MountedDrive Drive)> _largeDownloads = new();
    /// <summary>
    /// Groups the user cancelled, so their disappearance is not announced as a completed download.
    /// </summary>
    private readonly HashSet<string> _cancelledGroups = new();
    /// <summary>
    /// Reentrancy flag: the async Tick handler can fire again while a slow poll is still awaiting.
    /// </summary>
    private bool _polling;

    public TrayApplicationContext(List<MountedDrive> drives, string serverUrl, string username, string password)
    {
        _drives = drives;
        _serverUrl = serverUrl;
        _username = username;
        _password = password;
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _menu = new ContextMenuStrip();
        // Rebuilding on every open refreshes the cache and log sizes, tunnel states and any
        // pending update.
        _menu.Opening += (_, e) => { BuildMenu(); e.Cancel = false; };
        _trayIcon = new NotifyIcon
        {
            Icon = ResourceHelper.TrayIcon,
            Text = "SyvoNia - Verbunden",
            ContextMenuStrip = _menu,
            Visible = true
        };
        BuildMenu();

        _api = new ApiClient(serverUrl);
        _api.SetCredentials(username, password);

        ShowBalloon("SyvoNia", $"{drives.Count} Laufwerk(e) verbunden", ToolTipIcon.Info);

        // Heartbeat-Rückrufe kommen aus Pool-Threads: UI nur im UI-Thread anfassen
        _heartbeat = new HeartbeatService(serverUrl, username, password,
            status => _ui.Post(_ => SetStatusText(status.Message), null),
            () => _ui.Post(_ => OnDisconnected(), null),
            ReconnectAsync);

        // The guard receives accessors instead of values, so after a reconnect it picks up the new
        // _drives.
        _uploadGuard = new UploadGuardService(() => _drives, () => _api,
            message => ShowBalloon("SyvoNia - nicht gespeichert", message, ToolTipIcon.Warning));
        _uploadGuard.Start();
        _officeWatcher.Start(_drives);

        // Fire-and-forget: the handler returns immediately and StopTransferAsync logs its own
        // failures.
        _transferForm.CancelRequested += (group, fileName, port) => _ = StopTransferAsync(group, fileName, port);
        // Tick can overlap a running poll; the _polling flag makes the later call return at once.
        _transferTimer.Tick += async (_, _) => await PollTransfersAsync();
        _transferTimer.Start();

        _tunnels = new TunnelClientService(serverUrl, username, password);
        // Neither task is awaited; both methods catch and log their own exceptions so nothing
        // escapes unobserved.
        _ = StartTunnelsAsync();
        _ = Task.Run(CheckForUpdateAsync);
    }

    // ---------------------------------------------------------------- Menü

    private void BuildMenu()
    {
        _menu.Items.Clear();
        // Iterates a snapshot copy of the drive list.
        foreach (var drive in _drives.ToList())
        {
            var item = new ToolStripMenuItem($"{drive.DriveLetter}: {drive.ShareName}");
            item.DropDownItems.Add("Öffnen", null, (_, _) => OpenDrive(drive));
            // The refresh task is started and not awaited; its outcome is ignored here.
            item.DropDownItems.Add("Aktualisieren", null, (_, _) => _ = _officeWatcher.RefreshDriveAsync(drive.DriveLetter));
            _menu.Items.Add(item);
        }
        _menu.Items.Add("Suche…", null, (_, _) => ShowSearch());

        // During the constructor's first BuildMenu, _tunnels is still null; the null-conditional
        // makes the comparison false, so no tunnel section appears then.
        if (_tunnels?.Targets.Count > 0)
        {
            _menu.Items.Add(new ToolStripSeparator());
            // Tunnel entries only show status and have no click handler. The description is shown,
            // or the host when the description is blank.
            foreach (var t in _tunnels.Targets)
                _menu.Items.Add($"{(string.IsNullOrWhiteSpace(t.Description) ? t.Host : t.Description)}: {_tunnels.StatusText(t)}");
        }

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Verbindung testen", null, async (_, _) => await TestConnectionAsync());
        // The cache size is measured each time the menu is built, which means each time it opens.
        _menu.Items.Add($"Cache leeren ({AppConfig.FormatSize(AppConfig.GetCacheSize())})", null, (_, _) => ClearCache());
        _menu.Items.Add(new ToolStripMenuItem("Debug-Modus", null, (_, _) => ToggleDebugMode()) { Checked = DebugLogger.IsEnabled });
        _menu.Items.Add($"Debug-Log löschen ({AppConfig.FormatSize(DebugLogger.GetLogSize())})", null, (_, _) => DebugLogger.ClearLog());

        // The install item appears only while GetPendingVersion returns a version.
        var pending = UpdateService.GetPendingVersion();
        if (pending != null)
            _menu.Items.Add($"Update {pending} installieren", null, (_, _) => InstallUpdate(pending));

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Beenden", null, (_, _) => ExitThread());
    }

    private static void OpenDrive(MountedDrive drive)
    {
        try
        {
            Process.Start("explorer.exe", $"{drive.DriveLetter}:\\");
        }
        catch (Exception ex)
        {
            AppLogger.Log($"Explorer für {drive.DriveLetter}: nicht gestartet: {ex.Message}");
        }
    }

    private void ShowSearch()
    {
        // One search window is reused. A new one is created only if none exists yet or the
        // previous one was disposed by closing it.
        if (_searchWindow == null || _searchWindow.IsDisposed)
            _searchWindow = new SearchWindow(_serverUrl, _username, _password, _drives);
        _searchWindow.Show();
        // Restores a minimized window before bringing it to the front and focusing it.
        _searchWindow.WindowState = FormWindowState.Normal;
        _searchWindow.BringToFront();
        _searchWindow.Activate();
    }

    private async Task TestConnectionAsync()
    {
        var ok = await _heartbeat.TestConnectionAsync();
        ShowBalloon("Verbindung testen", ok ? "Server erreichbar." : "Server nicht erreichbar.",
            ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    private void ClearCache()
    {
        var freed = AppConfig.ClearCache();
        ShowBalloon("Cache geleert", $"{AppConfig.FormatSize(freed)} freigegeben.", ToolTipIcon.Info);
    }

    private void ToggleDebugMode()
    {
        DebugLogger.SetEnabled(!DebugLogger.IsEnabled);
        // The new state is persisted so the next start keeps the same debug setting.
        var settings = AppSettings.Load();
        settings.DebugMode = DebugLogger.IsEnabled;
        settings.Save();
    }

    private void InstallUpdate(string version)
    {
        // While postpones remain, the user may decline, which records one more postpone. For
        // example, with a maximum of 3 and 1 used, the prompt offers 2 more. Once the count
        // reaches the maximum, only an info box is shown and installation proceeds.
        int postponed = UpdateService.GetPostpones(version);
        if (postponed < UpdateService.MaxPostpones)
        {
            var answer = MessageBox.Show(
                $"SyvoNia {version} ist bereit.\n\nJetzt installieren? „Nein“ verschiebt die Installation " +
                $"(noch {UpdateService.MaxPostpones - postponed}-mal möglich).",
                "SyvoNia - Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                UpdateService.AddPostpone(version);
                return;
            }
        }
        else
        {
            MessageBox.Show($"SyvoNia {version} wird jetzt installiert.",
                "SyvoNia - Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        var installer = UpdateService.GetPendingInstaller();
        // The app exits only when an installer exists and LaunchInstaller reports success;
        // otherwise the client keeps running.
        if (installer != null && UpdateService.LaunchInstaller(installer, TimeSpan.FromSeconds(20)))
            ExitThread();
    }

    // ---------------------------------------------------------------- Verbindung

    private void SetStatusText(string message)
    {
        // Example: if the prefixed text is 70 characters long, only its first 63 characters are
        // kept.
        var text = "SyvoNia - " + message;
        // NotifyIcon.Text erlaubt höchstens 63 Zeichen
        _trayIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    private void OnDisconnected()
    {
        // After mounts and watchers are torn down, the empty list means polling, the menu and the
        // upload guard see no drives until ReconnectAsync succeeds.
        RcloneService.UnmountAll();
        _officeWatcher.Stop();
        _uploadGuard.Stop();
        _drives = new List<MountedDrive>();
        ShowBalloon("SyvoNia - Verbindung unterbrochen",
            "Server nicht erreichbar. Die Laufwerke wurden getrennt und werden automatisch wieder verbunden.",
            ToolTipIcon.Warning);
    }

    /// <summary>Läuft im Heartbeat: ohne Laufwerk ein Fehler, damit der Heartbeat ihn meldet.</summary>
    private async Task ReconnectAsync()
    {
        var drives = await RcloneService.ConnectAsync(_serverUrl, _username, _password);
        // An empty result means login failed or nothing was mounted. Throwing keeps the client in
        // the disconnected state and lets the heartbeat count the attempt as failed.
        if (drives.Count == 0)
            throw new InvalidOperationException("Kein Laufwerk verbunden");
        // State changes and service restarts are posted to the UI thread because this method runs
        // on the heartbeat's side.
        _ui.Post(_ =>
        {
            _drives = drives;
            BuildMenu();
            _uploadGuard.Start();
            _officeWatcher.Start(_drives);
            ShowBalloon("SyvoNia", $"Verbindung wiederhergestellt: {drives.Count} Laufwerk(e)", ToolTipIcon.Info);
        }, null);
    }

    private void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        _trayIcon.BalloonTipTitle = title;
        _trayIcon.BalloonTipText = text;
        _trayIcon.BalloonTipIcon = icon;
        // The value is the requested display time in milliseconds.
        _trayIcon.ShowBalloonTip(5000);
    }

    // ---------------------------------------------------------------- Übertragungen

    private async Task PollTransfersAsync()
    {
        // No lock is needed because the WinForms timer ticks on the UI thread and the
        // continuations after await return there.
        if (_polling) return;
        _polling = true;
        try
        {
            var current = new List<(TransferInfo Transfer, MountedDrive Drive)>();
            // A snapshot is used because OnDisconnected or ReconnectAsync may replace _drives
            // during the awaits below.
            foreach (var drive in _drives.ToList())
            {
                try
                {
                    // Each drive's rclone process listens on its own RC port. The empty JSON
                    // object asks core/stats for the overall stats.
                    using var resp = await _rc.PostAsync($"http://127.0.0.1:{drive.RcPort}/core/stats",
                        new StringContent("{}", Encoding.UTF8, "application/json"));
                    var stats = JsonSerializer.Deserialize<RcStats>(await resp.Content.ReadAsStringAsync(), StatsJson);
                    // A missing "transferring" array counts as no transfers.
                    foreach (var t in stats?.Transferring ?? new List<RcTransfer>())
                    {
                        // A transfer counts as an upload when its destination is this share's
                        // remote. For example, DstFs "Docs:" for share "Docs" is an upload.
                        current.Add((new TransferInfo
                        {
                            Group = t.Group, Name = t.Name, Size = t.Size, Bytes = t.Bytes, Speed = t.Speed,
                            Percentage = t.Percentage, IsUpload = t.DstFs == drive.ShareName + ":"
                        }, drive));
                    }
                }
                catch (Exception ex)
                {
                    // A failing drive is logged and skipped so the other drives still report.
                    DebugLogger.Log($"core/stats {drive.DriveLetter}: {ex.Message}");
                }
            }

            // Only transfers at or above the notification size threshold are used for the window
            // and the balloons.
            var large = current.Where(c => c.Transfer.Size >= AppConfig.MinSizeForNotification).ToList();
            // Only the largest transfer is shown. On an empty list, FirstOrDefault yields a tuple
            // with null members, hence the null check.
            var shown = large.OrderByDescending(c => c.Transfer.Size).FirstOrDefault();
            if (shown.Transfer != null)
                _transferForm.UpdateProgress(shown.Transfer, $"{shown.Drive.DriveLetter}: {shown.Drive.ShareName}", shown.Drive.RcPort);
            else if (_transferForm.Visible)
                _transferForm.Hide();

            // Große Downloads, die nicht mehr laufen und auf dem Laufwerk liegen, sind fertig
            foreach (var done in _largeDownloads.Where(kv => large.All(c => c.Transfer.Group != kv.Key)).ToList())
            {
                _largeDownloads.Remove(done.Key);
                var (transfer, drive) = done.Value;
                // The balloon appears only for uncancelled groups whose file exists on the drive.
                // For example, "a/b.zip" on X becomes X:\a\b.zip. Remove also clears the cancel
                // mark.
                if (!_cancelledGroups.Remove(done.Key) && File.Exists(drive.DriveLetter + @":\" + transfer.Name.Replace('/', '\\')))
                    ShowBalloon("Download abgeschlossen", $"„{Path.GetFileName(transfer.Name)}“ ({AppConfig.FormatSize(transfer.Size)}) " +
                        $"liegt auf {drive.DriveLetter}:", ToolTipIcon.Info);
            }
            // Recorded after the completion check, so a download first seen in this tick can only
            // be reported in a later tick.
            foreach (var c in large.Where(c => !c.Transfer.IsUpload))
                _largeDownloads[c.Transfer.Group] = c;
        }
        finally
        {
            // Reset in finally so that one failed poll does not block all later ones.
            _polling = false;
        }
    }

    private async Task StopTransferAsync(string group, string fileName, int port)
    {
        // Marked before the request, so the group is kept out of the completion balloons even if
        // the stop call fails.
        _cancelledGroups.Add(group);
        try
        {
            // The anonymous object serializes to a JSON object with a single "group" property.
            var body = JsonSerializer.Serialize(new { group });
            using var resp = await _rc.PostAsync($"http://127.0.0.1:{port}/job/stopgroup",
                new StringContent(body, Encoding.UTF8, "application/json"));
            AppLogger.Log($"Übertragung {fileName} abgebrochen (HTTP {(int)resp.StatusCode})");
        }
        catch (Exception ex)
        {
            AppLogger.Log($"Abbruch von {fileName} fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Holds only the core/stats fields the poll reads; names are matched case-insensitively via
    /// StatsJson.
    /// </summary>
    private sealed class RcStats
    {
        public List<RcTransfer>? Transferring { get; set; }
    }

    private sealed class RcTransfer
    {
        public string Name { get; set; } = "";
        public long Size { get; set; }
        public long Bytes { get; set; }
        public int Percentage { get; set; }
        public double Speed { get; set; }
        public string Group { get; set; } = "";
        public string DstFs { get; set; } = "";
    }

    // ---------------------------------------------------------------- Tunnel und Updates

    private async Task StartTunnelsAsync()
    {
        try
        {
            var targets = await _api.GetTunnelsAsync();
            // The steps run in sequence; a failure in any of them skips the rest and is only
            // logged.
            await _tunnels.StartAsync(targets, allowElevationPrompt: true);
            await _tunnels.CreateDesktopShortcutsAsync(_api);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Tunnel] Start fehlgeschlagen: " + ex.Message);
        }
    }

    private static async Task CheckForUpdateAsync()
    {
        try
        {
            // When CheckAsync returns a manifest, the update is downloaded here. BuildMenu offers
            // the install once GetPendingVersion reports it.
            var manifest = await UpdateService.CheckAsync();
            if (manifest != null)
                await UpdateService.DownloadAsync(manifest);
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Update] Prüfung fehlgeschlagen: " + ex.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first, so no new poll starts while the services and _rc are
            // being disposed.
            _transferTimer.Dispose();
            _heartbeat.Stop();
            _heartbeat.Dispose();
            _uploadGuard.Stop();
            _officeWatcher.Dispose();
            _tunnels.Dispose();
            _transferForm.Dispose();
            _searchWindow?.Dispose();
            _rc.Dispose();
            // Hidden before disposal so the icon leaves the notification area right away.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
