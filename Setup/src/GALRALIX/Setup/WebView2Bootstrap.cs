using System.Diagnostics;
using GALRALIX.Core;

namespace GALRALIX.Setup;

/// <summary>The installer's UI is WebView2, so it can't do anything without the WebView2
/// Runtime. Rather than failing outright when it's missing, offer to install it on the
/// spot -- the stub ships Microsoft's own Evergreen bootstrapper (embedded as
/// <c>webview2.bootstrapper.exe</c>), which downloads and silently installs the full
/// runtime itself. Falls back gracefully (false) if the user declines, the embedded
/// resource is missing, or the install doesn't take.</summary>
internal static class WebView2Bootstrap
{
    public static bool TryInstall()
    {
        // Nothing is written or run unless the user presses OK.
        if (MessageBox.Show(
            Lang.T(
                "ตัวติดตั้งต้องใช้ Microsoft Edge WebView2 Runtime ซึ่งยังไม่ได้ติดตั้งบนเครื่องนี้\n\n"
                    + "กด OK เพื่อติดตั้งให้อัตโนมัติ (ต้องเชื่อมต่ออินเทอร์เน็ต)",
                "The installer needs the Microsoft Edge WebView2 Runtime, which is not on this PC yet.\n\nPress OK to install it automatically (requires an internet connection).",
                "安装程序需要 Microsoft Edge WebView2 Runtime，本机尚未安装。\n\n按“确定”自动安装（需要连接互联网）。"),
            Lang.T("ติดตั้งส่วนประกอบที่จำเป็น", "Install required component", "安装必要组件"),
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information) != DialogResult.OK)
        {
            return false;
        }

        try
        {
            // Fixed name in the temp folder; File.Create overwrites an existing file.
            string tempPath = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");

            // The using block closes the file before it is executed.
            using (Stream? src = typeof(WebView2Bootstrap).Assembly
                       .GetManifestResourceStream("webview2.bootstrapper.exe"))
            {
                // No embedded bootstrapper: report failure so Main shows its manual-install
                // message.
                if (src is null) return false;
                using FileStream dst = File.Create(tempPath);
                src.CopyTo(dst);
            }

            using Process? p = Process.Start(new ProcessStartInfo(tempPath, "/silent /install")
            {
                UseShellExecute = true,
            });
            // Waits for the bootstrapper to exit; success is judged by checking for the runtime
            // again, not by the exit code.
            p?.WaitForExit();
            return SystemChecks.WebView2Installed();
        }
        catch
        {
            // Any failure to write or start the bootstrapper counts as not installed.
            return false;
        }
    }
}
