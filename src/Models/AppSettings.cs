using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyvoNia.Services;

namespace SyvoNia.Models;

/// <summary>
/// Lokale Einstellungen (settings.json im App-Verzeichnis).
/// Das Passwort liegt nur mit DPAPI für den aktuellen Benutzer verschlüsselt vor.
/// </summary>
public class AppSettings
{
    public string ServerUrl { get; set; } = "https://drive.example";
    public string Username { get; set; } = "";
    public string EncryptedPassword { get; set; } = "";
    public bool SaveLogin { get; set; }
    public bool AutoConnect { get; set; }
    public bool AutoStart { get; set; }
    public bool DebugMode { get; set; }

    /// <summary>
    /// Lädt die Einstellungen; fehlt die Datei oder ist sie defekt, gelten die Vorgaben.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppConfig.SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppConfig.SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            AppLogger.Log("Einstellungen nicht lesbar: " + ex.Message);
        }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppConfig.AppDir);
        File.WriteAllText(AppConfig.SettingsPath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void EncryptPassword(string password)
    {
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
        EncryptedPassword = Convert.ToBase64String(data);
    }

    /// <summary>
    /// Entschlüsselt das gespeicherte Passwort; leer, wenn keins da oder nicht lesbar.
    /// </summary>
    public string DecryptPassword()
    {
        if (string.IsNullOrEmpty(EncryptedPassword)) return "";
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(EncryptedPassword), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            AppLogger.Log("Passwort nicht entschlüsselbar: " + ex.Message);
            return "";
        }
    }
}
