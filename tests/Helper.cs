using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Plays the core: runs the built gui_helper.exe under mono with piped stdin and stdout, a page file for
// the WebView2 stand-in, and reads its log back. The window is the only one on the test display.
sealed class Helper : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string _dir = Directory.CreateTempSubdirectory("gui_helper").FullName;
    readonly MemoryStream _out = new();
    readonly Process _p;
    readonly Task _reading;

    // ui null: started without --ui.
    public Helper(string? ui = "stubs/ui.html")
    {
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false) };
        psi.ArgumentList.Add("src/bin/Debug/net48/gui_helper.exe");
        if (ui != null) { psi.ArgumentList.Add("--ui"); psi.ArgumentList.Add(ui); }
        psi.ArgumentList.Add("--log"); psi.ArgumentList.Add(LogPath);
        psi.Environment["WEBVIEW2_STUB_PAGE"] = Path.Combine(_dir, "page");
        _p = Process.Start(psi)!;
        _reading = Task.Run(() =>
        {
            var b = new byte[4096];
            for (int n; (n = _p.StandardOutput.BaseStream.Read(b, 0, b.Length)) > 0;)
                lock (_out) _out.Write(b, 0, n);
        });
    }

    public string LogPath => Path.Combine(_dir, "log");
    public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
    // The text after `what` on each log line that holds it.
    public string[] Logged(string what) => Log.Split('\n').Where(l => l.Contains(what)).Select(l => l[(l.IndexOf(what) + what.Length)..].TrimEnd('\r')).ToArray();
    // Stdout's lines as bytes decoded, so a byte-order mark stays visible.
    public string[] Out { get { lock (_out) return Encoding.UTF8.GetString(_out.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries); } }
    public bool Running => !_p.HasExited;

    public void Send(string line) { _p.StandardInput.Write(line + "\n"); _p.StandardInput.Flush(); }
    public void CloseStdin() => _p.StandardInput.Close();
    public void Page(string lines) => File.AppendAllText(Path.Combine(_dir, "page"), lines + "\n");

    public int Exit()
    {
        Assert.True(_p.WaitForExit(20000) && _reading.Wait(5000), "gui_helper did not exit");
        return _p.ExitCode;
    }

    // The id of the one window on the display, once the page has loaded.
    public string Window()
    {
        Until(() => Run("wmctrl", "-l").Split('\n', StringSplitOptions.RemoveEmptyEntries).Length == 1 && Log.Contains("NavigationCompleted ok=True"));
        return Run("wmctrl", "-l").Split(' ')[0];
    }

    public static void Until(Func<bool> done)
    {
        var sw = Stopwatch.StartNew();
        while (!done()) { Assert.True(sw.ElapsedMilliseconds < 20000, "timed out"); Thread.Sleep(100); }
    }

    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string s = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return s;
    }

    // A number in xwininfo's output, as "Width: 1100".
    public static int Field(string info, string name) => int.Parse(Regex.Match(info, name + @":\s+(-?\d+)").Groups[1].Value);

    public void Dispose()
    {
        if (!_p.HasExited) { _p.Kill(); _p.WaitForExit(); }
        Until(() => Run("wmctrl", "-l").Trim() == "");
        Directory.Delete(_dir, true);
    }
}
