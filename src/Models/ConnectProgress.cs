namespace SyvoNia.Models;

/// <summary>
/// Fortschritt beim Verbinden (0..100) mit Statustext für das Login-Formular.
/// </summary>
public class ConnectProgress
{
    public int Percentage { get; set; }
    public string Status { get; set; } = "";
}
