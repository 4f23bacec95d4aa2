/*
 * Applies per-user Windows settings under HKCU. SetAutoStart adds or removes a Run entry holding
 * the quoted executable path, and RevertLegacySecuritySettings removes two policy values when they
 * hold exact known values, guarded by a marker file. Both methods catch and log every exception,
 * so callers never see registry errors.
 */
using System.IO;
using Microsoft.Win32;

namespace SyvoNia.Services;

// Windows-Einstellungen des Clients: Autostart und Rückbau früher gesetzter Sicherheitswerte
public static class WindowsConfig
{
    // Autostart-Eintrag HKCU\...\Run ein-/ausschalten (unter dem interaktiven Nutzer -> ohne UAC)
    public static void SetAutoStart(bool enable)
    {
        try
        {
            // Opened writable; if the Run key is missing, the call does nothing.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key != null)
            {
                if (enable)
                {
                    var exe = Application.ExecutablePath;
                    // Quoted so that a path containing spaces starts as one executable.
                    key.SetValue("SyvoNia", "\"" + exe + "\"");
                    AppLogger.Log("Autostart aktiviert");
                }
                else
                {
                    // false makes a missing value harmless, so disabling twice causes no error.
                    key.DeleteValue("SyvoNia", false);
                    AppLogger.Log("Autostart deaktiviert");
                }
            }
        }
        catch (Exception ex) { AppLogger.Log("Autostart Fehler: " + ex.Message); }
    }

    // Hebt früher gesetzte Werte auf (LowRiskFileTypes für ausführbare Dateien,
    // SaveZoneInformation = 1) - nur wenn der Marker .security_configured existiert
    // oder genau diese Dateitypliste gesetzt ist.
    public static void RevertLegacySecuritySettings()
    {
        var marker = Path.Combine(AppConfig.AppDir, ".security_configured");
        try
        {
            using var assoc = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Associations", true);
            // Proceeds only when the marker exists or the exact executable list is present;
            // otherwise the user's own settings stay untouched.
            if (!File.Exists(marker)
                && assoc?.GetValue("LowRiskFileTypes") as string != ".exe;.msi;.bat;.cmd;.ps1;.vbs;.reg")
                return;

            if (assoc?.GetValue("LowRiskFileTypes") as string == ".exe;.msi;.bat;.cmd;.ps1;.vbs;.reg")
            {
                assoc.DeleteValue("LowRiskFileTypes", false);
                AppLogger.Log("[Sicherheit] LowRiskFileTypes zurückgesetzt");
            }
            using var attach = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Attachments", true);
            // Only the value 1 is removed; any other SaveZoneInformation setting is kept.
            if (attach?.GetValue("SaveZoneInformation") is int zone && zone == 1)
            {
                attach.DeleteValue("SaveZoneInformation", false);
                AppLogger.Log("[Sicherheit] SaveZoneInformation zurückgesetzt");
            }
            // The marker is deleted last, so an exception earlier leaves it in place and the next
            // call tries again.
            if (File.Exists(marker)) File.Delete(marker);
        }
        catch (Exception ex) { AppLogger.Log("[Sicherheit] Zurücksetzen fehlgeschlagen: " + ex.Message); }
    }
}
