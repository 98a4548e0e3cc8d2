/*
 * Removes an installed product using the same executable, either silently or through a WebView2
 * window. Run trims the folder path; in silent mode it calls the uninstall engine, ignores any
 * failure and schedules self-deletion, and otherwise it opens UninstallForm. The form follows the
 * setup wizard's pattern: it injects boot data into an embedded page, handles uninstall and close
 * commands, runs the engine on a background task, and posts progress back through Post, which
 * marshals to the UI thread. In the window path, self-deletion is scheduled only when the page
 * closes after the run has ended.
 */
using System.Text;
using System.Text.Json;
using GALRALIX.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GALRALIX.Setup;

/// <summary>Uninstaller mode -- the same binary, reached from the Add/Remove-Programs entry
/// created at install time (or via `--uninstall`).</summary>
internal static class Uninstaller
{
    public static void Run(SetupConfig cfg, string installDir, bool silent)
    {
        // AppContext.BaseDirectory ends with a separator; trimming it gives a plain folder path
        // for the engines.
        installDir = installDir.TrimEnd(Path.DirectorySeparatorChar);

        if (silent)
        {
            // Failures are swallowed here so self-deletion is still scheduled.
            try { UninstallEngine.Run(cfg, installDir, null, CancellationToken.None); }
            catch { }
            UninstallEngine.ScheduleSelfDelete(installDir);
            return;
        }

        Application.Run(new UninstallForm(cfg, installDir));
    }
}

internal sealed class UninstallForm : Form
{
    private readonly SetupConfig _cfg;
    private readonly string _installDir;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Never reset, so only the first uninstall request starts a run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set on success and on error alike; it lifts the close guard and allows self-deletion on
    /// close.
    /// </summary>
    private bool _finished;

    public UninstallForm(SetupConfig cfg, string installDir)
    {
        _cfg = cfg;
        _installDir = installDir;

        Text = InstallEngine.UninstallShortcutPrefix() + cfg.ProductName;
        ClientSize = new Size(680, 560);
        MinimumSize = new Size(620, 520);
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorTranslator.FromHtml("#0b0e1a");
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        Controls.Add(_web);

        HandleCreated += (_, _) => DarkTitleBar.Apply(Handle);
        Load += async (_, _) => await InitAsync();
        FormClosing += (_, e) =>
        {
            if (_running && !_finished) e.Cancel = true;   // uninstall isn't safely interruptible mid-delete
        };
    }

    private async Task InitAsync()
    {
        // Uses the same temp user-data folder as the setup window, with default options.
        CoreWebView2Environment env =
            await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Path.GetTempPath(), "ds-setup-webview"));
        await _web.EnsureCoreWebView2Async(env);

        CoreWebView2Settings s = _web.CoreWebView2!.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.AreDevToolsEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsZoomControlEnabled = false;

        _web.CoreWebView2.WebMessageReceived += OnMessage;
        _web.CoreWebView2.NavigateToString(BuildHtml());
    }

    private string BuildHtml()
    {
        using Stream stream = typeof(UninstallForm).Assembly.GetManifestResourceStream("ui.uninstall.html")!;
        using var reader = new StreamReader(stream);
        string template = reader.ReadToEnd();

        // fileCount is read from disk when the page is built, before anything is deleted; the logo
        // follows Branding's fallback chain for this exe.
        var boot = new
        {
            name = _cfg.ProductName,
            version = _cfg.Version,
            installDir = _installDir,
            fileCount = UninstallEngine.CountFiles(_cfg, _installDir),
            logoPng = Branding.LogoDataUri(_cfg, Environment.ProcessPath!),
            lang = Lang.Current,
        };
        string bootJson = JsonSerializer.Serialize(boot, SetupConfig.JsonOptions);
        // As in the setup window, the page gets no boot data if the marker is missing.
        return template.Replace("/*__BOOT__*/", "window.__BOOT__ = " + bootJson + ";");
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch { return; }

        string? cmd = msg.TryGetProperty("cmd", out var c) ? c.GetString() : null;
        switch (cmd)
        {
            case "uninstall":
                Start();
                break;
            case "close":
                // _finished is true only after the uninstall has ended, with success or error, so
                // self-delete is scheduled only then, and until then the close guard keeps the
                // window open.
                if (_finished) UninstallEngine.ScheduleSelfDelete(_installDir);
                Close();
                break;
        }
    }

    private void Start()
    {
        if (_running) return;
        _running = true;
        // Runs on the thread pool; errors are posted rather than rethrown, and _finished is set in
        // both outcomes so the page can close afterwards.
        Task.Run(() =>
        {
            try
            {
                UninstallEngine.Run(_cfg, _installDir,
                    pr => Post(new
                    {
                        cmd = "progress",
                        percent = pr.Percent,
                        filesDone = pr.FilesDone,
                        filesTotal = pr.FilesTotal,
                        currentFile = pr.Current,
                    }),
                    _cts.Token);

                _finished = true;
                // Counted after the engine returns, reporting the files and bytes still left in
                // the folder.
                var (leftFiles, leftBytes) = UninstallEngine.CountLeftovers(_installDir);
                Post(new { cmd = "done", leftFiles, leftBytes, dir = _installDir });
            }
            catch (Exception ex)
            {
                _finished = true;
                Post(new { cmd = "error", message = ex.Message });
            }
        }, _cts.Token);
    }

    /// <summary>
    /// Serializes on the caller's thread and sends on the UI thread; it does nothing once the form
    /// is disposed, and a missing handle drops the message.
    /// </summary>
    private void Post(object payload)
    {
        if (IsDisposed) return;
        string json = JsonSerializer.Serialize(payload, SetupConfig.JsonOptions);
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed || _web.CoreWebView2 is null) return;
                _web.CoreWebView2.PostWebMessageAsJson(json);
            }));
        }
        catch (InvalidOperationException) { }
    }
}
