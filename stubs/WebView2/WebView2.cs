// Stands in for the Microsoft.Web.WebView2 package (Core and WinForms) where no WebView2 runtime can
// run, as under Mono: the members the setup calls. No browser runs inside the window; the page's side
// is carried over standard input and output. Each line read from standard input reaches the form as a
// web message, on the UI thread; each message posted to the page is written as one line to standard
// output; a page to show is written to a file in the temp folder, whose path is printed.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>This stand-in's own version.</summary>
        public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) =>
            typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private readonly Control _host;
        private Thread? _reader;

        internal CoreWebView2(Control host) => _host = host;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        // Raised by a page link that opens a new window; with no page running here, nothing raises it.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        public void NavigateToString(string htmlContent)
        {
            string page = Path.Combine(Path.GetTempPath(), $"webview2-page-{Guid.NewGuid():N}.html");
            File.WriteAllText(page, htmlContent);
            Console.WriteLine(page);
            if (_reader != null) return;
            _reader = new Thread(ReadMessages) { IsBackground = true };
            _reader.Start();
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine(webMessageAsJson);

        private void ReadMessages()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                var args = new CoreWebView2WebMessageReceivedEventArgs(line);
                try { _host.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, args))); }
                catch (InvalidOperationException) { return; }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }
    }
}
