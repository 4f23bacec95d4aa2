/*
 * Loads the application icon, a tray icon and a logo image from the assembly's embedded resources
 * on first access, then caches them. The app icon tries a resource ending in "drive.ico", then a
 * PNG scaled to 32 pixels, and finally the system's default application icon, so it is never null.
 * The tray icon is derived from it. The logo stays null when nothing matches or loading fails, so
 * a later access searches again. Load errors are logged, not thrown.
 */
using System.Drawing;

namespace SyvoNia.Services;

/// <summary>
/// Laedt Programm-Symbol und Logo aus den eingebetteten Ressourcen.
/// </summary>
public static class ResourceHelper
{
    private static Icon? _appIcon;
    private static Image? _logoImage;
    private static Icon? _trayIcon;

    public static Icon AppIcon
    {
        get
        {
            if (_appIcon == null)
            {
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    // Matches by suffix because manifest resource names carry the namespace and
                    // folder as a prefix; the first match in the list wins.
                    var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("drive.ico"));
                    if (res != null)
                    {
                        using var s = asm.GetManifestResourceStream(res);
                        if (s != null) _appIcon = new Icon(s);
                    }
                    if (_appIcon == null)
                    {
                        // Falls drive.ico nicht geladen werden konnte, versuche das PNG zu laden
                        var pngRes = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("icon-192.png") || n.EndsWith("logo.png"));
                        if (pngRes != null)
                        {
                            using var s = asm.GetManifestResourceStream(pngRes);
                            if (s != null)
                            {
                                using var pngImg = Image.FromStream(s);
                                _appIcon = CreateIconFromImage(pngImg, 32);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Log("Icon laden fehlgeschlagen: " + ex.Message);
                }
                
                // A missing resource or any exception ends here with the system icon, which is
                // then cached, so loading is not retried.
                _appIcon ??= SystemIcons.Application;
            }
            return _appIcon;
        }
    }

    public static Icon TrayIcon => _trayIcon ??= new Icon(AppIcon, SystemInformation.SmallIconSize);

    public static Image? LogoImage
    {
        get
        {
            if (_logoImage == null)
            {
                try
                {
                    var asm = System.Reflection.Assembly.GetExecutingAssembly();
                    var res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("logo.png"));
                    if (res != null)
                    {
                        using var s = asm.GetManifestResourceStream(res);
                        if (s != null)
                        {
                            // Bild kopieren, damit der Stream geschlossen werden kann
                            using var img = Image.FromStream(s);
                            _logoImage = new Bitmap(img);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Log("Logo laden fehlgeschlagen: " + ex.Message);
                }
            }
            return _logoImage;
        }
    }

    /// <summary>Wandelt ein Bild in ein Icon der angegebenen Groesse um.</summary>
    private static Icon CreateIconFromImage(Image image, int size)
    {
        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Stretches the whole image into a size-by-size square, so a non-square source is
            // distorted rather than padded.
            g.DrawImage(image, 0, 0, size, size);
        }
        // GetHicon creates a separate native icon handle, which stays valid after bmp is disposed
        // at the end of the method.
        return Icon.FromHandle(bmp.GetHicon());
    }
}
