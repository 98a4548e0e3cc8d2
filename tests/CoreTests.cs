/*
 * Unit tests that run the setup core in-process against a fresh temp folder. Each test builds a
 * zstd-compressed tar payload in memory and wraps it into a setup file laid out as stub bytes,
 * config JSON, payload and footer. It then drives Extractor, InstallEngine, UninstallEngine,
 * FileList, IconBuilder or ShellLink on that folder. Each instance gets its own GUID folder and
 * registry key name, and Dispose removes both. WriteSetup stores the payload hash on the shared
 * config before serializing it, so it must run before any step that reads the config.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using GALRALIX.Core;
using ICSharpCode.SharpZipLib.Tar;
using Microsoft.Win32;
using ZstdSharp;

namespace GALRALIX.Tests;

public class CoreTests : IDisposable
{
    /// <summary>
    /// A GUID in the name gives every test instance a separate folder, so concurrently running
    /// tests do not see each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "glx-core-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The GUID key name keeps each test's uninstall entry apart; Dispose unregisters by this same
    /// name.
    /// </summary>
    private readonly SetupConfig _cfg = new() { ProductName = "Test Game", RegistryKey = "GlxTest" + Guid.NewGuid().ToString("N") };

    public CoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Called even when the test never installed anything, so every test leaves no registry
        // entry behind.
        InstallRecord.UnregisterUninstall(_cfg);
        Directory.Delete(_dir, true);
    }

    private static byte[] Payload(params (string Name, string Text)[] files)
    {
        var ms = new MemoryStream();
        // Disposing the tar stream closes the zstd stream and flushes its final frame before
        // ms.ToArray reads the bytes; MemoryStream.ToArray still works after the stream is closed.
        using (var tar = new TarOutputStream(new CompressionStream(ms), Encoding.UTF8))
            foreach (var (name, text) in files)
            {
                var data = Encoding.UTF8.GetBytes(text);
                var entry = TarEntry.CreateTarEntry(name);
                // The tar header records the size before the data, so it has to match the bytes
                // written next.
                entry.Size = data.Length;
                tar.PutNextEntry(entry);
                tar.Write(data, 0, data.Length);
                tar.CloseEntry();
            }
        return ms.ToArray();
    }

    /// <summary>A setup file as the setup maker writes it: stub, config, payload, footer.</summary>
    private SfxLocation WriteSetup(string path, byte[] payload)
    {
        // Uppercase hex with the dashes stripped, e.g. "3A-7F-..." becomes "3A7F...". It is set
        // before ToJson so the embedded config carries it.
        using (var sha = SHA256.Create())
            _cfg.PayloadSha256 = BitConverter.ToString(sha.ComputeHash(payload)).Replace("-", "");
        var stub = Encoding.ASCII.GetBytes("stub");
        var json = Encoding.UTF8.GetBytes(_cfg.ToJson());
        using (var fs = File.Create(path))
        {
            fs.Write(stub);
            fs.Write(json);
            fs.Write(payload);
            // The arguments are config offset, config length, payload offset and payload length.
            // With the 4-byte stub, the config starts at 4 and the payload starts at 4 +
            // json.Length.
            SfxFormat.WriteFooter(fs, stub.Length, json.Length, stub.Length + json.Length, payload.Length);
        }
        // Reads the footer back from disk; the null-forgiving operator assumes the file just
        // written is well formed.
        return SfxFormat.TryRead(path)!;
    }

    private string InstallDir => Path.Combine(_dir, "game");

    private void Install(params (string Name, string Text)[] files)
    {
        // A new file name per call lets a test install twice without overwriting the previous
        // setup file.
        var setup = Path.Combine(_dir, "setup" + Guid.NewGuid().ToString("N") + ".exe");
        var loc = WriteSetup(setup, Payload(files));
        InstallEngine.Install(setup, loc, _cfg, InstallDir, null, null, CancellationToken.None);
    }

    /// <summary>
    /// Opened read-only; the result is null once the entry is gone, which the uninstall test
    /// asserts.
    /// </summary>
    private static RegistryKey? Entry(SetupConfig cfg) => Registry.LocalMachine.OpenSubKey(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + cfg.RegistryKey);

    [Fact]
    public void Extract_RoutesRuntimesAndReportsTotals()
    {
        var setup = Path.Combine(_dir, "setup.exe");
        var loc = WriteSetup(setup, Payload(("Game.exe", "game"), ("data/a.txt", "abc"), (".ds-redist/vc.exe", "vc")));
        var reports = new List<ExtractProgress>();
        var redist = Path.Combine(_dir, "redist");

        // Expected totals are 7 bytes ("game" 4 + "abc" 3) and 2 files: the .ds-redist entry is
        // counted in neither and goes to the redist folder instead.
        var list = Extractor.Extract(setup, loc, InstallDir, 7, 2, _cfg.PayloadSha256, reports.Add,
            CancellationToken.None, redist);

        // The returned list uses the platform path separator and leaves out the runtime entry.
        Assert.Equal(["Game.exe", Path.Combine("data", "a.txt")], list);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(InstallDir, "data", "a.txt")));
        Assert.Equal("vc", File.ReadAllText(Path.Combine(redist, "vc.exe")));
        Assert.False(Directory.Exists(Path.Combine(InstallDir, ".ds-redist")));
        // The last report must show 7 of 7 bytes, 2 of 2 files, zero time and empty text. The rate
        // is copied from the report itself because it depends on timing.
        Assert.Equal(new ExtractProgress(7, 7, 2, 2, reports[^1].BytesPerSecond, TimeSpan.Zero, ""), reports[^1]);
    }

    [Fact]
    public void Extract_WrongHashThrowsAfterWriting_AndEscapingEntryIsRefused()
    {
        var setup = Path.Combine(_dir, "setup.exe");
        var loc = WriteSetup(setup, Payload(("Game.exe", "game")));
        // "00" cannot match, yet the file is already on disk afterwards, so the hash is compared
        // only after writing.
        Assert.Throws<HashMismatchException>(() => Extractor.Extract(setup, loc, InstallDir, 4, 1, "00",
            null, CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(InstallDir, "Game.exe")));

        // An entry named "../evil.txt" would land beside the install folder; extraction must throw
        // before creating it.
        loc = WriteSetup(setup, Payload(("../evil.txt", "x")));
        Assert.Throws<IOException>(() => Extractor.Extract(setup, loc, InstallDir, 1, 1, "",
            null, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Fact]
    public void SetupFileWithoutFooter_ReadsAsNone()
    {
        var path = Path.Combine(_dir, "setup.exe");
        var loc = WriteSetup(path, Payload(("Game.exe", "game")));
        // The config located through the footer round-trips through JSON with the product name
        // intact.
        Assert.Equal(_cfg.ProductName, SetupConfig.FromJson(SfxFormat.ReadConfigJson(path, loc)!).ProductName);

        var bytes = File.ReadAllBytes(path);
        // Cutting one byte shifts the footer, and a 3-byte file is too short to hold one; both
        // read as null rather than throwing.
        File.WriteAllBytes(path, bytes.Take(bytes.Length - 1).ToArray());
        Assert.Null(SfxFormat.TryRead(path));
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Null(SfxFormat.TryRead(path));
    }

    [Fact]
    public void FileList_RoundTripsTrimmed_AndDamagedDataIsEmpty()
    {
        string[] files = ["Game.exe", Path.Combine("data", "a b.txt")];
        Assert.Equal(files, FileList.Unpack(FileList.Pack(files)));
        // Entries are trimmed, and an entry that is blank after trimming is dropped.
        Assert.Equal(["a", "b"], FileList.Unpack(FileList.Pack([" a ", " ", "b"])));
        // Text that is not base64, and base64 of junk bytes, both give an empty list instead of an
        // exception.
        Assert.Empty(FileList.Unpack("not base64!"));
        Assert.Empty(FileList.Unpack(Convert.ToBase64String([1, 2, 3, 4])));
    }

    [Fact]
    public void IconBuilder_EntriesAndFrameOffsetsAgree()
    {
        var png = Path.Combine(_dir, "logo.png");
        // A non-square source image, 40×30.
        using (var bmp = new Bitmap(40, 30)) bmp.Save(png, ImageFormat.Png);
        var ico = Path.Combine(_dir, "out", "setup.ico");

        IconBuilder.FromImage(png, ico);

        var b = File.ReadAllBytes(ico);
        // The ICO header is 6 bytes with the frame count at offset 4. Each directory entry then
        // takes 16 bytes, so the first frame starts at 6 + 16 × count.
        Assert.Equal(IconBuilder.Sizes.Length, BitConverter.ToUInt16(b, 4));
        int offset = 6 + 16 * IconBuilder.Sizes.Length;
        for (int i = 0; i < IconBuilder.Sizes.Length; i++)
        {
            int side = IconBuilder.Sizes[i], at = 6 + 16 * i;
            // The width byte holds side mod 256, so a 256-pixel frame is stored as 0.
            Assert.Equal(side % 256, b[at]);
            // Each directory entry holds the frame length at bytes 8–11 and its file offset at
            // bytes 12–15.
            Assert.Equal(IconBuilder.FrameLength(side), BitConverter.ToInt32(b, at + 8));
            Assert.Equal(offset, BitConverter.ToInt32(b, at + 12));
            // The Int32 at offset 4 inside each frame must equal the side length.
            Assert.Equal(side, BitConverter.ToInt32(b, offset + 4));
            offset += IconBuilder.FrameLength(side);
        }
        // Frames are packed end to end with nothing after the last one.
        Assert.Equal(b.Length, offset);
    }

    [Fact]
    public void Install_WritesFilesUninstallerAndEntry()
    {
        Install(("Game.exe", "game"), ("data/a.txt", "abc"));

        Assert.True(File.Exists(Path.Combine(InstallDir, "data", "a.txt")));
        // The install writes this option file, beginning with "Language=".
        Assert.StartsWith("Language=", File.ReadAllText(Path.Combine(InstallDir, AutopatchOption.FileName)));
        // The installed list includes the option file but not the uninstaller.
        Assert.Equal(["AutopatchOption.opt", Path.Combine("data", "a.txt"), "Game.exe"],
            InstallEngine.ReadInstalledFiles(InstallDir));
        using var key = Entry(_cfg);
        Assert.Equal("Test Game", key?.GetValue("DisplayName"));
        // The uninstall command line names the uninstaller copied into the install folder.
        Assert.Contains(InstallEngine.UninstallerName, (string)key!.GetValue("UninstallString"));
    }

    [Fact]
    public void Update_KeepsEarlierList()
    {
        Install(("Game.exe", "game"), ("old.txt", "old"));
        // The second payload lacks old.txt, yet the list keeps it: updates add to the stored list
        // rather than replace it.
        Install(("Game.exe", "game 2"), ("new.txt", "new"));

        Assert.Equal(["AutopatchOption.opt", "Game.exe", "new.txt", "old.txt"],
            InstallEngine.ReadInstalledFiles(InstallDir));
    }

    [Fact]
    public void Uninstall_RemovesListedFilesAndEntry_KeepsOthers()
    {
        Install(("Game.exe", "game"), ("data/sub/a.txt", "abc"));
        // save.txt is not in the installed list and must survive; the Log and crash_dumps folders
        // are not listed either, but the result expects them removed.
        File.WriteAllText(Path.Combine(InstallDir, "save.txt"), "mine");
        foreach (var folder in new[] { "Log", "crash_dumps" })
        {
            Directory.CreateDirectory(Path.Combine(InstallDir, folder));
            File.WriteAllText(Path.Combine(InstallDir, folder, "x"), "x");
        }
        // As the uninstaller reads its own config.
        var uninstaller = Path.Combine(InstallDir, InstallEngine.UninstallerName);
        // Reading the config out of the uninstaller proves it was written with a valid footer and
        // embedded config.
        var cfg = SetupConfig.FromJson(SfxFormat.ReadConfigJson(uninstaller, SfxFormat.TryRead(uninstaller)!)!);
        var reports = new List<UninstallProgress>();

        UninstallEngine.Run(cfg, InstallDir, reports.Add, CancellationToken.None);

        // Ordinal order of the names left over: only the uninstaller and the user's file remain.
        Assert.Equal([InstallEngine.UninstallerName, "save.txt"],
            Directory.GetFileSystemEntries(InstallDir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        // The final progress report reaches 100 percent.
        Assert.Equal(100, reports[^1].Percent);
        Assert.Null(Entry(cfg));
    }

    [Fact]
    public void ShellLink_ReadsBackTargetArgumentsAndIcon()
    {
        var link = Path.Combine(_dir, "links", "Uninstall Game.lnk");
        var target = Path.Combine(_dir, "Uninstall.exe");

        ShellLink.Create(link, target, _dir, target, "Uninstall Game", "--uninstall");

        var b = File.ReadAllBytes(link);
        // A shell link starts with its header size, 0x4C.
        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        // The LinkInfo block is read right after the header, so no ID list is expected. Its field
        // at 0x1C is the offset of the Unicode target path, which is read up to a UTF-16 null.
        int info = 0x4C, at = info + BitConverter.ToInt32(b, info + 0x1C), end = at;
        while (BitConverter.ToUInt16(b, end) != 0) end += 2;
        Assert.Equal(target, Encoding.Unicode.GetString(b, at, end - at));
        var strings = new List<string>();
        // StringData follows LinkInfo, whose size is its first Int32. Each string is a UInt16
        // character count followed by UTF-16 text, and the loop steps 2 + 2 × count bytes.
        for (at = info + BitConverter.ToInt32(b, info); strings.Count < 4; at += 2 + b[at] * 2)
            strings.Add(Encoding.Unicode.GetString(b, at + 2, BitConverter.ToUInt16(b, at) * 2));
        // Order is description, working folder, arguments, icon, which means no relative-path
        // string is written.
        Assert.Equal(["Uninstall Game", _dir, "--uninstall", target], strings);
    }
}
