/*
 * Uninstalls an application by removing its shortcuts, installed files, runtime folders and
 * emptied directories, then unregistering the uninstall entry and calling LauncherCet.Restore with
 * the launch target's file name. Run does these steps in a fixed order, because pruning only
 * removes directories that the earlier deletions emptied. Files come from the packed list in the
 * config, then the on-disk manifest, then everything found under the folder. The running
 * executable is skipped during deletion; ScheduleSelfDelete removes it after exit through a
 * delayed cmd.exe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.Win32;

namespace GALRALIX.Core;

/// <summary>Single source of truth for uninstallation — used by both setup.exe wizard and uninstall.exe.</summary>
public static class UninstallEngine
{
    /// <summary>
    /// Uses the same list as RemoveFiles, so the count matches the progress total; without a list
    /// it counts every file on disk, or returns 0 if enumeration throws.
    /// </summary>
    public static int CountFiles(SetupConfig cfg, string installDir)
    {
        List<string>? known = KnownFiles(cfg, installDir);
        if (known != null) return known.Count;
        try { return Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories).Count(); }
        catch { return 0; }
    }

    public static void Run(SetupConfig cfg, string installDir, Action<UninstallProgress>? onProgress, CancellationToken ct)
    {
        // For example "C:\App\" becomes "C:\App", so combined paths such as "C:\App\a.exe" can
        // equal Environment.ProcessPath in the self-skip check.
        installDir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
        RemoveShortcuts(cfg);
        RemoveFiles(cfg, installDir, onProgress, ct);
        RemoveRuntimeFolders(installDir);
        PruneEmptyDirectories(installDir);
        InstallRecord.UnregisterUninstall(cfg);
        // Failures here are swallowed so that uninstall still finishes.
        try { LauncherCet.Restore(Path.GetFileName(cfg.LaunchTarget)); } catch { }
    }

    /// <summary>
    /// Returns null when both sources are empty, which callers treat as "use whatever is on disk".
    /// </summary>
    private static List<string>? KnownFiles(SetupConfig cfg, string installDir)
    {
        List<string> files = FileList.Unpack(cfg.InstalledFiles);
        if (files.Count == 0) files = InstallRecord.ReadManifestFiles(installDir);
        return files.Count > 0 ? files : null;
    }

    /// <summary>Number of files left under the install directory and their total size.</summary>
    public static (int Files, long Bytes) CountLeftovers(string installDir)
    {
        try
        {
            long bytes = 0;
            int n = 0;
            foreach (string f in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
            {
                n++;
                // A file whose size can't be read is still counted, adding 0 bytes.
                try { bytes += new FileInfo(f).Length; } catch { }
            }
            return (n, bytes);
        }
        catch { return (0, 0); }
    }

    private static void RemoveShortcuts(SetupConfig cfg)
    {
        // Each bare name and each prefixed variant is tried in the four desktop and Start Menu
        // folders; missing files and delete errors are ignored.
        string[] links = [cfg.ShortcutName, .. InstallEngine.AllUninstallShortcutPrefixes().Select(p => p + cfg.ShortcutName)];
        string[] locations =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
        ];
        foreach (string dir in locations)
            if (!string.IsNullOrEmpty(dir))
                foreach (string name in links)
                    try { string p = Path.Combine(dir, name + ".lnk"); if (File.Exists(p)) File.Delete(p); }
                    catch { }
    }

    private static readonly string[] RuntimeFolders = ["Log", "crash_dumps"];

    private static readonly char[] UnsafeShellChars = ['"', '%'];

    private static void RemoveFiles(SetupConfig cfg, string installDir, Action<UninstallProgress>? onProgress, CancellationToken ct)
    {
        List<string>? known = KnownFiles(cfg, installDir);
        string? selfExe = Environment.ProcessPath;
        // Without a list, every file currently under the folder is deleted; an enumeration error
        // yields an empty list and deletes nothing.
        List<string> paths = known != null
            ? known.Select(rel => Path.Combine(installDir, rel)).ToList()
            : SafeEnumerate(installDir);

        int total = paths.Count, current = 0;
        Stopwatch sw = Stopwatch.StartNew();
        TimeSpan lastReport = TimeSpan.Zero;
        foreach (string path in paths)
        {
            // Cancellation throws here, so the remaining steps of Run never execute, while
            // shortcuts are already gone.
            ct.ThrowIfCancellationRequested();
            // The running exe is locked by Windows, so it is skipped but still counted.
            if (!string.Equals(path, selfExe, StringComparison.OrdinalIgnoreCase))
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            current++;
            // Reports at most about every 80 ms, plus always on the last file so the bar reaches
            // 100%.
            if (sw.Elapsed - lastReport > TimeSpan.FromMilliseconds(80) || current == total)
            {
                lastReport = sw.Elapsed;
                // For example, 250 of 1000 gives 25.0.
                double pct = total > 0 ? current * 100.0 / total : 100;
                onProgress?.Invoke(new UninstallProgress(current, total, pct, Path.GetFileName(path)));
            }
        }
        // The manifest goes last, after the list possibly read from it has been processed.
        try { File.Delete(Path.Combine(installDir, InstallRecord.ManifestName)); } catch { }
    }

    private static void RemoveRuntimeFolders(string installDir)
    {
        // Runtime-generated folders that aren't in the manifest — wiped after the known-file pass.
        foreach (string folder in RuntimeFolders)
            try { Directory.Delete(Path.Combine(installDir, folder), recursive: true); } catch { }
    }

    private static List<string> SafeEnumerate(string dir)
    {
        try { return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList(); }
        catch { return []; }
    }

    private static void PruneEmptyDirectories(string root)
    {
        // Deepest paths first so parents emptied by earlier deletions are removed too; the root itself is kept.
        try
        {
            foreach (string dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
        }
        catch { }
    }

    /// <summary>Schedules deletion of the currently-running uninstaller executable and its containing folder after the process exits (Windows locks the running exe).</summary>
    public static void ScheduleSelfDelete(string installDir)
    {
        // /c ... &  + ping -n 3 adds roughly a couple of seconds so this process has time to fully release the file handle before del runs.
        string? selfExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(selfExe)) return;
        // A quote or percent sign would break the quoted arguments or trigger variable expansion
        // in cmd, so nothing is scheduled.
        if (selfExe.IndexOfAny(UnsafeShellChars) >= 0 || (installDir?.IndexOfAny(UnsafeShellChars) ?? -1) >= 0) return;
        // rmdir without /s removes the folder only if it is already empty.
        string cmd = $"/c ping 127.0.0.1 -n 3 >nul & del /f /q \"{selfExe}\" & rmdir \"{installDir}\"";
        // The temp working directory keeps cmd from holding the install folder as its current
        // directory, which would block rmdir.
        try { Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() }); }
        catch { }
    }
}
