using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GALRALIX.Core;

/// <summary>
/// Builds setup.ico — Windows only picks one size per context, so the .ico has
/// to carry its own 16/24/32/48/64/128/256 frames. Each frame is a 32-bit BMP
/// (BITMAPINFOHEADER + BGRA rows, bottom-up + AND mask) rather than a nested
/// PNG.
/// </summary>
public static class IconBuilder
{
    public static readonly int[] Sizes = { 16, 24, 32, 48, 64, 128, 256 };

    /// <summary>Byte length of the DIB frame <see cref="Dib"/> builds at this size.</summary>
    public static int FrameLength(int side) => 40 + side * side * 4 + side * MaskStride(side);

    /// <summary>
    /// Each AND-mask row holds 1 bit per pixel, padded to a 4-byte boundary: 16 or 24 gives 4
    /// bytes, 48 gives 8, 256 gives 32.
    /// </summary>
    private static int MaskStride(int side) => (side + 31) / 32 * 4;

    public static List<byte[]> Frames(string sourceImage)
    {
        using var src = Image.FromFile(sourceImage);
        return Frames(src);
    }

    public static List<byte[]> Frames(Image source)
    {
        // Square-pad so non-square sources (rare for an app icon) aren't stretched.
        int side = Math.Max(source.Width, source.Height);
        using var square = new Bitmap(side, side, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(square))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(Color.Transparent);
            // Centred in the padded square. For example, a 300x200 source sits at (0, 50) in a
            // 300x300 square.
            g.DrawImage(source, (side - source.Width) / 2, (side - source.Height) / 2,
                source.Width, source.Height);
        }
        // Frames come out in the same order as Sizes; FromImage relies on that order for its
        // directory entries.
        return Sizes.Select(s => Dib(square, s)).ToList();
    }

    private static byte[] Dib(Bitmap square, int side)
    {
        using var bmp = new Bitmap(side, side, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(Color.Transparent);
            g.DrawImage(square, 0, 0, side, side);
        }

        var buf = new byte[FrameLength(side)];
        WriteInt(buf, 0, 40);           // biSize
        WriteInt(buf, 4, side);         // biWidth
        WriteInt(buf, 8, side * 2);     // biHeight = 2*side (.ico counts XOR+AND)
        WriteShort(buf, 12, 1);         // biPlanes
        WriteShort(buf, 14, 32);        // biBitCount
        // biSizeImage counts only the colour rows. Bytes 16–19 (compression) and 24–39 stay zero,
        // meaning uncompressed.
        WriteInt(buf, 20, side * side * 4);

        var data = bmp.LockBits(new Rectangle(0, 0, side, side),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[side * 4];
            for (int i = 0; i < side; i++)
            {
                // DIB is bottom-up: the bitmap's last row is our first entry row.
                Marshal.Copy(data.Scan0 + (side - 1 - i) * data.Stride, row, 0, row.Length);
                // Colour rows start right after the 40-byte header; the mask follows them at 40 +
                // side*side*4.
                Array.Copy(row, 0, buf, 40 + i * row.Length, row.Length);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return buf;   // AND mask stays zeroed — the 32-bit channel carries alpha
    }

    private static void WriteInt(byte[] buf, int at, int value) =>
        BitConverter.TryWriteBytes(buf.AsSpan(at), value);

    private static void WriteShort(byte[] buf, int at, ushort value) =>
        BitConverter.TryWriteBytes(buf.AsSpan(at), value);

    /// <summary>Writes a multi-size .ico built from <paramref name="sourceImage"/>.</summary>
    public static void FromImage(string sourceImage, string outIco)
    {
        var frames = Frames(sourceImage);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outIco))!);
        using var fs = File.Create(outIco);
        using var w = new BinaryWriter(fs);
        // Header: reserved 0, type 1 (icon), then the frame count.
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)Sizes.Length);
        // Frame data starts after the 6-byte header and one 16-byte entry per size: 6 + 16*7 =
        // 118.
        int offset = 6 + 16 * Sizes.Length;
        for (int i = 0; i < Sizes.Length; i++)
        {
            // Width and height are single bytes here, and 0 stands for 256.
            byte dim = Sizes[i] >= 256 ? (byte)0 : (byte)Sizes[i];
            w.Write(dim); w.Write(dim);
            w.Write((byte)0); w.Write((byte)0);
            w.Write((ushort)1); w.Write((ushort)32);
            // Each entry's length and offset must match the bytes written below in the same order,
            // or the frames are misread.
            w.Write(frames[i].Length); w.Write(offset);
            offset += frames[i].Length;
        }
        foreach (var f in frames) w.Write(f);
    }
}
