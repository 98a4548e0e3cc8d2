using System.Linq;
using System.Text;
using ZstdSharp;

namespace GALRALIX.Core;

/// <summary>
/// The packed list of files the install put on disk, stored inside the
/// uninstaller's config: newline-joined, Zstd level 19, then base64. Both
/// ends live here so the packing and the unpacking can never drift apart.
/// </summary>
public static class FileList
{
    public static string Pack(IEnumerable<string> relativePaths)
    {
        // The newline is the separator, so a path containing '\n' would come back as two entries.
        var text = string.Join('\n', relativePaths);
        // Empty input gives "" rather than a compressed empty frame, and Unpack maps "" back to an
        // empty list.
        if (text.Length == 0) return "";
        var raw = Encoding.UTF8.GetBytes(text);
        using var outMs = new MemoryStream();
        using (var z = new CompressionStream(outMs, 19))
            z.Write(raw, 0, raw.Length);
        return Convert.ToBase64String(outMs.ToArray());
    }

    /// <summary>
    /// Never throws. Bad base64 or Zstd data reads as an empty list, so a damaged record means "no
    /// files". Entries are trimmed and blank lines dropped.
    /// </summary>
    public static List<string> Unpack(string? packed)
    {
        if (string.IsNullOrEmpty(packed)) return new List<string>();
        try
        {
            using var inMs = new MemoryStream(Convert.FromBase64String(packed));
            using var z = new DecompressionStream(inMs);
            using var reader = new StreamReader(z, Encoding.UTF8);
            return reader.ReadToEnd()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }
        catch { return new List<string>(); }
    }
}
