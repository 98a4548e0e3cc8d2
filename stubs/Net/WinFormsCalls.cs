// Stands in for Windows Forms calls of .NET Core 3.0+ that net48 lacks: Application.SetHighDpiMode
// with HighDpiMode, and FolderBrowserDialog.UseDescriptionForTitle.
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class WinFormsCalls
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    extension(Application)
    {
        /// <summary>The mode's DPI_AWARENESS_CONTEXT is -1 - mode; false where Windows lacks the call
        /// (older Windows, Mono).</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-1 - (int)mode)); }
            catch { return false; }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows the description in its body and has no title to
        /// set, so this takes the value and changes nothing.</summary>
        public bool UseDescriptionForTitle { set { } }
    }
}
