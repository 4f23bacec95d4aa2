namespace SyvoNia.Models;

/// <summary>
/// Ein Share, wie ihn /api/shares liefert.
/// </summary>
public class ShareInfo
{
    public string Name { get; set; } = "";
    public string DriveLetter { get; set; } = "";
}
