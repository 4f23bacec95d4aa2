/*
 * Maps each share host to a fixed loopback address in 127.77.x.x and keeps those mappings in a
 * marked section of the Windows hosts file. The unelevated process checks IsCurrent first. Only if
 * the section differs does ApplyElevated relaunch the entry assembly with --hosts-apply and a
 * Base64 list of ip=host pairs. That elevated run goes through ApplyFromArgs, which validates
 * every pair, rewrites only the marked section and flushes the DNS cache. Format produces the
 * lines that are both written and compared, so the two stay in agreement.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace SyvoNia.Services
{
    /// <summary>
    /// Clientseitige Namensauflösung für WebDAV über den Tunnel.
    /// Jede Freigabe bekommt einen eigenen Loopback-Namen (hostabhängig,
    /// damit mehrere Kunden/Personas auf einem Rechner nicht kollidieren).
    /// Die hosts-Datei wird über einen elevated Hilfsaufruf geschrieben,
    /// der eigentliche Prozess bleibt als Nutzer.
    /// </summary>
    public static class HostsFile
    {
        /// <summary>
        /// Markers are matched after trimming and must appear in this order; everything between
        /// them is replaced as a whole.
        /// </summary>
        private const string Begin = "# >>> SyvoNia-Tunnel (automatisch, nicht bearbeiten)";
        private const string End   = "# <<< SyvoNia-Tunnel";

        /// <summary>
        /// A host starts with a letter or digit, its first label is at most 63 characters, and each
        /// further dot-separated label has 1 to 63 letters, digits or hyphens.
        /// </summary>
        private static readonly Regex ValidHost = new(
            @"^[A-Za-z0-9]([A-Za-z0-9-]{0,62})(\.[A-Za-z0-9-]{1,63})*$",
            RegexOptions.Compiled);

        private static readonly Regex ValidIp = new(
            @"^127\.77\.\d{1,3}\.\d{1,3}$", RegexOptions.Compiled);

        public static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                         "drivers", "etc", "hosts");

        /// <summary>
        /// Deterministische Loopback-Adresse pro Host (FNV-1a-Hash).
        /// Bleibt über Sessions stabil, wächst nicht unbegrenzt.
        /// </summary>
        public static string LoopbackFor(string host)
        {
            // This is the 32-bit FNV-1a offset basis and prime; uint arithmetic wraps, and
            // upper-casing first makes hosts that differ only in case share an address.
            uint h = 2166136261;
            foreach (var c in host.ToUpperInvariant())
            {
                h ^= c;
                h *= 16777619;
            }
            // For example, h = 1000 gives b = (1000 >> 8) % 250 + 1 = 4 and d = 1000 % 250 + 2 =
            // 2, so the address is 127.77.4.2.
            int b = (int)((h >> 8) % 250) + 1;   // 1..250
            int d = (int)(h % 250) + 2;          // 2..251  (0 = Netz, 255 = Broadcast)
            return $"127.77.{b}.{d}";
        }

        /// <summary>Einträge bereits aktuell? (dann kein UAC-Prompt nötig)</summary>
        public static bool IsCurrent(IReadOnlyDictionary<string, string> entries)
        {
            try
            {
                // Any read or access failure falls through to false, so the caller takes the
                // elevated path.
                var wanted = Format(entries);
                var actual = ReadBlock(File.ReadAllLines(FilePath));
                // An ordered comparison works because Format sorts hosts and ReadBlock trims
                // lines; an empty entry set matches a file with no section.
                return actual.SequenceEqual(wanted);
            }
            catch { return false; }
        }

        /// <summary>Trägt die SyvoNia-Sektion elevated ein. false bei abgelehntem Prompt.</summary>
        public static bool ApplyElevated(IReadOnlyDictionary<string, string> entries)
        {
            try
            {
                // Pairs go out as ip=host joined by ';' and Base64-encoded to fit one argument; an
                // empty set is sent as '-', which only removes the section.
                var arg = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    string.Join(";", entries.Select(e => e.Value + "=" + e.Key))));

                // Shell execution with the runas verb raises the UAC prompt; declining it throws,
                // which is logged below, and the method returns false.
                var psi = new ProcessStartInfo(System.Reflection.Assembly.GetEntryAssembly()!.Location,
                    "--hosts-apply " + (arg.Length == 0 ? "-" : arg))
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };

                using var p = Process.Start(psi);
                if (p == null) return false;
                p.WaitForExit(30_000);
                // Success needs exit code 0 within 30 seconds and a file that reads back matching,
                // so a timeout also yields false.
                return p.HasExited && p.ExitCode == 0 && IsCurrent(entries);
            }
            catch (Exception ex)
            {
                AppLogger.Log("[Tunnel] hosts-Datei nicht geändert: " + ex.Message);
                return false;
            }
        }

        /// <summary>Aufruf im elevated Modus: "-" löscht nur die Sektion.</summary>
        public static int ApplyFromArgs(string arg)
        {
            try
            {
                // Returns 0 when written, 2 when a pair fails validation (the file is then
                // untouched), and 1 on any other failure such as bad Base64. The case-insensitive
                // dictionary keeps the later of two same-host pairs.
                var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (arg != "-")
                {
                    var raw = Encoding.UTF8.GetString(Convert.FromBase64String(arg));
                    foreach (var pair in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parts = pair.Split(new[] { '=' }, 2);
                        if (parts.Length != 2 || !ValidIp.IsMatch(parts[0]) || !ValidHost.IsMatch(parts[1]))
                            return 2;
                        entries[parts[1]] = parts[0];
                    }
                }

                var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                var b = lines.FindIndex(l => l.Trim() == Begin);
                var e = lines.FindIndex(l => l.Trim() == End);
                // Only a Begin followed later by an End is removed, both inclusive; otherwise the
                // existing lines are kept.
                if (b >= 0 && e > b)
                    lines.RemoveRange(b, e - b + 1);
                // Trailing blank lines are trimmed so repeated runs don't pile up empty lines
                // before the section.
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
                    lines.RemoveAt(lines.Count - 1);

                if (entries.Count > 0)
                {
                    lines.Add("");
                    lines.Add(Begin);
                    lines.AddRange(Format(entries));
                    lines.Add(End);
                }

                // UTF-8 ohne BOM, so wie ReadAllLines liest: fremde Zeilen mit Umlauten bleiben
                // erhalten. Zeilenende CRLF.
                File.WriteAllText(FilePath, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));

                try
                {
                    // Flushing the resolver cache makes changed names take effect at once; a
                    // failure here doesn't change the exit code.
                    using var flush = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns")
                        { CreateNoWindow = true, UseShellExecute = false });
                    flush?.WaitForExit(5000);
                }
                catch { /* nicht kritisch */ }

                return 0;
            }
            catch { return 1; }
        }

        private static IEnumerable<string> Format(IReadOnlyDictionary<string, string> entries) =>
            entries.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                   .SelectMany(e => new[]
                   {
                       e.Value + " " + e.Key,
                       "::ffff:" + e.Value + " " + e.Key,
                   });

        private static List<string> ReadBlock(string[] lines)
        {
            var b = Array.FindIndex(lines, l => l.Trim() == Begin);
            var e = Array.FindIndex(lines, l => l.Trim() == End);
            // Missing or misordered markers yield an empty block, which IsCurrent treats as no
            // entries.
            if (b < 0 || e <= b) return new List<string>();
            return lines.Skip(b + 1).Take(e - b - 1).Select(l => l.Trim()).ToList();
        }
    }
}
