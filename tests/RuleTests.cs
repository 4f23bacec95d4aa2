/*
 * Checks rules that need no tray. ClientSettings.FromServer keeps valid server values and replaces
 * invalid ones with defaults. A settings file that cannot be parsed gives default settings.
 * UpdateService drops a pending installer whose bytes changed after its SHA-256 was recorded, or
 * whose version is not newer. An update check in this environment throws HttpRequestException and
 * leaves nothing pending. SearchResultComparer sorts by size with folders grouped first.
 */
using SyvoNia.Forms;
using SyvoNia.Models;
using SyvoNia.Services;

namespace SyvoNia.Tests;

[Collection("StandIns")]
public class RuleTests
{
    /// <summary>
    /// The fixture argument is unused. Membership in the StandIns collection is what gives these
    /// tests its XDG_DATA_HOME and working directory.
    /// </summary>
    public RuleTests(StandIns s) { }

    [Fact]
    public void ClientSettings_FromServer_TakesValidValuesAndFallsBackOnInvalidOnes()
    {
        // Traced results: "1h30m" and "off" are kept; "5 s; rm -rf" becomes "5s"; "--rc" falls
        // back to "256M"; a timeout of 5 becomes 60; 51 failures becomes 3; the false flag is
        // kept.
        var s = ClientSettings.FromServer(new ClientSettings
        {
            VfsCacheMaxAge = "1h30m", VfsCacheMaxSize = "off", VfsWriteBack = "5 s; rm -rf",
            VfsReadAhead = "--rc", MountTimeoutSeconds = 5, UploadGuardFailures = 51, UploadGuardEnabled = false
        });
        Assert.Equal("1h30m", s.VfsCacheMaxAge);
        Assert.Equal("off", s.VfsCacheMaxSize);
        Assert.Equal("5s", s.VfsWriteBack);
        Assert.Equal("256M", s.VfsReadAhead);
        Assert.Equal(60, s.MountTimeoutSeconds);
        Assert.Equal(3, s.UploadGuardFailures);
        Assert.False(s.UploadGuardEnabled);
        // A timeout of 600 is accepted unchanged. A null input yields the defaults, for example a
        // cache age of "24h".
        Assert.Equal(600, ClientSettings.FromServer(new ClientSettings { MountTimeoutSeconds = 600 }).MountTimeoutSeconds);
        Assert.Equal("24h", ClientSettings.FromServer(null).VfsCacheMaxAge);
    }

    [Fact]
    public void AppSettings_BrokenFileGivesDefaults()
    {
        Directory.CreateDirectory(AppConfig.AppDir);
        // Malformed JSON, so Load has to fall back instead of throwing.
        File.WriteAllText(AppConfig.SettingsPath, "{ kaputt");
        var settings = AppSettings.Load();
        Assert.Equal("https://drive.example", settings.ServerUrl);
        Assert.False(settings.AutoConnect);
        Assert.Equal("", settings.DecryptPassword());
        File.Delete(AppConfig.SettingsPath);
    }

    [Fact]
    public void PendingInstaller_IsDroppedWhenChangedAfterDownloadOrNotNewer()
    {
        var installer = Updates.WritePending("9.9.9");
        var updates = Path.GetDirectoryName(installer)!;
        Assert.Equal(installer, UpdateService.GetPendingInstaller());
        // Appending changes the file so that its hash no longer matches pending.json.
        // GetPendingInstaller then returns null and removes the whole updates directory.
        File.AppendAllText(installer, "verändert");
        Assert.Null(UpdateService.GetPendingInstaller());
        Assert.False(Directory.Exists(updates));

        // A pending entry for CurrentVersion is not newer, so it is discarded and the directory is
        // removed as well.
        Updates.WritePending(UpdateService.CurrentVersion);
        Assert.Null(UpdateService.GetPendingVersion());
        Assert.False(Directory.Exists(updates));
    }

    [Fact]
    public async Task UpdateCheck_FailsCleanlyWithoutUpdateHost()
    {
        await Assert.ThrowsAnyAsync<HttpRequestException>(UpdateService.CheckAsync);
        Assert.Null(UpdateService.GetPendingVersion());
    }

    [Fact]
    public void SearchSort_BySizePutsFoldersFirstAndReversesDescending()
    {
        // Column 2 is size. Ascending puts the folder first, then 10 before 20. Descending
        // reverses the whole order, so the folder ends up last.
        ListViewItem Item(string name, long size, bool folder) =>
            new(name) { Tag = new SearchResultItem { FileName = name, FileSize = size, IsFolder = folder } };
        var items = new[] { Item("b.txt", 20, false), Item("Ordner", 0, true), Item("a.txt", 10, false) };

        var ascending = items.OrderBy(i => i, Comparer<ListViewItem>.Create(new SearchResultComparer(2, true).Compare)).Select(i => i.Text);
        Assert.Equal(new[] { "Ordner", "a.txt", "b.txt" }, ascending);
        var descending = items.OrderBy(i => i, Comparer<ListViewItem>.Create(new SearchResultComparer(2, false).Compare)).Select(i => i.Text);
        Assert.Equal(new[] { "b.txt", "a.txt", "Ordner" }, descending);
    }
}
