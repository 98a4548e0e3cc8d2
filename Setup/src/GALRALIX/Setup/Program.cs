/*
 * Entry point for one executable that acts as the wizard installer, a console installer or the
 * uninstaller, depending on its own contents and its arguments. Main locates setup data inside the
 * running exe and stops with a localized error if there is none. It then loads the embedded config
 * JSON, or defaults, and sets the language from the config and then from --lang. An --uninstall
 * flag or an empty payload routes to the uninstaller, --install <dir> runs a console install, and
 * otherwise it makes sure the WebView2 runtime exists before opening the wizard.
 */
using System.Runtime.InteropServices;
using System.Text;
using GALRALIX.Core;

namespace GALRALIX.Setup;

internal static class Program
{
    /// <summary>
    /// Used only by the headless path, so output from this GUI process reaches the shell that
    /// started it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // The running executable is itself the file the locator, config and payload are read from.
        string exePath = Environment.ProcessPath!;
        SfxLocation? loc = SfxFormat.TryRead(exePath);
        // Null means no setup data could be located in this file, so nothing else can proceed.
        if (loc is null)
        {
            MessageBox.Show(
                Lang.T(
                    "ไฟล์ติดตั้งไม่สมบูรณ์ (ไม่พบข้อมูลเกมในไฟล์นี้)\nกรุณาดาวน์โหลดตัวติดตั้งใหม่อีกครั้ง",
                    "This setup file is incomplete (no game data found in it).\nPlease download the installer again.",
                    "安装文件不完整（未找到游戏数据）。\n请重新下载安装程序。"),
                Lang.T("ติดตั้งไม่สำเร็จ", "Setup failed", "安装失败"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string? json = SfxFormat.ReadConfigJson(exePath, loc);
        // A missing config block does not stop setup; a default SetupConfig is used instead.
        SetupConfig cfg = json is null ? new SetupConfig() : SetupConfig.FromJson(json);

        if (!string.IsNullOrEmpty(cfg.Language)) Lang.Current = Lang.Normalize(cfg.Language);
        string? langOverride = ArgValue(args, "--lang");
        // Applied after the config language, so --lang on the command line overrides it.
        if (langOverride is not null) Lang.Current = Lang.Normalize(langOverride);

        bool uninstallMode = args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase));
        bool silent        = args.Any(a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase));

        // A zero-length payload leaves nothing to install, so this copy acts as the uninstaller,
        // using the folder the exe runs from as the install directory.
        if (uninstallMode || loc.PayloadLength == 0)
        {
            Uninstaller.Run(cfg, AppContext.BaseDirectory, silent);
            return;
        }

        // --install takes the following argument as the target; a relative path is resolved
        // against the current directory by GetFullPath.
        string? headlessTarget = ArgValue(args, "--install");
        if (headlessTarget is not null)
        {
            HeadlessInstall(cfg, exePath, loc, headlessTarget);
            return;
        }

        // Only the wizard reaches this check; the uninstaller and headless paths have already
        // returned.
        if (!SystemChecks.WebView2Installed() && !WebView2Bootstrap.TryInstall())
        {
            MessageBox.Show(
                Lang.T(
                    "ตัวติดตั้งต้องใช้ Microsoft Edge WebView2 Runtime\nติดตั้งไม่สำเร็จ กรุณาเชื่อมต่ออินเทอร์เน็ตแล้วลองใหม่ "
                        + "หรือติดตั้งด้วยตนเองจาก\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "The installer needs the Microsoft Edge WebView2 Runtime\nand could not install it. Connect to the internet and try again, or install it from\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "安装程序需要 Microsoft Edge WebView2 Runtime，\n但未能自动安装。请连接互联网后重试，或从以下地址手动安装：\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703"),
                Lang.T("ต้องติดตั้ง WebView2 ก่อน", "WebView2 required", "需要 WebView2"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Application.Run(new SetupForm(cfg, exePath, loc));
    }

    private static void HeadlessInstall(SetupConfig cfg, string exePath, SfxLocation loc, string target)
    {
        // GUI app: attach to the parent console so output reaches the shell.
        AttachConsole(-1);
        // A failure to set the encoding is ignored so the install still runs.
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }

        try
        {
            // Holds the last percentage written, so the \r-rewritten line changes only when the
            // integer value moves, e.g. from 41 to 42, not on every progress callback.
            int last = -1;
            InstallEngine.Install(exePath, loc, cfg, Path.GetFullPath(target),
                text => Console.WriteLine("\n==> " + text),
                pr =>
                {
                    // Percentage against InstalledBytes, the figure reported as "needed"
                    // everywhere else.
                    int pct = cfg.InstalledBytes > 0 ? (int)(pr.BytesDone * 100 / cfg.InstalledBytes) : 0;
                    if (pct != last) { last = pct; Console.Write($"\r    {pct,3}%   "); }
                },
                CancellationToken.None);

            // With no UI to ask, shortcuts follow the config flags directly.
            InstallEngine.CreateShortcuts(cfg, Path.GetFullPath(target),
                createDesktop: cfg.ShortcutDesktop, createStartMenu: cfg.ShortcutStartMenu);
            string full = Path.GetFullPath(target);
            Console.WriteLine("\n\n" + Lang.T(
                $"ติดตั้ง {cfg.ProductName} ลง {full} เรียบร้อย",
                $"{cfg.ProductName} installed to {full}",
                $"{cfg.ProductName} 已安装到 {full}"));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            // Exit code 1 lets a calling script detect failure; the message itself goes to stderr.
            Environment.ExitCode = 1;
        }
    }

    private static string? ArgValue(string[] args, string name)
    {
        // Stops one short of the end so args[i + 1] is always valid; a flag given last with no
        // value yields null, as does an absent flag, and matching ignores case.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
