using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;

namespace GALRALIX.Core;

/// <summary>
/// Decompresses the embedded payload straight into the target folder, writes the
/// uninstaller, registers it in Add/Remove Programs, then installs the bundled runtimes.
/// </summary>
public static class InstallEngine
{
    public const string UninstallerName = "Uninstall.exe";

    /// <param name="setupExe">Path to this running installer (source of the payload).</param>
    /// <param name="loc">Sizes decoded from this installer's own self-describing footer.</param>
    /// <param name="cfg">Metadata baked at build time.</param>
    /// <param name="targetDir">Folder chosen by the user.</param>
    public static List<string> Install(
        string setupExe, SfxLocation loc, SetupConfig cfg, string targetDir,
        Action<string>? onPhase, Action<ExtractProgress>? onProgress,
        CancellationToken ct)
    {
        onPhase?.Invoke(Lang.T("กำลังเตรียมโฟลเดอร์ติดตั้ง", "Preparing the install folder", "正在准备安装文件夹"));
        Directory.CreateDirectory(targetDir);

        // Redistributables are extracted into a private temp folder, run, and deleted.
        var redistDir = Path.Combine(Path.GetTempPath(), "ds-redist-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The temp folder is removed on success, failure and cancellation alike.
            return Install(setupExe, loc, cfg, targetDir, redistDir, onPhase, onProgress, ct);
        }
        finally
        {
            // A cleanup failure, such as a runtime installer still holding a file, does not fail
            // the install.
            try { if (Directory.Exists(redistDir)) Directory.Delete(redistDir, true); } catch { }
        }
    }

    private static List<string> Install(
        string setupExe, SfxLocation loc, SetupConfig cfg, string targetDir, string redistDir,
        Action<string>? onPhase, Action<ExtractProgress>? onProgress,
        CancellationToken ct)
    {
        onPhase?.Invoke(Lang.T("กำลังแตกไฟล์เกมลงเครื่อง", "Extracting game files", "正在解压游戏文件"));
        var installed = Extractor.Extract(
            setupExe, loc, targetDir,
            cfg.InstalledBytes, cfg.FileCount, cfg.PayloadSha256,
            onProgress, ct, redistDir);

        // Record the installer's language so the patcher can localise its own labels.
        try
        {
            // Added to the file list only when SetLanguage reports it wrote the file, so the
            // uninstaller removes it only then.
            if (AutopatchOption.SetLanguage(targetDir, Lang.Current))
                installed.Add(AutopatchOption.FileName);
        }
        catch { }

        onPhase?.Invoke(Lang.T("กำลังบันทึกข้อมูลการติดตั้ง", "Registering the installation", "正在登记安装信息"));

        // Build the uninstaller from a copy of this setup, carrying the real file
        // list. It is the same program, run with --uninstall.
        var uninstallerPath = WriteUninstaller(setupExe, loc, cfg, targetDir, installed);
        // Tries the machine-wide hive first and falls back to the current user when access is
        // denied.
        InstallRecord.RegisterUninstall(cfg, targetDir, uninstallerPath, cfg.InstalledBytes, perMachine: true);

        // Only when this Windows needs it: set up the launcher so it can start.
        if (LauncherCet.Needed())
        {
            onPhase?.Invoke(Lang.T("กำลังตั้งค่าให้ Launcher เปิดได้บน Windows รุ่นนี้", "Setting up the launcher for this version of Windows", "正在为此版本的 Windows 设置启动器"));
            try
            {
                // Only the launch target's file name is passed, not its folder.
                LauncherCet.TurnOff(Path.GetFileName(cfg.LaunchTarget));
            }
            catch { }
        }

        // Runtimes run after registration, so a failing runtime still leaves the game registered
        // and uninstallable.
        RunRedists(cfg, redistDir, targetDir, onPhase, ct);
        return installed;
    }

    /// <summary>
    /// Writes the uninstaller: a copy of this installer's stub, followed by a config
    /// overlay that carries the installed file list, and a footer describing it.
    /// </summary>
    public static string WriteUninstaller(string setupExe, SfxLocation loc, SetupConfig cfg,
                                           string installDir, IEnumerable<string> installedFiles)
    {
        // The case-insensitive set collapses paths that differ only in case, including those
        // merged from the previous list.
        var all = new HashSet<string>(installedFiles, StringComparer.OrdinalIgnoreCase);
        // Keep the list a previous install/update already recorded, so an update that
        // overwrites the same files adds them rather than losing track.
        foreach (var f in ReadInstalledFiles(installDir)) all.Add(f);

        // Edits go to a copy made by a JSON round trip, not to cfg.
        var cfgCopy = SetupConfig.FromJson(cfg.ToJson());
        // Sorted so the packed list has a stable order.
        cfgCopy.InstalledFiles = FileList.Pack(all.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        cfgCopy.Language = Lang.Current;   // uninstall runs as its own process

        var path = Path.Combine(installDir, UninstallerName);
        var overlay = System.Text.Encoding.UTF8.GetBytes(cfgCopy.ToJson());

        // Copy the stub, then append the config overlay and its footer.
        using (var src = File.OpenRead(setupExe))
        using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        {
            var buf = new byte[1 << 20];
            // Only the stub is copied; the game payload is not, so the uninstaller carries just
            // the config overlay.
            long left = loc.StubLength;
            while (left > 0)
            {
                int n = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                // A source shorter than StubLength ends the copy instead of looping forever.
                if (n <= 0) break;
                dst.Write(buf, 0, n);
                left -= n;
            }
            // The overlay starts directly after the copied stub, and the footer records that
            // offset and the overlay length.
            var offset = dst.Position;
            dst.Write(overlay);
            SfxFormat.WriteFooter(dst, offset, overlay.Length, offset + overlay.Length, 0);
        }

        // The legacy uninstall-manifest.json is superseded by the embedded list.
        try { var old = Path.Combine(installDir, InstallRecord.ManifestName); if (File.Exists(old)) File.Delete(old); } catch { }
        return path;
    }

    /// <summary>
    /// Every file a previous install of this game laid down. Reads the list embedded
    /// in the existing uninstaller first, then the legacy JSON list after it rather
    /// than instead of it, so older installs still carry their files forward on update.
    /// </summary>
    public static List<string> ReadInstalledFiles(string installDir)
    {
        var found = new List<string>();

        var self = Path.Combine(installDir, UninstallerName);
        if (File.Exists(self))
        {
            try
            {
                var loc = SfxFormat.TryRead(self);
                // A ConfigLength of 0 means no embedded config to read.
                if (loc != null && loc.ConfigLength > 0)
                {
                    var embedded = SfxFormat.ReadConfigJson(self, loc);
                    if (embedded != null)
                        found.AddRange(FileList.Unpack(SetupConfig.FromJson(embedded).InstalledFiles));
                }
            }
            catch { }
        }

        // The legacy list is appended without removing duplicates; WriteUninstaller's set merges
        // them.
        found.AddRange(InstallRecord.ReadManifestFiles(installDir));
        return found;
    }

    /// <summary>
    /// Run the redistributables baked in at build time, skipping those whose
    /// condition says the runtime is already present.
    /// </summary>
    public static void RunRedists(SetupConfig cfg, string redistDir, string installDir,
                                    Action<string>? onPhase, CancellationToken ct)
    {
        // DirectX is handled before the loop, and dx is read afterwards, so "dxMissing" entries
        // are skipped when that install succeeded.
        if (!SystemChecks.DirectXRuntime().Passed)
        {
            ct.ThrowIfCancellationRequested();
            DirectXRedist.TryInstall(onPhase);
        }

        // Check what the machine already has once, up front, rather than once per
        // redistributable.
        bool vc = SystemChecks.VcRedist(cfg).Passed;
        bool dotnet = DotNetRuntime.IsInstalled(DotNetRuntime.Major);
        bool webview2 = SystemChecks.WebView2Installed();
        bool dx = SystemChecks.DirectXRuntime().Passed;

        foreach (var r in cfg.Redists)
        {
            ct.ThrowIfCancellationRequested();
            // Entries with an empty or unrecognised condition always run.
            if (r.Condition.Equals("vcMissing", StringComparison.OrdinalIgnoreCase) && vc)
                continue;
            if (r.Condition.Equals("dotnetMissing", StringComparison.OrdinalIgnoreCase) && dotnet)
                continue;
            if (r.Condition.Equals("webview2Missing", StringComparison.OrdinalIgnoreCase) && webview2)
                continue;
            if (r.Condition.Equals("dxMissing", StringComparison.OrdinalIgnoreCase) && dx)
                continue;

            var rel = r.Path.Replace('/', Path.DirectorySeparatorChar);
            // Fall back to the install folder when the redist isn't in the temp one.
            var exe = Path.Combine(redistDir, rel);
            if (!File.Exists(exe)) exe = Path.Combine(installDir, rel);
            // A runtime found in neither folder is skipped silently.
            if (!File.Exists(exe)) continue;

            var label = string.IsNullOrEmpty(r.Label) ? Path.GetFileName(exe) : r.Label;
            onPhase?.Invoke(Lang.T("กำลังติดตั้ง ", "Installing ", "正在安装 ") + label);

            try
            {
                var psi = new ProcessStartInfo(exe, r.Args)
                {
                    UseShellExecute = true,
                    WorkingDirectory = installDir,
                };
                using var p = Process.Start(psi);
                // Waits at most 10 minutes (600,000 ms), then moves on while the process may keep
                // running. Process.Start can return null under shell execute.
                p?.WaitForExit(600_000);
            }
            catch { /* a failed redist shouldn't fail the whole install */ }
        }

        // Install .NET directly if it is still missing.
        if (!dotnet && !DotNetRuntime.IsInstalled(DotNetRuntime.Major))
            DotNetRuntime.TryInstall(onPhase, ct);
    }

    /// <summary>
    /// Shortcuts that launch the game: optionally one on the desktop, and in the
    /// Start Menu the launcher plus an entry that runs the uninstaller with
    /// <c>--uninstall</c>.
    /// </summary>
    public static void CreateShortcuts(SetupConfig cfg, string installDir,
                                        bool createDesktop, bool createStartMenu)
    {
        // LaunchTarget and IconFile are relative to the install folder.
        var target = Path.Combine(installDir, cfg.LaunchTarget);
        var icon = Path.Combine(installDir, cfg.IconFile);

        if (createDesktop)
        {
            try
            {
                ShellLink.Create(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        cfg.ShortcutName + ".lnk"),
                    target, installDir, icon, cfg.ProductName);
            }
            catch { }
        }

        if (!createStartMenu) return;

        try
        {
            // Start Menu shortcuts go to the all-users Programs folder, or, where that is denied
            // (no admin rights), to the user's own, as the uninstall entry falls back to HKCU.
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            // Where there is no such folder (Mono gives ""), the links would land in the working folder.
            if (string.IsNullOrEmpty(common)) return;
            try
            {
                ShellLink.Create(Path.Combine(common, cfg.ShortcutName + ".lnk"),
                    target, installDir, icon, cfg.ProductName);
            }
            catch (UnauthorizedAccessException)
            {
                common = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                ShellLink.Create(Path.Combine(common, cfg.ShortcutName + ".lnk"),
                    target, installDir, icon, cfg.ProductName);
            }

            var uninstaller = Path.Combine(installDir, UninstallerName);
            // The uninstall shortcut is made only when the uninstaller exists, and it uses the
            // uninstaller itself as its icon.
            if (File.Exists(uninstaller))
            {
                var prefix = UninstallShortcutPrefix();
                ShellLink.Create(Path.Combine(common, prefix + cfg.ShortcutName + ".lnk"), uninstaller,
                    installDir, uninstaller, prefix + cfg.ProductName, "--uninstall");
            }
        }
        catch { }
    }

    // The uninstall shortcut's prefix in the installer's language.
    public static string UninstallShortcutPrefix() => Lang.T("ถอนการติดตั้ง ", "Uninstall ", "卸载 ");

    /// <summary>Every spelling the uninstall shortcut has been written in, so one
    /// written under another language is still found and removed.</summary>
    public static string[] AllUninstallShortcutPrefixes() => Lang.All("ถอนการติดตั้ง ", "Uninstall ", "卸载 ");
}

public static class InstallRecord
{
    public const string ManifestName = "uninstall-manifest.json";

    public static List<string> ReadManifestFiles(string installDir)
    {
        var path = Path.Combine(installDir, ManifestName);
        if (!File.Exists(path)) return new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("files", out var arr)) return new List<string>();
            return arr.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0).ToList();
        }
        catch { return new List<string>(); }
    }

    public static void RegisterUninstall(SetupConfig cfg, string installDir, string uninstallerPath,
                                          long sizeBytes, bool perMachine)
    {
        var subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + cfg.RegistryKey;
        RegistryKey? key = null;
        if (perMachine)
        {
            try { key = Registry.LocalMachine.CreateSubKey(subKey); }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
        // Also reached when perMachine is false or the machine-wide key could not be created.
        key ??= Registry.CurrentUser.CreateSubKey(subKey);
        if (key is null) return;

        using (key)
        {
            key.SetValue("DisplayName", cfg.ProductName);
            key.SetValue("DisplayVersion", cfg.Version);
            key.SetValue("Publisher", cfg.Publisher);
            key.SetValue("InstallLocation", installDir);
            key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --uninstall --silent");
            // EstimatedSize is in KB, clamped to a DWORD-sized int. For example, 3 GB is 3,145,728
            // KB.
            key.SetValue("EstimatedSize", (int)Math.Min(sizeBytes / 1024, int.MaxValue), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Local date in yyyyMMdd form.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            var iconPath = Path.Combine(installDir, cfg.IconFile);
            if (File.Exists(iconPath)) key.SetValue("DisplayIcon", iconPath);
        }
    }

    public static void UnregisterUninstall(SetupConfig cfg)
    {
        var subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + cfg.RegistryKey;
        // Both hives are cleared because registration may have landed in either one.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            // With false, a missing key does not throw; other failures are ignored so the second
            // hive is still tried.
            try { hive.DeleteSubKeyTree(subKey, false); } catch { }
        }
    }
}
