/*
 * Drives a real TrayApplicationContext against the shared server. Each test connects, which mounts
 * the shares, then builds the tray on the Ui thread. It acts through rebuilt menu clicks or
 * private members reached by reflection, and polls for effects on the drive letters, the rclone
 * logs and the balloon text. It then disposes the tray and unmounts. The tests cover search over
 * mounted shares, transfer progress and cancel, heartbeat disconnect and remount, upload rescue,
 * tunnel forwarding, update postponing, refresh, cache clearing and debug mode.
 */
using System.Net.Sockets;
using System.Text;
using SyvoNia.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Tests;

/// <summary>Der Tray, wie das Programm ihn nach dem Verbinden erzeugt, mit den Stand-ins.</summary>
[Collection("StandIns")]
public class TrayTests
{
    private readonly StandIns _s;
    public TrayTests(StandIns s) => _s = s;

    private async Task<TrayApplicationContext> StartTrayAsync()
    {
        // Mounting happens before the tray exists. The tray receives the resulting drive list, and
        // its constructor runs on the UI thread because it creates controls.
        var drives = await RcloneService.ConnectAsync(_s.Url, "anna", "geheim");
        Assert.NotEmpty(drives);
        return await Ui.Run(() => new TrayApplicationContext(drives, _s.Url, "anna", "geheim"));
    }

    private static async Task StopTrayAsync(TrayApplicationContext tray)
    {
        await Ui.Run(() => tray.Dispose());
        // Unmounting after disposal leaves the drive letters free for the next test.
        RcloneService.UnmountAll();
    }

    /// <summary>Menü wie beim Öffnen neu aufbauen und einen Eintrag (auch im Untermenü) anklicken.</summary>
    private static Task<string> ClickAsync(TrayApplicationContext tray, params string[] path) => Ui.Run(() =>
    {
        Ui.Call(tray, "BuildMenu");
        ToolStripItemCollection items = Ui.Field<NotifyIcon>(tray, "_trayIcon").ContextMenuStrip.Items;
        ToolStripItem item = null!;
        foreach (var step in path)
        {
            // Matching is by prefix because labels carry status. Example: "Cache leeren" matches
            // "Cache leeren (12 MB)". It throws if no item matches.
            item = items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(step));
            // Becomes null for a plain item; that only matters if the path goes on past a leaf.
            items = (item as ToolStripMenuItem)?.DropDownItems!;
        }
        // Captured before the click, which may change the label.
        var text = item.Text;
        item.PerformClick();
        return text;
    });

    private static Task<string> BalloonAsync(TrayApplicationContext tray) =>
        Ui.Run(() => Ui.Field<NotifyIcon>(tray, "_trayIcon").BalloonTipTitle + ": " + Ui.Field<NotifyIcon>(tray, "_trayIcon").BalloonTipText);

    [Fact]
    public async Task Search_ShowsOnlyMountedShares()
    {
        // A directory at P:\ occupies the letter, so only S: Dokumente is mounted.
        Directory.CreateDirectory(@"P:\");   // Projekte bleibt ungemountet
        var tray = await StartTrayAsync();
        try
        {
            await ClickAsync(tray, "Suche");
            var window = await Ui.Run(() => Ui.Field<SearchWindow>(tray, "_searchWindow"));
            await Ui.Run(() => Ui.Field<TextBox>(window, "_searchBox").Text = "txt");
            var list = Ui.Field<ListView>(window, "_resultList");
            // Setting the text starts the search; the test waits until the status reports results.
            Wait.Until(() => Ui.Run(() => Ui.Field<Label>(window, "_statusLabel").Text.Contains("Ergebnis")).Result);
            // Column 4 holds the share name of each result.
            var shares = await Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text).ToList());
            var names = await Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList());
            Assert.Contains("Notizen.txt", names);
            Assert.All(shares, s => Assert.Equal("Dokumente", s));
            Assert.Contains("in anderen Freigaben ausgeblendet", await Ui.Run(() => Ui.Field<Label>(window, "_statusLabel").Text));

            // Wird der Text auf ein Zeichen gekürzt, während eine Suche läuft, bleibt die Liste leer
            var running = await Ui.Run(() =>
            {
                // Both calls start on the UI thread before the first finishes. The first task is
                // awaited, so any results it still applied would show in the list.
                var search = (Task)Ui.Call(window, "PerformSearchAsync", "txt")!;
                Ui.Call(window, "PerformSearchAsync", "t");
                return search;
            });
            await running;
            Assert.Equal(0, await Ui.Run(() => list.Items.Count));
            Assert.Equal("Mindestens 2 Zeichen eingeben...", await Ui.Run(() => Ui.Field<Label>(window, "_statusLabel").Text));
        }
        finally
        {
            await StopTrayAsync(tray);
            Directory.Delete(@"P:\");
        }
    }

    [Fact]
    public async Task Transfers_ShowProgressAnnounceFinishedDownloadAndCancel()
    {
        var tray = await StartTrayAsync();
        var form = Ui.Field<TransferProgressForm>(tray, "_transferForm");
        try
        {
            // 26 MB written straight into the server share. Refresh makes the mount list it, and
            // opening it triggers a download that the progress form shows.
            File.WriteAllBytes(_s.ShareFile("Dokumente", "Film.bin"), new byte[26 * 1024 * 1024]);
            await ClickAsync(tray, "S: Dokumente", "Aktualisieren");
            Wait.Until(() => Ui.Run(() => form.Visible && Ui.Field<Label>(form, "lblFileName").Text == "Film.bin").Result);
            Wait.Until(() => File.Exists(@"S:\Film.bin") && BalloonAsync(tray).Result.StartsWith("Download abgeschlossen"));
            Wait.Until(() => !Ui.Run(() => form.Visible).Result);

            File.WriteAllBytes(_s.ShareFile("Dokumente", "Gross.bin"), new byte[60 * 1024 * 1024]);
            await ClickAsync(tray, "S: Dokumente", "Aktualisieren");
            Wait.Until(() => Ui.Run(() => form.Visible && Ui.Field<Label>(form, "lblFileName").Text == "Gross.bin").Result);
            // The queued "Yes" answers the confirmation box that the cancel button brings up.
            Ui.Answers.Enqueue("Yes");
            await Ui.Run(() => Ui.Field<Button>(form, "btnCancel").PerformClick());
            Wait.Until(() => !Ui.Run(() => form.Visible).Result);
            // The rclone log of the share records the stopped transfer.
            Assert.Contains("Gross.bin: Failed to copy: transfer stopped", File.ReadAllText(Path.Combine(AppConfig.AppDir, "rclone-Dokumente.log")));
            Assert.False(File.Exists(@"S:\Gross.bin"));
            Assert.DoesNotContain("Gross.bin", await BalloonAsync(tray));

            // Kommt die erste Anzeige aus einem Pool-Thread, entsteht das Fenster trotzdem im UI-Thread
            var fresh = await Ui.Run(() => new TransferProgressForm());
            // The first update comes from a pool thread. It must finish within 10 seconds, and the
            // form must still belong to the UI thread afterwards.
            var update = Task.Run(() => fresh.UpdateProgress(new TransferInfo { Name = "Film.bin", Size = 1 }, "S: Dokumente", 0));
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(10000)));
            Assert.False(await Ui.Run(() => fresh.InvokeRequired));
            await Ui.Run(() => fresh.Dispose());
        }
        finally
        {
            await StopTrayAsync(tray);
            File.Delete(_s.ShareFile("Dokumente", "Film.bin"));
            File.Delete(_s.ShareFile("Dokumente", "Gross.bin"));
        }
    }

    [Fact]
    public async Task Heartbeat_DisconnectUnmountsAndReconnectRemounts()
    {
        var tray = await StartTrayAsync();
        var heartbeat = Ui.Field<HeartbeatService>(tray, "_heartbeat");
        try
        {
            _s.StopServer();
            // Checks are called directly, not through the timer; three failures in a row lead here
            // to unmounting and an empty _drives.
            for (int i = 0; i < 3; i++)
                await (Task)Ui.Call(heartbeat, "CheckConnectionAsync")!;
            Wait.Until(() => !Directory.Exists(@"S:\") && !Directory.Exists(@"P:\"));
            Wait.Until(() => BalloonAsync(tray).Result.StartsWith("SyvoNia - Verbindung unterbrochen"));
            Assert.Empty(await Ui.Run(() => Ui.Field<List<MountedDrive>>(tray, "_drives")));

            _s.StartServer();
            // Scheitert der Reconnect (Buchstaben belegt), verbindet der nächste erfolgreiche Ping erneut
            Directory.CreateDirectory(@"S:\");
            Directory.CreateDirectory(@"P:\");
            await (Task)Ui.Call(heartbeat, "CheckConnectionAsync")!;
            // _isReconnecting is read from the test thread, and the icon text is read on the UI
            // thread.
            Wait.Until(() => !Ui.Field<bool>(heartbeat, "_isReconnecting") &&
                             Ui.Run(() => Ui.Field<NotifyIcon>(tray, "_trayIcon").Text).Result.StartsWith("SyvoNia - Reconnect fehlgeschlagen"));
            Directory.Delete(@"S:\");
            Directory.Delete(@"P:\");
            // Once the letters are free, one successful check remounts both shares within 60
            // seconds.
            await (Task)Ui.Call(heartbeat, "CheckConnectionAsync")!;
            Wait.Until(() => Ui.Run(() => Ui.Field<List<MountedDrive>>(tray, "_drives").Count).Result == 2, 60);
            Assert.True(Directory.Exists(@"S:\") && Directory.Exists(@"P:\"));
            Assert.Equal("S: Dokumente", await ClickAsync(tray, "S: Dokumente"));
        }
        finally
        {
            await StopTrayAsync(tray);
        }
    }

    [Fact]
    public async Task UploadGuard_RescuesRefusedNewFileAndLeavesKnownFile()
    {
        var tray = await StartTrayAsync();
        var guard = Ui.Field<UploadGuardService>(tray, "_uploadGuard");
        var log = Path.Combine(AppConfig.AppDir, "rclone-Projekte.log");
        var rescued = Path.Combine(UploadGuardService.RescueDir, "Projekte", "Neu.txt");
        try
        {
            // Waits until the mount lists the server file before writing next to it.
            Wait.Until(() => File.Exists(@"P:\Projektliste.txt"));
            File.WriteAllText(@"P:\Neu.txt", "nicht erlaubt");
            File.AppendAllText(@"P:\Projektliste.txt", "Beta\n");
            // One tick per allowed failure. Each round first waits until the log shows at least
            // that many 403 copy failures for both files, so every tick sees one more refusal.
            for (int tick = 1; tick <= ClientSettings.Current.UploadGuardFailures; tick++)
            {
                Wait.Until(() => Count403(log, "Neu.txt") >= tick && Count403(log, "Projektliste.txt") >= tick);
                await (Task)Ui.Call(guard, "TickAsync")!;
            }
            // The new file was moved off the drive into RescueDir\Projekte, and a balloon named
            // it.
            Assert.False(File.Exists(@"P:\Neu.txt"));
            Assert.Equal("nicht erlaubt", File.ReadAllText(rescued));
            Assert.Contains("„Neu.txt“ konnte auf P: nicht gespeichert werden", await BalloonAsync(tray));
            // Dem Server bekannte Datei bleibt auf dem Laufwerk
            Assert.True(File.Exists(@"P:\Projektliste.txt"));
            Assert.False(File.Exists(Path.Combine(UploadGuardService.RescueDir, "Projekte", "Projektliste.txt")));
        }
        finally
        {
            await StopTrayAsync(tray);
            // Recursive delete, so the next run starts with an empty rescue folder.
            Directory.Delete(Path.Combine(UploadGuardService.RescueDir, "Projekte"), true);
        }
    }

    private static int Count403(string log, string name) =>
        File.ReadAllLines(log).Count(l => l.Contains(" ERROR : " + name + ": Failed to copy") && l.Contains("403"));

    [Fact]
    public async Task Tunnel_ForwardsBytesThroughTheServer()
    {
        var tray = await StartTrayAsync();
        try
        {
            var tunnels = Ui.Field<TunnelClientService>(tray, "_tunnels");
            // HostsReady can become true without elevation because StandIns pre-wrote the hosts
            // entry.
            Wait.Until(() => tunnels.HostsReady && tunnels.Targets.Count == 1);
            using var client = new TcpClient();
            // Retries until the tunnel listens on the loopback address for intranet.example at
            // port 18080.
            Wait.Until(() => { try { client.Connect(HostsFile.LoopbackFor("intranet.example"), 18080); return true; } catch { return false; } });
            Wait.Until(() => ClickAsync(tray, "Intranet").Result == "Intranet: bereit, 1 Verbindung(en)");
            var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
            // Das Ziel antwortet mit mehr als einer WebSocket-Nachricht und schließt: alles muss ankommen
            client.ReceiveTimeout = 30000;
            var answer = new MemoryStream();
            stream.CopyTo(answer);
            // 100,000 bytes are 25,000 repeats of "ping".
            Assert.Equal(string.Concat(Enumerable.Repeat("ping", StandIns.EchoBytes / 4)), Encoding.ASCII.GetString(answer.ToArray()));
        }
        finally
        {
            await StopTrayAsync(tray);
        }
    }

    [Fact]
    public async Task Update_PendingOffersPostponeUntilMaxThenOnlyInstall()
    {
        // Written before the tray starts, so the menu offers 9.9.9 from the start.
        Updates.WritePending("9.9.9");

        var tray = await StartTrayAsync();
        try
        {
            lock (Ui.Offered) Ui.Offered.Clear();
            for (int i = 0; i < UpdateService.MaxPostpones; i++)
            {
                // Each "No" postpones, and the label stays the same for the next click.
                Ui.Answers.Enqueue("No");
                Assert.Equal("Update 9.9.9 installieren", await ClickAsync(tray, "Update"));
            }
            Assert.Equal(UpdateService.MaxPostpones, UpdateService.GetPostpones("9.9.9"));
            // Once the maximum is reached, the box offers only OK.
            Ui.Answers.Enqueue("OK");
            await ClickAsync(tray, "Update");
            lock (Ui.Offered)
            {
                Assert.All(Ui.Offered.Take(UpdateService.MaxPostpones), b => Assert.Equal(new[] { "Yes", "No" }, b));
                Assert.Equal(new[] { "OK" }, Ui.Offered.Last());
            }
            // Die Prüfung scheitert hier sauber (Update-Host nicht auflösbar)
            Wait.Until(() => File.ReadAllText(AppConfig.LogFile).Contains("[Update] Prüfung fehlgeschlagen"));
        }
        finally
        {
            await StopTrayAsync(tray);
            UpdateService.CleanupUpdates();
        }
    }

    [Fact]
    public async Task Refresh_BringsNewServerFileOntoTheDrive()
    {
        var tray = await StartTrayAsync();
        try
        {
            Wait.Until(() => File.Exists(@"S:\Notizen.txt"));
            // Berichte already exists in the copied share data, so the file lands in a subfolder.
            File.WriteAllText(_s.ShareFile("Dokumente", "Berichte/Neu-vom-Server.txt"), "neu");
            await ClickAsync(tray, "S: Dokumente", "Aktualisieren");
            Wait.Until(() => File.Exists(@"S:\Berichte\Neu-vom-Server.txt"));
        }
        finally
        {
            await StopTrayAsync(tray);
            File.Delete(_s.ShareFile("Dokumente", "Berichte/Neu-vom-Server.txt"));
        }
    }

    [Fact]
    public async Task Cache_ShowsSizeAndClears()
    {
        var tray = await StartTrayAsync();
        try
        {
            Wait.Until(() => AppConfig.GetCacheSize() > 0);
            // The label and the balloon are compared against the same formatted size measured
            // here.
            var size = AppConfig.FormatSize(AppConfig.GetCacheSize());
            Assert.Equal($"Cache leeren ({size})", await ClickAsync(tray, "Cache leeren"));
            // Clearing has finished by the time the click returns.
            Assert.Equal(0, AppConfig.GetCacheSize());
            Assert.Equal($"Cache geleert: {size} freigegeben.", await BalloonAsync(tray));
        }
        finally
        {
            await StopTrayAsync(tray);
        }
    }

    [Fact]
    public async Task DebugMode_SwitchesSavesAndLogClears()
    {
        var tray = await StartTrayAsync();
        try
        {
            await ClickAsync(tray, "Debug-Modus");
            Assert.True(DebugLogger.IsEnabled);
            Assert.True(AppSettings.Load().DebugMode);
            // With debug enabled, the connection test writes to the debug log.
            await ClickAsync(tray, "Verbindung testen");
            Wait.Until(() => DebugLogger.GetLogSize() > 0);

            await ClickAsync(tray, "Debug-Modus");
            Assert.False(DebugLogger.IsEnabled);
            Assert.False(AppSettings.Load().DebugMode);
            // The label shows the log size at rebuild time, and clearing works while debug is off.
            Assert.Equal($"Debug-Log löschen ({AppConfig.FormatSize(DebugLogger.GetLogSize())})", await ClickAsync(tray, "Debug-Log löschen"));
            Assert.Equal(0, DebugLogger.GetLogSize());
        }
        finally
        {
            await StopTrayAsync(tray);
            // Removes the saved DebugMode so later tests load default settings.
            File.Delete(AppConfig.SettingsPath);
        }
    }
}
