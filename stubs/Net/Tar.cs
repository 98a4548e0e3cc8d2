// Stands in for System.Formats.Tar (.NET 7+), which net48 lacks: the reading calls Extractor makes,
// handed on to SharpZipLib's TarInputStream.
using System.Text;
using ICSharpCode.SharpZipLib.Tar;

namespace System.Formats.Tar;

public enum TarEntryType : byte
{
    V7RegularFile = 0,
    RegularFile = (byte)'0',
    HardLink = (byte)'1',
    SymbolicLink = (byte)'2',
    CharacterDevice = (byte)'3',
    BlockDevice = (byte)'4',
    Directory = (byte)'5',
    Fifo = (byte)'6',
}

public sealed class TarReader(Stream archiveStream) : IDisposable
{
    private readonly TarInputStream _tar = new(archiveStream, Encoding.UTF8) { IsStreamOwner = false };

    /// <summary>With copyData false the entry's DataStream reads straight from the archive and is
    /// valid only until the next call.</summary>
    public TarEntry? GetNextEntry(bool copyData = false)
    {
        var entry = _tar.GetNextEntry();
        if (entry is null) return null;
        Stream? data = entry.IsDirectory ? null : _tar;
        if (copyData && data != null)
        {
            var copy = new MemoryStream();
            _tar.CopyEntryContents(copy);
            copy.Position = 0;
            data = copy;
        }
        return new TarEntry(entry, data);
    }

    public void Dispose() => _tar.Dispose();
}

public sealed class TarEntry
{
    internal TarEntry(ICSharpCode.SharpZipLib.Tar.TarEntry entry, Stream? data)
    {
        Name = entry.Name;
        EntryType = (TarEntryType)entry.TarHeader.TypeFlag;
        ModificationTime = new DateTimeOffset(DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc));
        DataStream = data;
    }

    public string Name { get; }
    public TarEntryType EntryType { get; }
    public DateTimeOffset ModificationTime { get; }
    public Stream? DataStream { get; }
}
