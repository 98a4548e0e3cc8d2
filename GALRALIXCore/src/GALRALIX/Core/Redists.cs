using System.Diagnostics;
using System.Net;

namespace GALRALIX.Core;

/// <summary>The DirectX end-user runtime, from Microsoft's web installer.</summary>
public static class DirectXRedist
{
    private const string Url =
        "https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe";

    public static bool TryInstall(Action<string>? onPhase) =>
        MicrosoftInstaller.TryRun(Url, "/Q", "DirectX", onPhase, CancellationToken.None);
}

/// <summary>The .NET desktop runtime, from Microsoft's installer.</summary>
public static class DotNetRuntime
{
    public const int Major = 10;

    /// <summary>True when a Microsoft.WindowsDesktop.App of that major version is in the machine's
    /// dotnet folder.</summary>
    public static bool IsInstalled(int major)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        try { return Directory.Exists(dir) && Directory.EnumerateDirectories(dir, major + ".*").Any(); }
        catch { return false; }
    }

    public static bool TryInstall(Action<string>? onPhase, CancellationToken ct) =>
        MicrosoftInstaller.TryRun($"https://aka.ms/dotnet/{Major}.0/windowsdesktop-runtime-win-x64.exe",
            "/install /quiet /norestart", $".NET Desktop Runtime {Major}", onPhase, ct);
}

internal static class MicrosoftInstaller
{
    /// <summary>
    /// Downloads one of Microsoft's installers to the temp folder and runs it with its silent
    /// arguments. Off Windows, or where it can't be downloaded or run, it gives up quietly with false
    /// and the install goes on.
    /// </summary>
    public static bool TryRun(string url, string args, string label, Action<string>? onPhase, CancellationToken ct)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        var exe = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).AbsolutePath));
        try
        {
            ct.ThrowIfCancellationRequested();
            onPhase?.Invoke(Lang.T("กำลังติดตั้ง ", "Installing ", "正在安装 ") + label);
            using (var web = new WebClient()) web.DownloadFile(url, exe);
            ct.ThrowIfCancellationRequested();
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            // Waits at most 10 minutes, as RunRedists does.
            return p != null && p.WaitForExit(600_000) && p.ExitCode == 0;
        }
        catch { return false; }
        finally { try { File.Delete(exe); } catch { } }
    }
}
