using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GALRALIX.Core;

namespace GALRALIX.Setup;

/// <summary>
/// Resolves the logo shown in the installer/uninstaller header. The project's own mark
/// (SetupConfig.LogoPng, a base64 data URI) always wins. If it's not there, fall back to the
/// image embedded as the assembly resource "ui.logo.png", and finally to the .exe's own
/// associated icon. A missing or broken logo must never stop the window from opening --
/// every step degrades gracefully.
/// </summary>
internal static class Branding
{
    /// <summary>Largest side the fallback logo is resized to before base64-encoding. The
    /// project's LogoPng is left untouched.</summary>
    private const int LogoMaxSide = 320;

    /// <summary>A PNG data URI ("data:image/png;base64,..."), or "" when none of the three
    /// sources produced an image.</summary>
    public static string LogoDataUri(SetupConfig cfg, string exePath, int maxSide = LogoMaxSide)
    {
        // A project-supplied logo is passed through as-is, with no resizing or decoding.
        if (!string.IsNullOrEmpty(cfg.LogoPng)) return cfg.LogoPng;
        try
        {
            using Image? src = Load(exePath);
            if (src is null) return "";
            // Capped at 1.0 so small images are never enlarged. Example: a 640x480 image gives
            // 320/640 = 0.5 and is drawn at 320x240.
            double scale = Math.Min(1.0,
                (double)maxSide / Math.Max(src.Width, src.Height));
            // Clamped to at least 1 pixel so an extreme aspect ratio can't produce a zero-size
            // bitmap.
            int w = Math.Max(1, (int)Math.Round(src.Width * scale));
            int h = Math.Max(1, (int)Math.Round(src.Height * scale));
            using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(Color.Transparent);
                g.DrawImage(src, 0, 0, w, h);
            }
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
        }
        catch
        {
            // Any failure to load, draw or encode means no logo rather than an exception.
            return "";
        }
    }

    /// <summary>Embedded-resource logo first, then the .exe's own icon; null when neither
    /// is available.</summary>
    private static Image? Load(string exePath)
    {
        using Stream? res = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ui.logo.png");
        if (res is not null)
        {
            using var ms = new MemoryStream();
            res.CopyTo(ms);
            // Rewind after the copy, or Image.FromStream would start reading at the end.
            ms.Position = 0;
            using Image img = Image.FromStream(ms);
            return new Bitmap(img); // detach from the stream's lifetime
        }

        using Icon? icon = Icon.ExtractAssociatedIcon(exePath);
        // Exceptions from icon extraction propagate to the catch in LogoDataUri.
        return icon?.ToBitmap();
    }
}
