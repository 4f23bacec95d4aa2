/*
 * Builds the shared environment for the test collections and small helpers for them. StandIns
 * first finds the repository by walking up to stubs\server and copies its non-build files to a new
 * temporary folder. It then starts a TCP echo listener and points data.json at its port. After
 * that it sets XDG_DATA_HOME, RCLONE_BWLIMIT and the current directory, and pre-writes the tunnel
 * hosts entry. Finally it starts the server on a probed free port and extracts rclone. Ui runs one
 * STA WinForms message loop, marshals work onto it and clicks message boxes from a queue. Parallel
 * test runs are disabled because environment variables and the current directory are process-wide.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using SyvoNia.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyvoNia.Tests;

/// <summary>
/// Startet den Server-Stand-in auf einem freien Loopback-Port mit einer Kopie der Beispieldaten,
/// einen Echo-Dienst als Tunnelziel und legt AppDir (XDG_DATA_HOME) und Arbeitsordner frei an.
/// </summary>
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Base address of the server, built from a port probed as free in the constructor.
    /// </summary>
    public string Url { get; }
    public string DataDir { get; }
    public string WorkDir { get; }
    /// <summary>
    /// Built server DLL from the same build configuration as the test binaries.
    /// </summary>
    private readonly string _serverDll;
    private readonly TcpListener _echo;
    private Process? _server;

    public StandIns()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "server"))) dir = dir.Parent!;
        // Takes the configuration from the test output path. Example: ...\bin\Release\net10.0\ is
        // trimmed to ...\bin\Release\net10.0, and the name of its parent directory is "Release".
        var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        _serverDll = Path.Combine(dir.FullName, "stubs", "server", "bin", config, "net10.0", "SyvoNia.StubServer.dll");

        var temp = Path.Combine(Path.GetTempPath(), "syvonia-tests-" + Guid.NewGuid().ToString("N"));
        DataDir = Path.Combine(temp, "server");
        // Files under bin and obj are skipped, so only project and data files are copied.
        foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "server"), "*", SearchOption.AllDirectories)
                     .Where(f => !f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar) &&
                                 !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)))
        {
            // Only the prefix length matters, so the separators in "/stubs/server/" need not
            // match. Example: root C:\r (4 chars) + 14 = 18, and C:\r\stubs\server\data.json
            // yields data.json.
            var target = Path.Combine(DataDir, file.Substring(dir.FullName.Length + "/stubs/server/".Length));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // Port 0 lets the system pick a free port.
        _echo = new TcpListener(IPAddress.Loopback, 0);
        _echo.Start();
        // Not awaited. The loop runs for the lifetime of the fixture, and its task ends with an
        // exception once _echo is stopped.
        _ = EchoLoopAsync();
        var data = Path.Combine(DataDir, "data.json");
        File.WriteAllText(data, File.ReadAllText(data).Replace("127.0.0.1:18081", "127.0.0.1:" + ((IPEndPoint)_echo.LocalEndpoint).Port));

        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(temp, "data"));
        // rclone reads flags from RCLONE_* environment variables, so mounts started later are
        // capped at 8M. The transfer tests observe files of 26 MB and 60 MB while they are still
        // in progress.
        Environment.SetEnvironmentVariable("RCLONE_BWLIMIT", "8M");
        WorkDir = Path.Combine(temp, "work");
        Directory.CreateDirectory(Path.Combine(WorkDir, "drivers", "etc"));
        File.WriteAllText(Path.Combine(WorkDir, "drivers", "etc", "hosts"), "127.0.0.1 localhost\r\n");
        // Relative paths such as drivers\etc\hosts now resolve into WorkDir, so HostsFile works on
        // this copy and not on the system file.
        Environment.CurrentDirectory = WorkDir;
        // Tunnel-Eintrag vorab wie der erhöhte Aufruf, damit der Tray nicht nach Adminrechten fragt
        var host = "intranet.example";
        // Same Base64 "address=name" format as the --hosts-apply argument.
        HostsFile.ApplyFromArgs(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(HostsFile.LoopbackFor(host) + "=" + host)));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StartServer();
        RcloneExtractor.EnsureExtracted();
    }

    public void StartServer()
    {
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{_serverDll}\" --urls {Url} --data \"{Path.Combine(DataDir, "data.json")}\"")
            { UseShellExecute = false });
        using var http = new HttpClient();
        // Polls the health endpoint for up to 60 seconds; any exception, including connection
        // refused, counts as not ready.
        Wait.Until(() => { try { return http.GetAsync(Url + "/api/health").Result.IsSuccessStatusCode; } catch { return false; } }, 60);
    }

    public void StopServer()
    {
        _server?.Kill();
        // Waiting for exit releases the port before a later StartServer reuses the same Url.
        _server?.WaitForExit();
    }

    /// <summary>Datei im Share-Ordner des Servers.</summary>
    public string ShareFile(string share, string rel) => Path.Combine(DataDir, "shares", share, rel);

    /// <summary>Antwortlänge des Echo-Dienstes: mehr als eine WebSocket-Nachricht (64 KB).</summary>
    public const int EchoBytes = 100_000;

    /// <summary>Echo-Dienst: wiederholt die erste Anfrage auf EchoBytes Bytes und schließt dann die Verbindung.</summary>
    private async Task EchoLoopAsync()
    {
        while (true)
        {
            var client = await _echo.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using var c = client;
                var buf = new byte[4096];
                var n = await c.GetStream().ReadAsync(buf, 0, buf.Length);
                // Zero bytes means the peer closed without sending anything.
                if (n == 0) return;
                // Cycles through the n bytes first read. For "ping" (n = 4), byte i is buf[i % 4],
                // giving 25,000 copies. The using then closes the connection after the write.
                var answer = Enumerable.Range(0, EchoBytes).Select(i => buf[i % n]).ToArray();
                await c.GetStream().WriteAsync(answer, 0, answer.Length);
            });
        }
    }

    public void Dispose()
    {
        // Drives are unmounted before the server stops.
        RcloneService.UnmountAll();
        StopServer();
        _echo.Stop();
    }
}

/// <summary>
/// All classes marked [Collection("StandIns")] share one StandIns, created before their first test
/// and disposed after their last.
/// </summary>
[CollectionDefinition("StandIns")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>Ein UI-Thread mit Nachrichtenschleife für alle Formulare der Tests.</summary>
public static class Ui
{
    /// <summary>
    /// The UI thread starts the first time Ui is used.
    /// </summary>
    private static readonly SynchronizationContext Context = StartThread();

    private static SynchronizationContext StartThread()
    {
        SynchronizationContext? ctx = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The context is created on the new thread, so Post runs work there. ready is set only
            // after ctx is assigned, so the caller never reads null.
            ctx = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ctx);
            // A WinForms timer also ticks inside a modal message box loop, so it can answer boxes
            // that block the UI thread.
            var answer = new System.Windows.Forms.Timer { Interval = 200 };
            answer.Tick += (_, _) => AnswerMessageBoxes();
            answer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms requires a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ctx!;
    }

    public static Task<T> Run<T>(Func<Task<T>> work)
    {
        var tcs = new TaskCompletionSource<T>();
        // The posted delegate is async void, so the catch is the only way its exceptions reach the
        // returned task.
        Context.Post(async _ =>
        {
            try { tcs.SetResult(await work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, null);
        return tcs.Task;
    }

    public static Task<T> Run<T>(Func<T> work) => Run(() => Task.FromResult(work()));
    /// <summary>
    /// Wraps an Action as a Run&lt;bool&gt; so callers can await it.
    /// </summary>
    public static Task Run(Action work) => Run(() => { work(); return true; });

    /// <summary>Antworten auf Meldungsfenster: die Schaltfläche mit diesem Text, der Reihe nach.</summary>
    public static readonly Queue<string> Answers = new();
    /// <summary>Welche Schaltflächen die beantworteten Meldungsfenster anboten.</summary>
    public static readonly List<string[]> Offered = new();

    private static void AnswerMessageBoxes()
    {
        // Open forms whose type name is MessageBoxForm count as message boxes. The list is copied
        // before clicking, because clicking closes forms during the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
        {
            var buttons = form.Controls.OfType<Button>().ToList();
            // Without a queued answer, the last button is clicked; for Yes/No that is "No".
            var wanted = Answers.Count > 0 ? Answers.Dequeue() : buttons.Last().Text;
            lock (Offered) Offered.Add(buttons.Select(b => b.Text).ToArray());
            // First throws if no button has the queued text.
            buttons.First(b => b.Text == wanted).PerformClick();
        }
    }

    /// <summary>
    /// Reads a private instance field by name; a wrong name throws.
    /// </summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static object? Call(object target, string name, params object[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);
}

public static class Updates
{
    /// <summary>Legt einen vorgemerkten Installer an, wie DownloadAsync ihn hinterlässt.</summary>
    public static string WritePending(string version)
    {
        // Layout: updates\SyvoNia-Setup-<version>.exe plus pending.json holding Version, Path and
        // Sha256.
        var updates = Directory.CreateDirectory(Path.Combine(AppConfig.AppDir, "updates")).FullName;
        var installer = Path.Combine(updates, "SyvoNia-Setup-" + version + ".exe");
        File.WriteAllText(installer, "kein Installer");
        string sha;
        using (var h = System.Security.Cryptography.SHA256.Create())
            sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "");
        File.WriteAllText(Path.Combine(updates, "pending.json"), $"{{\"Version\":\"{version}\",\"Path\":\"{installer}\",\"Sha256\":\"{sha}\"}}");
        return installer;
    }
}

public static class Wait
{
    public static void Until(Func<bool> condition, int seconds = 30)
    {
        // The condition is tested before any sleep, so a condition that is already true returns at
        // once. Otherwise it polls every 100 ms until the deadline passes.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Bedingung nicht erfüllt");
            Thread.Sleep(100);
        }
    }
}
