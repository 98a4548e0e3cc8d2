/*
 * Tests that run the built setup executable as a separate Mono process, the way a user runs it.
 * MakeSetup compiles a tiny Game.exe, stages it with a data file and a runtime copy under
 * .ds-redist, and packs them with Setup.exe through a Python script. Each test has its own folder
 * holding a home folder with a copied Mono config, the temp files and the install folder. A GUID
 * names both the registry key and the shortcut, and Dispose removes the entry and the folder.
 * Headless runs check exit code and output, while window runs go through Window, which sends JSON
 * commands on standard input and reads page paths and JSON messages from standard output.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using GALRALIX.Core;
using Microsoft.CSharp;
using Microsoft.Win32;

namespace GALRALIX.Tests;

/// <summary>The built setup file run as a process under Mono, as a user runs it, with its own home
/// folder (desktop, Mono config), temp folder and registry key.</summary>
public class SetupProcessTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "glx-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// English is the default; the headless test overrides it with --lang zh.
    /// </summary>
    private readonly SetupConfig _cfg = new() { ProductName = "Test Game", Language = "en" };

    public SetupProcessTests()
    {
        // One GUID names both the registry key and the shortcut, so Entry and DesktopLink point
        // only at this test's items.
        _cfg.RegistryKey = _cfg.ShortcutName = "GlxTest" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Home, ".mono"));
        // The child processes get HOME set to this folder, so they read this copied Mono config.
        File.Copy(RepoFile("stubs", "mono-config"), Path.Combine(Home, ".mono", "config"));
    }

    public void Dispose()
    {
        InstallRecord.UnregisterUninstall(_cfg);
        Directory.Delete(_dir, true);
    }

    private string Home => Path.Combine(_dir, "home");
    private string InstallDir => Path.Combine(_dir, "game");
    private string DesktopLink => Path.Combine(Home, "Desktop", _cfg.ShortcutName + ".lnk");
    /// <summary>
    /// The property opens the key anew on each read and gives null once the uninstall has removed
    /// it.
    /// </summary>
    private RegistryKey? Entry => Registry.LocalMachine.OpenSubKey(
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + _cfg.RegistryKey);

    private static string RepoFile(params string[] parts)
    {
        // Walks up from the test output folder to the first ancestor that has a stubs folder.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine([dir, .. parts]);
    }

    /// <summary>A game whose Game.exe, and whose runtime, write their last argument (or "game") to
    /// a .txt file in their working folder; one runtime's condition holds, the other's doesn't.</summary>
    private string MakeSetup()
    {
        var game = Path.Combine(_dir, "src");
        Directory.CreateDirectory(Path.Combine(game, "data"));
        Directory.CreateDirectory(Path.Combine(game, ".ds-redist"));
        File.WriteAllText(Path.Combine(game, "data", "a.txt"), "abc");
        var exe = Path.Combine(game, "Game.exe");
        // The compiled program writes its arguments, joined by spaces, to "<last argument>.txt" in
        // its working folder. For example, "/quiet vc" gives vc.txt containing "/quiet vc", and no
        // arguments gives game.txt containing "".
        new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
            "class G { static void Main(string[] a) { System.IO.File.WriteAllText((a.Length > 0 ? a[a.Length - 1] : \"game\") + \".txt\", string.Join(\" \", a)); } }");
        // The same program serves as the runtime, so a run shows up as a .txt file.
        File.Copy(exe, Path.Combine(game, ".ds-redist", "redist.exe"));
        // Both entries use one executable; the headless test expects only the vcMissing one to
        // run.
        _cfg.Redists = [new() { Path = "redist.exe", Args = "/quiet vc", Condition = "vcMissing" },
                        new() { Path = "redist.exe", Args = "/quiet wv", Condition = "webview2Missing" }];
        var config = Path.Combine(_dir, "setup.json");
        File.WriteAllText(config, _cfg.ToJson());
        var setup = Path.Combine(_dir, "game-setup.exe");
        // The script takes the built Setup.exe stub, the source folder, the config and the output
        // path.
        var (code, output) = Run("python3", $"\"{RepoFile("stubs", "make-setup.py")}\" \"{Path.Combine(AppContext.BaseDirectory, "Setup.exe")}\" \"{game}\" \"{config}\" \"{setup}\"");
        // The combined output becomes the failure message if packing fails.
        Assert.True(code == 0, output);
        return setup;
    }

    private Process Start(string file, string args)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = _dir,
        };
        // With HOME redirected, the Desktop shortcut and the Mono config resolve inside the test
        // folder.
        psi.EnvironmentVariables["HOME"] = Home;
        // The pages the windows write, among other temp files, go with the test's folder.
        psi.EnvironmentVariables["TMPDIR"] = _dir;
        return Process.Start(psi)!;
    }

    private (int Code, string Output) Run(string file, string args)
    {
        using var p = Start(file, args);
        // Both pipes are drained asynchronously before waiting, so the child never stalls on a
        // full output or error pipe.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // A run longer than two minutes fails the test.
        Assert.True(p.WaitForExit(120_000), "timed out: " + args);
        return (p.ExitCode, output.Result + error.Result);
    }

    private void Install(string setup) => Assert.Equal(0, Run("mono", $"\"{setup}\" --install \"{InstallDir}\"").Code);

    /// <summary>The window's side of the bridge: lines to standard input, posted messages back.</summary>
    private sealed class Window : IDisposable
    {
        private readonly Process _p;
        /// <summary>
        /// Filled by the output event on a reader thread and emptied by the test thread.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new();

        public Window(Process p)
        {
            _p = p;
            p.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            p.BeginOutputReadLine();
            // Standard error is read but not stored, which keeps its pipe from filling.
            p.BeginErrorReadLine();
        }

        /// <summary>
        /// Takes the next line as a page file path and returns its text, or "" if no line arrives
        /// within 60 s.
        /// </summary>
        public string ReadPage() => _lines.TryTake(out var path, 60_000) ? File.ReadAllText(path) : "";

        public void Send(object message) => _p.StandardInput.WriteLine(JsonSerializer.Serialize(message));

        /// <summary>
        /// Lines that are not JSON, and messages for other commands, are consumed and dropped while
        /// searching.
        /// </summary>
        public JsonElement Expect(string cmd)
        {
            while (_lines.TryTake(out var line, 60_000))
            {
                if (!line.StartsWith("{")) continue;
                var msg = JsonDocument.Parse(line).RootElement;
                if (msg.GetProperty("cmd").GetString() == cmd) return msg;
            }
            throw new TimeoutException("no " + cmd);
        }

        /// <summary>
        /// True if the process ends within 60 s.
        /// </summary>
        public bool Exited => _p.WaitForExit(60_000);

        public void Dispose()
        {
            // Kills the child if it is still running so a failed test leaves no process behind.
            if (!_p.HasExited) _p.Kill();
            _p.Dispose();
        }
    }

    [Fact]
    public void HeadlessInstall_InstallsRegistersAndRunsRuntimes()
    {
        var setup = MakeSetup();

        var (code, output) = Run("mono", $"\"{setup}\" --install \"{InstallDir}\" --lang zh");

        Assert.True(code == 0, output);
        // The Chinese step text confirms that --lang zh took effect.
        Assert.Contains("==> 正在解压游戏文件", output);
        Assert.Contains("100%", output);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(InstallDir, "data", "a.txt")));
        Assert.True(File.Exists(Path.Combine(InstallDir, InstallEngine.UninstallerName)));
        Assert.True(File.Exists(DesktopLink));
        // The runtime's file appears in the install folder and the webview2 runtime's does not, so
        // only the condition that held ran.
        Assert.Equal("/quiet vc", File.ReadAllText(Path.Combine(InstallDir, "vc.txt")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "wv.txt")));
        using (var key = Entry) Assert.Equal("Test Game", key?.GetValue("DisplayName"));

        (code, output) = Run("mono", $"\"{setup}\" --install \"{Path.Combine(InstallDir, "Game.exe", "sub")}\"");
        Assert.Equal(1, code);
        Assert.Contains("ERROR: ", output);
    }

    [Fact]
    public void SilentUninstall_RemovesInstallKeepsUserFiles()
    {
        Install(MakeSetup());
        File.WriteAllText(Path.Combine(InstallDir, "save.txt"), "mine");

        // The uninstaller is started from its copy inside the install folder.
        var (code, output) = Run("mono", $"\"{Path.Combine(InstallDir, InstallEngine.UninstallerName)}\" --uninstall --silent");

        Assert.True(code == 0, output);
        Assert.False(File.Exists(Path.Combine(InstallDir, "Game.exe")));
        Assert.False(Directory.Exists(Path.Combine(InstallDir, "data")));
        Assert.True(File.Exists(Path.Combine(InstallDir, "save.txt")));
        Assert.False(File.Exists(DesktopLink));
        Assert.Null(Entry);
    }

    [Fact]
    public void Wizard_ChecksInstallsAndLaunches()
    {
        using var window = new Window(Start("mono", $"\"{MakeSetup()}\""));
        // The first line is the path of the page; its boot data begins with the product name.
        Assert.Contains("window.__BOOT__ = {\"name\":\"Test Game\"", window.ReadPage());

        window.Send(new { cmd = "checks", path = InstallDir });
        // The checks reply carries four results.
        Assert.Equal(4, window.Expect("checks").GetProperty("results").GetArrayLength());
        window.Send(new { cmd = "pathInfo", path = InstallDir });
        Assert.True(window.Expect("pathInfo").GetProperty("freeBytes").GetInt64() > 0);
        window.Send(new { cmd = "install", path = InstallDir });
        Assert.Equal(InstallDir, window.Expect("done").GetProperty("path").GetString());
        // Launching closes the window, and game.txt shows Game.exe ran with no arguments.
        window.Send(new { cmd = "launch", shortcut = true });

        Assert.True(window.Exited);
        Assert.True(File.Exists(DesktopLink));
        Assert.True(File.Exists(Path.Combine(InstallDir, "game.txt")));
    }

    [Fact]
    public void UninstallWindow_UninstallsAndCloses()
    {
        Install(MakeSetup());
        File.WriteAllText(Path.Combine(InstallDir, "save.txt"), "mine");
        // Started without flags, the uninstaller opens its window.
        using var window = new Window(Start("mono", $"\"{Path.Combine(InstallDir, InstallEngine.UninstallerName)}\""));

        window.Send(new { cmd = "uninstall" });
        // A close while the uninstall runs is held off until it has ended.
        window.Send(new { cmd = "close" });
        var done = window.Expect("done");
        // This second close comes after "done", so it does end the process.
        window.Send(new { cmd = "close" });

        // What the uninstall leaves: the user's file, the file the runtime wrote and, off Windows,
        // the running uninstaller.
        Assert.Equal(3, done.GetProperty("leftFiles").GetInt32());
        Assert.True(window.Exited);
        Assert.False(File.Exists(Path.Combine(InstallDir, "Game.exe")));
        Assert.Null(Entry);
    }
}
