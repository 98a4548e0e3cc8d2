using System.Text;

namespace GALRALIX.Core;

/// <summary>
/// Writes a Windows shortcut (.lnk) in the Shell Link binary format by hand, as IconBuilder writes
/// .ico, so it needs no COM and works under Mono as on Windows: the header, a LinkInfo naming the
/// target by its local path (ANSI and Unicode), then the description, working folder, arguments and
/// icon as Unicode strings.
/// </summary>
public static class ShellLink
{
    private static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

    private const int HasLinkInfo = 0x02, HasName = 0x04, HasWorkingDir = 0x10,
        HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
    private const int HeaderSize = 0x4C, LinkInfoHeaderSize = 0x24, VolumeIdSize = 0x11;
    private const int ShowNormal = 1, DriveFixed = 3;

    public static void Create(string linkPath, string target, string workingDir, string iconPath,
                              string description, string args = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(linkPath))!);
        using var fs = File.Create(linkPath);
        using var w = new BinaryWriter(fs);

        w.Write(HeaderSize);
        w.Write(LinkClsid.ToByteArray());
        w.Write(HasLinkInfo | HasName | HasWorkingDir | HasArguments | HasIconLocation | IsUnicode);
        // File attributes, three FILETIMEs and the target's size stay zero: the shell reads them
        // from the target itself.
        w.Write(new byte[4 + 8 * 3 + 4]);
        w.Write(0);             // icon index
        w.Write(ShowNormal);
        // Hot key and the reserved fields.
        w.Write(new byte[2 + 2 + 4 + 4]);

        var ansiPath = Encoding.Default.GetBytes(target + "\0");
        var unicodePath = Encoding.Unicode.GetBytes(target + "\0");
        int localBasePath = LinkInfoHeaderSize + VolumeIdSize;
        int suffix = localBasePath + ansiPath.Length;
        int unicodeBasePath = suffix + 1;
        int unicodeSuffix = unicodeBasePath + unicodePath.Length;
        w.Write(unicodeSuffix + 2);     // LinkInfoSize
        w.Write(LinkInfoHeaderSize);
        w.Write(1);                     // VolumeIDAndLocalBasePath
        w.Write(LinkInfoHeaderSize);    // the VolumeID follows the header
        w.Write(localBasePath);
        w.Write(0);                     // no network location
        w.Write(suffix);
        w.Write(unicodeBasePath);
        w.Write(unicodeSuffix);
        // VolumeID: its size, a fixed drive, no serial number, and an empty label right after it.
        w.Write(VolumeIdSize);
        w.Write(DriveFixed);
        w.Write(0);
        w.Write(0x10);
        w.Write((byte)0);
        w.Write(ansiPath);
        w.Write((byte)0);               // empty common path suffix
        w.Write(unicodePath);
        w.Write((ushort)0);

        foreach (var s in new[] { description, workingDir, args, iconPath })
        {
            // Counted in UTF-16 code units, with no terminator.
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        w.Write(0);                     // terminal block
    }
}
