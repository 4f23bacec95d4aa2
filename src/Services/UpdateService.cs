/*
 * Finds, checks and stages client updates but never installs them itself. CheckAsync fetches the
 * channel manifest and its detached signature, verifies the signature against the embedded ECDSA
 * public key before parsing anything, and returns the manifest only when its version is newer than
 * the running assembly. DownloadAsync takes that manifest, fetches the installer over HTTPS from
 * the one allowed host, checks its SHA-256 and optionally its Authenticode signature, and records
 * it in pending.json. On a later start GetPendingInstaller checks that record again and
 * LaunchInstaller runs the setup silently, while postpone.json counts how often the user deferred
 * a given version. All of this state lives as files in the updates folder, which CleanupUpdates
 * deletes as a whole.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SyvoNia.Services;

// Der Updater prüft, lädt und startet den Installer – er installiert nie selbst,
// damit die einzige Installations-/Deinstallationslogik im Setup bleibt.
// Das Manifest wird vor jeder Auswertung gegen den eingebauten öffentlichen
// Schlüssel geprüft, der Installer zusätzlich per SHA-256.
public static class UpdateService
{
    // Öffentlicher Schlüssel zur Prüfung der Manifest-Signatur
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEURgxsRT3PwNczKg1IFFpZU39nj3F\n" +
        "P+IVB0CFsyykAfOt+eGdL0+dXFkiKEIggjuXUjH6fFN/hn6eQK30xST2NA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Matched in IsSignedByUs as a case-insensitive substring of the certificate's simple name or
    /// of its O= subject entry.
    /// </summary>
    private const string SignerName = "Examplesoft AG";

    /// <summary>
    /// Only echoed in the postpone log line here; AddPostpone itself keeps counting past this
    /// value.
    /// </summary>
    public const int MaxPostpones = 3;

    /// <summary>
    /// Managed mirror of a native WinTrust structure, so field order and types must match the
    /// native layout, since the native side reads it by offset and cbStruct comes from
    /// Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Managed mirror of the native trust data block; pFile points to an unmanaged copy of
    /// WINTRUST_FILE_INFO, so both layouts must stay in step with the native definitions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;           // WTD_UI_NONE
        public uint fdwRevocationChecks;  // WTD_REVOKE_NONE
        public uint dwUnionChoice;        // WTD_CHOICE_FILE
        public IntPtr pFile;
        public uint dwStateAction;        // WTD_STATEACTION_VERIFY / _CLOSE
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Returns 0 when the file's signature verifies; IsSignedByUs treats every other value as
    /// failure.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WINTRUST_DATA data);

    /// <summary>
    /// The environment variable picks the channel, and only lowercase letters, digits and hyphens
    /// are accepted, so "beta" selects beta.json while "Beta" or "../x" fall back to stable.json.
    /// </summary>
    private static string ManifestUrl
    {
        get
        {
            var channel = Environment.GetEnvironmentVariable("SYVONIA_UPDATE_CHANNEL");
            return string.IsNullOrEmpty(channel) || !Regex.IsMatch(channel, "^[a-z0-9-]+$")
                ? "https://updates.example/syvonia/client-windows/stable.json"
                : $"https://updates.example/syvonia/client-windows/{channel}.json";
        }
    }

    public static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Normalized so that comparisons with manifest versions do not depend on how many parts each
    /// version has.
    /// </summary>
    private static Version Current => Norm(Version.Parse(CurrentVersion));

    // Abgelegte Update-Kopien und die Vormerkung bleiben im eigenen Verzeichnis
    // unter appDir (nie im Install-Ordner)
    private static string UpdateDir => Path.Combine(AppConfig.AppDir, "updates");
    private static string PendingFile => Path.Combine(UpdateDir, "pending.json");
    private static string PostponeFile => Path.Combine(UpdateDir, "postpone.json");

    public static async Task<Manifest?> CheckAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SyvoNia-Client/" + CurrentVersion);

        // Both requests throw on network or HTTP errors, and CheckAsync does not catch them, so
        // its callers must.
        var bytes = await http.GetByteArrayAsync(ManifestUrl);
        var sigB64 = await http.GetStringAsync(ManifestUrl + ".sig");

        // Signatur prüfen, bevor auch nur ein Wert aus dem Manifest gelesen wird
        var ecdsa = SignerUtilities.GetSigner("SHA-256withECDSA");
        // The PEM yields the public key parameter, and false sets the signer up for verification
        // rather than signing.
        ecdsa.Init(false, (AsymmetricKeyParameter)new PemReader(new StringReader(PublicKeyPem)).ReadObject());
        var sig = Convert.FromBase64String(sigB64.Trim());
        // Expects a DER-encoded ECDSA signature over the raw manifest bytes; a raw r||s signature
        // fails. The signer hashes with SHA-256 itself.
        ecdsa.BlockUpdate(bytes, 0, bytes.Length);
        if (!ecdsa.VerifySignature(sig))
        {
            AppLogger.Log("[Update] Manifest-Signatur ungültig – ignoriert");
            return null;
        }

        var m = JsonSerializer.Deserialize<Manifest>(bytes, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        // A validly signed manifest for another component is rejected here, so it is never applied
        // to this client.
        if (m == null || m.Component != "client-windows") return null;

        // Version.Parse throws on a malformed string. Example: a manifest version "2.5" normalizes
        // to 2.5.0, and with 2.4.1 installed it is newer, so the manifest is returned.
        var avail = Norm(Version.Parse(m.Version));
        AppLogger.Log($"[Update] installiert {Current}, verfügbar {avail}");
        return avail > Current ? m : null;
    }

    // Lädt den Installer, prüft SHA-256 und (sobald sie gesetzt ist) die
    // Authenticode-Signatur und merkt ihn zum Einspielen beim nächsten Start vor
    public static async Task<bool> DownloadAsync(Manifest m)
    {
        // Created up front because both the download and pending.json are written into this
        // folder.
        Directory.CreateDirectory(UpdateDir);
        var uri = new Uri(m.Url);
        // The installer URL from the manifest is only followed over HTTPS to the single expected
        // host, compared case-insensitively.
        if (uri.Scheme != "https" ||
            !uri.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase))
        {
            AppLogger.Log("[Update] Download-Adresse nicht erlaubt: " + m.Url);
            return false;
        }

        // The file name uses the normalized version, so a manifest version "2.5" gives
        // SyvoNia-Setup-2.5.0.exe.
        var target = Path.Combine(UpdateDir, "SyvoNia-Setup-"
            + Norm(Version.Parse(m.Version)).ToString(3) + ".exe");
        // An existing file whose hash already matches is reused instead of being downloaded again.
        if (!File.Exists(target) || !Sha(target).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            // The download goes to a .download file first, so a partial or mismatched file never
            // sits under the final name.
            var tmp = target + ".download";
            using (var src = await http.GetStreamAsync(uri))
            using (var dst = File.Create(tmp))
                await src.CopyToAsync(dst);
            if (!Sha(tmp).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                AppLogger.Log("[Update] SHA-256 stimmt nicht – verworfen");
                return false;
            }
            // File.Move does not overwrite, so an older copy under the same name is removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
        }

        // Authenticode is checked only when the manifest marks the installer as signed, and this
        // applies to a reused file as well.
        if (m.Signed && !IsSignedByUs(target))
        {
            File.Delete(target);
            AppLogger.Log("[Update] Authenticode-Signatur fehlt/falsch – verworfen");
            return false;
        }

        // The record keeps version, path and hash so that GetPendingInstaller can check the file
        // again before it is launched.
        File.WriteAllText(PendingFile,
            JsonSerializer.Serialize(new Pending(m.Version, target, m.Sha256)));
        AppLogger.Log("[Update] " + m.Version + " geprüft und für den nächsten Start vorgemerkt");
        return true;
    }

    public static string? GetPendingVersion()
    {
        // GetPendingInstaller validates the record and clears the folder when the record is stale,
        // so a version is reported only when a usable installer exists.
        if (GetPendingInstaller() == null) return null;
        try
        {
            return JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile))?.Version;
        }
        catch { return null; }
    }

    public static int GetPostpones(string version)
    {
        try
        {
            var p = File.Exists(PostponeFile)
                ? JsonSerializer.Deserialize<Postpone>(File.ReadAllText(PostponeFile))
                : null;
            // A count stored for a different version reads as 0, so each new release starts its
            // postpone count afresh.
            return p != null && p.Version == version ? p.Count : 0;
        }
        catch { return 0; }
    }

    // Merkt einen Aufschub für diese Version (eine andere Version beginnt neu)
    // und liefert den neuen Stand zurück
    public static int AddPostpone(string version)
    {
        // Write failures are swallowed, so the returned count can be higher than what is actually
        // stored on disk.
        var n = GetPostpones(version) + 1;
        try
        {
            Directory.CreateDirectory(UpdateDir);
            File.WriteAllText(PostponeFile,
                JsonSerializer.Serialize(new Postpone(version, n)));
        }
        catch { }
        AppLogger.Log($"[Update] Installation von {version} verschoben ({n}/{MaxPostpones})");
        return n;
    }

    public static string? GetPendingInstaller()
    {
        try
        {
            if (!File.Exists(PendingFile)) return null;
            var p = JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile));
            // A pending version that is not newer than the running one is already installed, so
            // the folder is cleared.
            if (p == null || Norm(Version.Parse(p.Version)) <= Current) { CleanupUpdates(); return null; }
            // The hash is recomputed on every call, so a file changed after download is discarded
            // rather than launched.
            if (!File.Exists(p.Path) || !Sha(p.Path).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                CleanupUpdates();
                return null;
            }
            return p.Path;
        }
        catch (Exception ex)
        {
            // Unlesbare oder unpassende Vormerkung nie dauerhaft das Update anhalten lassen
            AppLogger.Log("[Update] Vormerkung unlesbar: " + ex.Message);
            CleanupUpdates();
            return null;
        }
    }

    // Startet den Installer still und wartet höchstens probe auf sein Ende;
    // läuft er danach noch, gilt der Start als gelungen.
    public static bool LaunchInstaller(string path, TimeSpan probe)
    {
        try
        {
            AppLogger.Log("[Update] starte " + Path.GetFileName(path));
            var psi = new ProcessStartInfo(path,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SYVONIARESTART");
            // Shell execution lets Windows show the elevation prompt if the installer requires
            // administrator rights.
            psi.UseShellExecute = true;
            using var p = Process.Start(psi);
            if (p == null) return false;
            // Example: with a 5 s probe, an installer that exits after 2 s with code 0 counts as
            // success and one with code 1 as failure; one still running after 5 s counts as
            // success.
            if (p.WaitForExit((int)probe.TotalMilliseconds))
            {
                AppLogger.Log($"[Update] Installer beendet mit Code {p.ExitCode}");
                return p.ExitCode == 0;
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLogger.Log("[Update] Start fehlgeschlagen: " + ex.Message);
            return false;
        }
    }

    public static void CleanupUpdates()
    {
        // Removes downloaded installers, pending.json and postpone.json together; any failure is
        // ignored.
        try { if (Directory.Exists(UpdateDir)) Directory.Delete(UpdateDir, true); } catch { }
    }

    private static string Sha(string file)
    {
        using var s = File.OpenRead(file);
        using var sha = SHA256.Create();
        // Produces uppercase hex without dashes, and callers compare it case-insensitively with
        // the manifest hash.
        return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
    }

    // Versionen auf drei Teile normieren: fehlender Build bedeutet 0
    private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    // Windows prüft die Authenticode-Signatur; zusätzlich muss das
    // Signaturzertifikat auf den eigenen Namen lauten.
    private static bool IsSignedByUs(string file)
    {
        // The operating system's trust check runs first; the certificate name is only checked when
        // it returns 0.
        if (WinVerifyTrustFile(file) != 0) return false;
        try
        {
            // Reads the signer certificate from the file's Authenticode signature; any exception
            // counts as not signed by us.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return cert.GetNameInfo(X509NameType.SimpleName, false)
                       .Contains(SignerName, StringComparison.OrdinalIgnoreCase)
                || cert.Subject.Contains("O=" + SignerName, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static int WinVerifyTrustFile(string path)
    {
        var info = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // The file info is copied to unmanaged memory because WINTRUST_DATA refers to it through
        // pFile; it is freed in finally after the call returns.
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(info, pInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                   // WTD_UI_NONE
                fdwRevocationChecks = 0,          // WTD_REVOKE_NONE
                dwUnionChoice = 1,                // WTD_CHOICE_FILE
                pFile = pInfo,
                dwStateAction = 0,                // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00000080,         // WTD_USE_DEFAULT_OSVER_CHECK
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(IntPtr.Zero, action, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(pInfo);
        }
    }

    // Feldnamen entsprechen dem JSON des Updateservers
    public sealed class Manifest
    {
        public string Component { get; set; } = "";
        public string Version { get; set; } = "0.0.0";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public bool Signed { get; set; }
        public string? MinVersion { get; set; }
        public string? Notes { get; set; }
    }

    private sealed record Pending(string Version, string Path, string Sha256);
    private sealed record Postpone(string Version, int Count);
}
