using System.Text;

namespace GALRALIX.Core;

/// <summary>Where the parts of a setup file lie. The stub runs from the start of the file up to the
/// config.</summary>
public sealed record SfxLocation(long ConfigOffset, long ConfigLength, long PayloadOffset, long PayloadLength)
{
    public long StubLength => ConfigOffset;
}

/// <summary>
/// A setup file is the stub, the config JSON (UTF-8), the payload, then a footer at the very end: config
/// offset, config length, payload offset and payload length as little-endian 64-bit numbers, then the
/// 8-byte magic. An uninstaller has the same layout with a payload length of 0.
/// </summary>
public static class SfxFormat
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GLXSFX01");
    public const int FooterLength = 4 * 8 + 8;

    public static void WriteFooter(Stream output, long configOffset, long configLength,
                                   long payloadOffset, long payloadLength)
    {
        using var w = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
        w.Write(configOffset);
        w.Write(configLength);
        w.Write(payloadOffset);
        w.Write(payloadLength);
        w.Write(Magic);
    }

    /// <summary>Null for a file without a valid footer: too short, no magic, or parts that don't lie
    /// in order before the footer.</summary>
    public static SfxLocation? TryRead(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            long end = fs.Length - FooterLength;
            if (end < 0) return null;
            fs.Position = end;
            using var r = new BinaryReader(fs);
            var loc = new SfxLocation(r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64());
            if (!r.ReadBytes(Magic.Length).SequenceEqual(Magic)) return null;
            bool inOrder = loc.ConfigOffset >= 0 && loc.ConfigLength >= 0 && loc.PayloadLength >= 0
                && loc.ConfigOffset + loc.ConfigLength <= loc.PayloadOffset
                && loc.PayloadOffset + loc.PayloadLength <= end;
            return inOrder ? loc : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>Null when the setup file carries no config.</summary>
    public static string? ReadConfigJson(string path, SfxLocation loc)
    {
        if (loc.ConfigLength == 0) return null;
        using var fs = File.OpenRead(path);
        using var reader = new StreamReader(new BoundedStream(fs, loc.ConfigOffset, loc.ConfigLength), Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
