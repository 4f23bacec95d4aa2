namespace SyvoNia.Models;

/// <summary>
/// Eine laufende Übertragung aus rclone core/stats ("transferring").
/// </summary>
public class TransferInfo
{
    public string Group { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public long Bytes { get; set; }
    public double Speed { get; set; }
    public int Percentage { get; set; }
    public bool IsUpload { get; set; }
}
