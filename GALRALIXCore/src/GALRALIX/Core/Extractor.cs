using System.Diagnostics;
using System.Formats.Tar;
using System.Security.Cryptography;
using ZstdSharp;

namespace GALRALIX.Core;

/// <summary>
/// Thrown only after every entry has been written, so on a mismatch the extracted files are already
/// on disk.
/// </summary>
public sealed class HashMismatchException : Exception
{
    public HashMismatchException(string expected, string actual)
        : base($"payload SHA-256 mismatch: expected {expected}, got {actual}") { }
}

public static class Extractor
{
    /// <summary>
    /// Streams the embedded payload out of <paramref name="setupExe"/> and unpacks
    /// it into <paramref name="destDir"/>. Never holds the payload in memory or
    /// writes the compressed stream to disk — it is decompressed and read straight
    /// from the (possibly multi-GB) payload region of the file.
    /// Returns the relative paths of every file extracted, for the uninstaller.
    /// </summary>
    public static List<string> Extract(
        string setupExe, SfxLocation loc, string destDir,
        long expectedBytes, int expectedFiles,
        string expectedSha256,
        Action<ExtractProgress>? onProgress, CancellationToken ct,
        string? redistDir = null)
    {
        destDir = Path.GetFullPath(destDir);
        Directory.CreateDirectory(destDir);
        if (redistDir != null)
            redistDir = Path.GetFullPath(redistDir);

        // Entries under this prefix go to redistDir only when a redistDir is given. Without one
        // they land in destDir under this folder name and count as game files.
        const string redistPrefix = ".ds-redist/";

        using var file = new FileStream(setupExe, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 20);
        // The stream order matters. The bounded view limits reads to the payload region, so the
        // tar reader never runs into the stub or the footer.
        using var bounded = new BoundedStream(file, loc.PayloadOffset, loc.PayloadLength);
        // The hash sits below the decompressor, so it covers the compressed payload bytes exactly
        // as stored, not the unpacked files.
        using var hashing = new HashingStream(bounded);
        using var decompressor = new DecompressionStream(hashing);
        using var tar = new TarReader(decompressor);

        var installed = new List<string>();
        var sw = Stopwatch.StartNew();
        long bytesDone = 0;   // game files only — runtimes don't count toward this
        int filesDone = 0;
        var buf = new byte[1 << 20];
        // Progress callbacks during copying are throttled against this timestamp.
        TimeSpan lastProgress = TimeSpan.Zero;

        TarEntry? entry;
        // With copyData false, DataStream reads straight from the decompressor and is valid only
        // until the next GetNextEntry call. Each file must therefore be fully copied inside this
        // iteration.
        while ((entry = tar.GetNextEntry(copyData: false)) != null)
        {
            ct.ThrowIfCancellationRequested();

            bool isRedist = redistDir != null && entry.Name.StartsWith(redistPrefix, StringComparison.Ordinal);
            string root = isRedist ? redistDir! : destDir;
            string entryName = isRedist ? entry.Name[redistPrefix.Length..] : entry.Name;

            // Trimming leading separators keeps a name like "/x" from being treated as rooted,
            // which would make Path.Combine discard root.
            var rel = entryName.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, rel));
            // Defense in depth: never write outside the selected install folder, even
            // though the payload is built by us. Cheap insurance.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"archive entry escapes the install folder: {entry.Name}");

            if (entry.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using (var w = new FileStream(target, FileMode.Create, FileAccess.Write,
                    FileShare.None, 1 << 20))
                {
                    var src = entry.DataStream;
                    int n;
                    // DataStream can be null for an empty entry; the target is then created as an
                    // empty file.
                    while (src != null && (n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        w.Write(buf, 0, n);
                        if (!isRedist)
                        {
                            bytesDone += n;
                            // At most one report per 120 ms while bytes flow. The per-file report
                            // after the copy is not throttled.
                            if (sw.Elapsed - lastProgress > TimeSpan.FromMilliseconds(120))
                            {
                                lastProgress = sw.Elapsed;
                                onProgress?.Invoke(Snapshot(bytesDone, expectedBytes, filesDone, expectedFiles, sw, rel));
                            }
                        }
                    }
                }
                // A timestamp that cannot be set is ignored; the file content is already complete.
                try { File.SetLastWriteTimeUtc(target, entry.ModificationTime.UtcDateTime); } catch { }
                if (!isRedist)
                {
                    // Paths use platform separators and are relative to destDir. Runtime entries
                    // never enter this list, so the uninstaller never removes them.
                    installed.Add(rel);
                    filesDone++;
                    onProgress?.Invoke(Snapshot(bytesDone, expectedBytes, filesDone, expectedFiles, sw, rel));
                }
            }
            // Symlinks and device files in the payload are ignored.
        }

        // Drain the compressed bytes the tar parser stopped reading before the
        // trailing zero blocks, so the SHA-256 covers the WHOLE payload. No bytes
        // are written to disk.
        var drain = new byte[1 << 20];
        while (hashing.Read(drain, 0, drain.Length) > 0) { }

        // A null or empty expected hash skips verification entirely.
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            var actual = hashing.Hash;
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new HashMismatchException(expectedSha256, actual);
        }

        // Passing the done counts as totals makes the final report read 100% with a zero ETA, even
        // when the expected counts were off.
        onProgress?.Invoke(Snapshot(bytesDone, bytesDone, filesDone, filesDone, sw, ""));
        return installed;
    }

    private static ExtractProgress Snapshot(long done, long total, int files, int filesTotal,
        Stopwatch sw, string cur)
    {
        // The 1 ms floor avoids dividing by zero on an immediate first snapshot. For example, 50
        // MB done in 10 s gives 5 MB/s, and 200 MB remaining gives an ETA of 40 s.
        var secs = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        var bps = done / secs;
        long remaining = Math.Max(total - done, 0);
        // Below 1 byte/s the ETA is reported as zero rather than an enormous value.
        var eta = bps > 1 ? TimeSpan.FromSeconds(remaining / bps) : TimeSpan.Zero;
        return new ExtractProgress(done, total, files, filesTotal, bps, eta, cur);
    }
}
