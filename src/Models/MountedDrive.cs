namespace SyvoNia.Models;

/// <summary>
/// Ein als Laufwerksbuchstabe eingehängter Share (ein rclone-Prozess mit eigenem RC-Port).
/// </summary>
public class MountedDrive
{
    public string DriveLetter { get; set; } = "";
    public string ShareName { get; set; } = "";
    public int RcPort { get; set; }
}
