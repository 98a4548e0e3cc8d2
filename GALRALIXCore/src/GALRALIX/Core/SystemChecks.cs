using Microsoft.VisualBasic.Devices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace GALRALIX.Core;

/// <summary>One line of the wizard's system check.</summary>
public sealed record CheckResult(string Name, bool Passed, string Detail);

/// <summary>What the machine has, against what the game needs.</summary>
public static class SystemChecks
{
    private const double Gb = 1024.0 * 1024 * 1024;

    /// <summary>The checks the wizard shows, in order.</summary>
    public static List<CheckResult> RunAll(SetupConfig cfg, string installPath) =>
        [Memory(cfg), Disk(cfg, installPath), DirectXRuntime(), VcRedist(cfg)];

    private static CheckResult Memory(SetupConfig cfg)
    {
        double have = new ComputerInfo().TotalPhysicalMemory / Gb;
        return new CheckResult(Lang.T("หน่วยความจำ (RAM)", "Memory (RAM)", "内存 (RAM)"),
            have >= cfg.RequiredRamGb, $"{have:0.#} GB / {cfg.RequiredRamGb:0.#} GB");
    }

    /// <summary>Needs the larger of the installed size and the configured requirement.</summary>
    private static CheckResult Disk(SetupConfig cfg, string installPath)
    {
        double have = FreeSpaceBytes(installPath) / Gb;
        double need = Math.Max(cfg.InstalledBytes / Gb, cfg.RequiredDiskGb);
        return new CheckResult(Lang.T("พื้นที่ว่างในดิสก์", "Free disk space", "可用磁盘空间"),
            have >= need, $"{have:0.#} GB / {need:0.#} GB");
    }

    /// <summary>The DirectX end-user runtime (June 2010) leaves d3dx9_43.dll in the system folder.</summary>
    public static CheckResult DirectXRuntime()
    {
        bool found = new[] { Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.System }
            .Select(Environment.GetFolderPath)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, "d3dx9_43.dll")));
        return new CheckResult("DirectX 9.0c", found, Found(found));
    }

    /// <summary>The Visual C++ 2015-2022 runtime, x86 or x64. The detail says when the setup brings
    /// it itself.</summary>
    public static CheckResult VcRedist(SetupConfig cfg)
    {
        bool found = false;
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            foreach (var arch in new[] { "x86", "x64" })
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch);
                found |= key?.GetValue("Installed") is int installed && installed == 1;
            }
        }
        catch { }
        bool shipped = cfg.Redists.Any(r => r.Condition.Equals("vcMissing", StringComparison.OrdinalIgnoreCase));
        return new CheckResult("Visual C++ Runtime", found, Found(found, shipped));
    }

    private static string Found(bool found, bool shipped = false) =>
        found ? Lang.T("ติดตั้งแล้ว", "Installed", "已安装")
        : shipped ? Lang.T("จะติดตั้งให้พร้อมเกม", "Will be installed with the game", "将随游戏一起安装")
        : Lang.T("ไม่พบ", "Not found", "未找到");

    /// <summary>Asks the WebView2 loader; a missing runtime gives false.</summary>
    public static bool WebView2Installed()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    /// <summary>Free bytes on the drive or mount the path lies on, the longest root that starts it;
    /// 0 when none can be read. The path itself need not exist yet.</summary>
    public static long FreeSpaceBytes(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .Select(d => d.AvailableFreeSpace)
                .FirstOrDefault();
        }
        catch { return 0; }
    }
}
