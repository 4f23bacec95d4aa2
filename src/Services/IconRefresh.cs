using System.Runtime.InteropServices;

namespace SyvoNia.Services
{
    /// <summary>
    /// Nach einem Update mit neuem Icon: Windows einmalig über geänderte
    /// Dateizuordnungen benachrichtigen, damit Dateityp und Laufwerk nicht
    /// auf dem alten Symbol hängen bleiben. Läuft beim Start der neuen Version.
    /// </summary>
    public static class IconRefresh
    {
        private const int  SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_FLUSH        = 0x1000;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags,
                                                  IntPtr item1, IntPtr item2);

        /// <summary>Früh beim Start der neuen Version aufrufen.</summary>
        public static void AfterUpdate()
        {
            try
            {
                // Markierung je Version: einmal pro Update, kein Flackern bei
                // jedem normalen Start.
                var marker = Path.Combine(AppConfig.AppDir, "icon-refresh.txt");
                var ver = UpdateService.CurrentVersion;
                // The marker holds the version last refreshed, so the same version skips the
                // notification.
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == ver)
                    return;

                // Notifying before writing the marker means an exception leaves the marker
                // unwritten, and the refresh is tried again on the next start.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);

                // The app directory may not exist yet on a first start.
                Directory.CreateDirectory(AppConfig.AppDir);
                File.WriteAllText(marker, ver);
            }
            catch { }
        }
    }
}
