/*
 * Hosts the install wizard as a WebView2 page and relays between that page's JSON messages and the
 * install engine. On Load it creates a WebView2 environment, turns off browser features and
 * navigates to the embedded HTML with a boot object of config values injected. The page sends
 * commands (checks, pathInfo, browse, install, lang, launch, openPatchNote, close), and the form
 * answers through Post, which marshals to the UI thread. The install runs on a thread-pool task
 * that reports phases and progress as messages, and _installing, _finished and the shared
 * cancellation source tie that task to the close prompt.
 */
using System.Text.Json;
using GALRALIX.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GALRALIX.Setup;

/// <summary>The install wizard window: a WebView2 surface (see ui.index.html) bridged to
/// the C# install engine.</summary>
internal sealed class SetupForm : Form
{
    private readonly SetupConfig _cfg;
    private readonly string _exePath;
    private readonly SfxLocation _loc;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Current target folder, starting from the config default; the page's checks, pathInfo and
    /// install messages and the browse dialog overwrite it.
    /// </summary>
    private string _installPath;
    /// <summary>
    /// True while the background install runs; it blocks a second install and language changes, and
    /// makes closing ask for confirmation.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set after a successful install or a page-initiated close or launch, so closing no longer
    /// asks for confirmation.
    /// </summary>
    private bool _finished;

    public SetupForm(SetupConfig cfg, string exePath, SfxLocation loc)
    {
        _cfg = cfg;
        _exePath = exePath;
        _loc = loc;
        _installPath = cfg.ExpandDefaultPath();

        Text = WindowTitle();
        ClientSize = new Size(946, 651);
        MinimumSize = new Size(880, 620);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColorTranslator.FromHtml("#0b0e1a");
        try { Icon = Icon.ExtractAssociatedIcon(exePath); } catch { }
        Controls.Add(_web);

        // The title bar is themed only once the native handle exists, since Apply takes that
        // handle.
        HandleCreated += (_, _) => DarkTitleBar.Apply(Handle);
        // WebView2 setup waits for Load, when the window and its handle exist.
        Load += async (_, _) => await InitWebViewAsync();
        FormClosing += OnFormClosing;
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closing is questioned only mid-install; before the start or after completion it proceeds
        // without a prompt.
        if (!_installing || _finished) return;
        var result = MessageBox.Show(this,
            Lang.T("กำลังติดตั้งอยู่ ต้องการยกเลิกและปิดหรือไม่?",
                   "Installation is in progress. Cancel and close?",
                   "正在安装中，确定要取消并关闭吗？"),
            Lang.T("ยกเลิกการติดตั้ง", "Cancel installation", "取消安装"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes) { e.Cancel = true; return; }
        // Yes signals the install task to stop and lets the close continue; later reports from the
        // task are dropped by Post once the form is disposed.
        _cts.Cancel();
    }

    private string WindowTitle() => Lang.T("ติดตั้ง ", "Install ", "安装 ") + _cfg.ProductName;

    // ---------------------------------------------------------------------
    // WebView2

    private async Task InitWebViewAsync()
    {
        // The browser profile goes to a fixed temp folder, the same one the uninstall window uses.
        string userData = Path.Combine(Path.GetTempPath(), "ds-setup-webview");
        CoreWebView2Environment env =
            await CoreWebView2Environment.CreateAsync(null, userData, new CoreWebView2EnvironmentOptions());
        await _web.EnsureCoreWebView2Async(env);

        // Context menus, dev tools, the status bar, accelerator keys, zoom and swipe navigation
        // are all turned off, so the page acts as a fixed app window.
        CoreWebView2Settings s = _web.CoreWebView2!.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.AreDevToolsEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsSwipeNavigationEnabled = false;

        _web.CoreWebView2.WebMessageReceived += OnWebMessage;
        // "Open in a new window" links -> shell open in the user's own browser.
        _web.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenExternal(e.Uri);
        };

        // The page is loaded from a string, so the embedded template with its boot data is all it
        // receives.
        _web.CoreWebView2.NavigateToString(BuildHtml());
    }

    private string BuildHtml()
    {
        using Stream stream = typeof(SetupForm).Assembly.GetManifestResourceStream("ui.index.html")!;
        using var reader = new StreamReader(stream);
        string template = reader.ReadToEnd();

        // Values the page reads at startup as window.__BOOT__; defaultPath is _installPath as it
        // stands when the HTML is built, and logoPng comes from Branding's fallback chain.
        var boot = new
        {
            name = _cfg.ProductName,
            version = _cfg.Version,
            publisher = _cfg.Publisher,
            mode = _cfg.Mode,
            installedBytes = _cfg.InstalledBytes,
            fileCount = _cfg.FileCount,
            defaultPath = _installPath,
            reqRamGb = _cfg.RequiredRamGb,
            reqDiskGb = _cfg.RequiredDiskGb,
            accentFrom = _cfg.AccentFrom,
            accentTo = _cfg.AccentTo,
            hasPatchNote = !string.IsNullOrWhiteSpace(_cfg.PatchNoteUrl),
            shortcutDesktop = _cfg.ShortcutDesktop,
            logoPng = Branding.LogoDataUri(_cfg, _exePath),
            lang = Lang.Current,
        };
        string bootJson = JsonSerializer.Serialize(boot, SetupConfig.JsonOptions);
        return template.Replace("/*__BOOT__*/", "window.__BOOT__ = " + bootJson + ";");
    }

    // ---------------------------------------------------------------------
    // UI <-> C# messages

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement msg;
        // Messages that are not valid JSON are dropped silently.
        try { msg = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch { return; }

        string? cmd = msg.TryGetProperty("cmd", out var c) ? c.GetString() : null;
        // path is optional; an empty or missing path keeps the previous _installPath.
        string? path = msg.TryGetProperty("path", out var p) ? p.GetString() : null;

        switch (cmd)
        {
            case "checks":
                if (!string.IsNullOrEmpty(path)) _installPath = path;
                // The checks run synchronously on the UI thread against the latest path, and the
                // results go back under the same cmd name.
                Post(new { cmd = "checks", results = SystemChecks.RunAll(_cfg, _installPath) });
                break;
            case "pathInfo":
                if (!string.IsNullOrEmpty(path)) _installPath = path;
                PostPathInfo();
                break;
            case "browse":
                Browse();
                break;
            case "install":
                if (!string.IsNullOrEmpty(path)) _installPath = path;
                StartInstall();
                break;
            case "lang":
                // Ignored while installing; otherwise the lang value, or null if it is missing,
                // goes through Normalize and the window title is rebuilt in the new language.
                if (_installing) break;
                Lang.Current = Lang.Normalize(msg.TryGetProperty("lang", out var lcode) ? lcode.GetString() : null);
                Text = WindowTitle();
                break;
            case "launch":
                LaunchGame(msg);
                break;
            case "openPatchNote":
                if (string.IsNullOrWhiteSpace(_cfg.PatchNoteUrl)) break;
                OpenExternal(_cfg.PatchNoteUrl);
                break;
            case "close":
                // Marking finished first keeps OnFormClosing from prompting for this
                // page-initiated close.
                _finished = true;
                Close();
                break;
        }
    }

    private void PostPathInfo()
    {
        long free = SystemChecks.FreeSpaceBytes(_installPath);
        // Reports the free space at the current path alongside InstalledBytes, the figure shown as
        // needed.
        Post(new { cmd = "pathInfo", path = _installPath, freeBytes = free, required = _cfg.InstalledBytes });
    }

    private void Browse()
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = Lang.T("เลือกโฟลเดอร์ที่จะติดตั้งเกม", "Choose the folder to install the game into", "选择游戏安装文件夹"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(_installPath) ? _installPath : "C:\\",
        };
        // Cancelling the dialog leaves the path unchanged and posts nothing.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _installPath = dlg.SelectedPath;
        PostPathInfo();
    }

    private void StartInstall()
    {
        if (_installing) return;
        _installing = true;
        // The path and token are captured before the task starts, so later path messages cannot
        // redirect a running install.
        string target = _installPath;
        CancellationToken ct = _cts.Token;

        // Runs on the thread pool, and every report reaches the page through Post; _installing is
        // cleared in finally whatever the outcome, so after an error or a cancellation a new
        // install request is accepted.
        Task.Run(() =>
        {
            try
            {
                // percent is measured against InstalledBytes and capped at 100, e.g. 1.5 GB done
                // of 3 GB gives 50.0.
                InstallEngine.Install(_exePath, _loc, _cfg, target,
                    onPhase: text => Post(new { cmd = "phase", text }),
                    onProgress: pr => Post(new
                    {
                        // Reported against InstalledBytes, the figure the UI already
                        // showed as "needed" everywhere else.
                        cmd = "progress",
                        percent = _cfg.InstalledBytes > 0
                            ? Math.Min(100.0, pr.BytesDone * 100.0 / _cfg.InstalledBytes) : 0,
                        bytesDone = pr.BytesDone,
                        bytesTotal = _cfg.InstalledBytes,
                        filesDone = pr.FilesDone,
                        filesTotal = _cfg.FileCount,
                        bytesPerSecond = pr.BytesPerSecond,
                        etaSeconds = (int)pr.Eta.TotalSeconds,
                        currentFile = pr.CurrentFile,
                    }),
                    ct);

                // Set before done is posted, so the close that follows does not prompt.
                _finished = true;
                Post(new { cmd = "done", path = target });
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets its own message, separate from errors.
                Post(new { cmd = "cancelled" });
            }
            catch (Exception ex)
            {
                Post(new { cmd = "error", message = ex.Message });
            }
            finally { _installing = false; }
        }, ct);
    }

    private void LaunchGame(JsonElement msg)
    {
        // shortcut defaults to true when absent and patchNote to false; the desktop shortcut also
        // needs the config flag, while the Start Menu shortcut follows the config alone.
        bool createShortcut = !msg.TryGetProperty("shortcut", out var ds) || ds.GetBoolean();
        bool openPatchNote = msg.TryGetProperty("patchNote", out var pn) && pn.GetBoolean();

        string exe = Path.Combine(_installPath, _cfg.LaunchTarget);
        InstallEngine.CreateShortcuts(_cfg, _installPath,
            createDesktop: createShortcut && _cfg.ShortcutDesktop,
            createStartMenu: _cfg.ShortcutStartMenu);

        if (openPatchNote && !string.IsNullOrWhiteSpace(_cfg.PatchNoteUrl))
            OpenExternal(_cfg.PatchNoteUrl!);

        // A missing game exe is not reported: shortcuts are still made and the window still
        // closes.
        if (File.Exists(exe))
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = _installPath,
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Lang.T("เปิดเกมไม่สำเร็จ: ", "Could not start the game: ", "无法启动游戏：") + ex.Message,
                    Lang.T("ผิดพลาด", "Error", "错误"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // The wizard closes whether or not the game started.
        _finished = true;
        Close();
    }

    private static void OpenExternal(string uri)
    {
        // Shell-open hands the URI to its default handler; any failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { }
    }

    private void Post(object payload)
    {
        // Post may be called from the install task: the JSON is built on the caller's thread and
        // BeginInvoke moves the send to the UI thread.
        if (IsDisposed) return;
        string json = JsonSerializer.Serialize(payload, SetupConfig.JsonOptions);
        try
        {
            // BeginInvoke throws InvalidOperationException when the window handle is gone or not
            // yet created; the message is then dropped.
            BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread, since the form may have been disposed between
                // queueing and running.
                if (IsDisposed || _web.CoreWebView2 is null) return;
                _web.CoreWebView2.PostWebMessageAsJson(json);
            }));
        }
        catch (InvalidOperationException) { }
    }
}
