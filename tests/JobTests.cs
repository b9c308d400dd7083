using Xunit;

// One class, so the tests run one after another: each window is the only one on the display.
public class JobTests
{
    const string Quit = "{\"cmd\":\"quit\"}";

    [Fact]
    public void Job1_StartShowsBorderlessCentredWindowWithIconAndLogsEachStep()
    {
        using (var h = new Helper())
        {
            string w = h.Window();
            string info = Helper.Run("xwininfo", "-id", w), root = Helper.Run("xwininfo", "-root");
            Assert.Equal(1100, Helper.Field(info, "Width"));
            Assert.Equal(700, Helper.Field(info, "Height"));
            // Centred by integer halving: on a 1920-wide root, X must be (1920 - 1100) / 2 = 410.
            Assert.Equal((Helper.Field(root, "Width") - 1100) / 2, Helper.Field(info, "Absolute upper-left X"));
            Assert.Equal((Helper.Field(root, "Height") - 700) / 2, Helper.Field(info, "Absolute upper-left Y"));
            // Zero frame extents on all four sides means the window manager draws no border.
            Assert.Contains("= 0, 0, 0, 0", Helper.Run("xprop", "-id", w, "_NET_FRAME_EXTENTS"));
            Assert.Matches("WM_NAME\\(\\w+\\) = \".+\"", Helper.Run("xprop", "-id", w, "WM_NAME"));
            Assert.Contains("Icon (16 x 16)", Helper.Run("xprop", "-id", w, "_NET_WM_ICON"));
            Assert.DoesNotContain("icon:", h.Log);
            // Every log line starts with an elapsed-seconds stamp such as "[  3.4s] "; the comma
            // is accepted for cultures that write the decimal that way.
            Assert.All(h.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries), l => Assert.Matches(@"^\[ *\d+[.,]\ds\] ", l));
        }
        using (var h = new Helper(ui: null))
        {
            // Without --ui the helper exits with code 2, prints one line, and creates no log file.
            Assert.Equal(2, h.Exit());
            Assert.StartsWith("gui_helper: ", h.Out.Single());
            Assert.False(File.Exists(h.LogPath));
        }
    }

    [Fact]
    public void Job2_PageThatCannotLoadExitsWithCode5()
    {
        using var h = new Helper("no-such-page.html");
        Assert.Equal(5, h.Exit());
        Assert.Contains("UI FILE FAILED", h.Log);
        // Out decodes raw bytes, so this exact match also fails if a byte-order mark precedes the
        // JSON.
        Assert.Equal(new[] { "{\"cmd\":\"ui-exit\",\"reason\":\"code=5\"}" }, h.Out);
    }

    [Fact]
    public void Job3_CoreLinesReachThePageOnceInOrder()
    {
        using var h = new Helper();
        // The first two lines are sent before the page has loaded, so they must wait and arrive
        // ahead of the third.
        h.Send("{\"n\":1}");
        h.Send("{\"n\":2}");
        h.Window();
        h.Send("{\"n\":3}");
        Helper.Until(() => h.Logged("core->JS: ").Length >= 3);
        // The pause lets any duplicate post reach the log before the exact comparison.
        Thread.Sleep(300);
        Assert.Equal(new[] { "{\"n\":1}", "{\"n\":2}", "{\"n\":3}" }, h.Logged("core->JS: "));
    }

    [Fact]
    public void Job4_FocusRestoresTheWindowCloseAndHideExit()
    {
        using (var h = new Helper())
        {
            string w = h.Window();
            h.Page("WebMessageReceived {\"cmd\":\"minimize\"}");
            Helper.Until(() => Helper.Run("xprop", "-id", w, "WM_STATE").Contains("Iconic"));
            h.Send("{\"ev\":\"focus\"}");
            Helper.Until(() => Helper.Run("xprop", "-id", w, "WM_STATE").Contains("Normal"));
            // wmctrl prints ids with leading zeros, as 0x03a00007, and xprop prints 0x3a00007, so
            // "3a00007" is what both share.
            Helper.Until(() => Helper.Run("xprop", "-root", "_NET_ACTIVE_WINDOW").Contains(w.Substring(2).TrimStart('0')));
            h.Send("{\"ev\":\"hide\"}");
            Assert.Equal(0, h.Exit());
        }
        using (var h = new Helper())
        {
            h.Window();
            h.Send("{\"ev\":\"close\"}");
            Assert.Equal(0, h.Exit());
            // A close from the core writes nothing back to stdout.
            Assert.Empty(h.Out);
        }
    }

    [Fact]
    public void Job5_StdinAtEndOfFileExits()
    {
        using var h = new Helper();
        h.Window();
        h.CloseStdin();
        Assert.Equal(0, h.Exit());
    }

    [Fact]
    public void Job6_PageMessageReachesTheCoreAsSent()
    {
        using var h = new Helper();
        h.Window();
        h.Page("WebMessageReceived {\"cmd\":\"play\",\"name\":\"Привет\"}");
        // Non-ASCII text checks that the message reaches stdout byte for byte in UTF-8.
        Helper.Until(() => h.Out.Length > 0);
        Assert.Equal(new[] { "{\"cmd\":\"play\",\"name\":\"Привет\"}" }, h.Out);
    }

    [Fact]
    public void Job7_PageMovesAndMinimizesTheWindowAndNothingReachesTheCore()
    {
        using var h = new Helper();
        string w = h.Window();
        string before = Helper.Run("xwininfo", "-id", w);
        h.Page("WebMessageReceived {\"cmd\":\"drag-start\"}\nWebMessageReceived {\"cmd\":\"drag\",\"dx\":30,\"dy\":-20}\n"
            + "WebMessageReceived {\"cmd\":\"drag-end\"}\nWebMessageReceived {\"cmd\":\"maximize\"}");
        Helper.Until(() =>
        {
            string now = Helper.Run("xwininfo", "-id", w);
            return Helper.Field(now, "Absolute upper-left X") == Helper.Field(before, "Absolute upper-left X") + 30
                && Helper.Field(now, "Absolute upper-left Y") == Helper.Field(before, "Absolute upper-left Y") - 20;
        });
        h.Page("WebMessageReceived {\"cmd\":\"minimize\"}\nWebMessageReceived {\"cmd\":\"last\"}");
        Helper.Until(() => Helper.Run("xprop", "-id", w, "WM_STATE").Contains("Iconic"));
        // The page file is acted on in order, so once the "last" marker appears, the earlier
        // window commands have been handled without reaching stdout.
        Helper.Until(() => h.Out.Length > 0);
        Assert.Equal(new[] { "{\"cmd\":\"last\"}" }, h.Out);
    }

    [Fact]
    public void Job8_WindowManagerCloseAsksTheCoreAndWaits()
    {
        using var h = new Helper();
        string w = h.Window();
        Helper.Run("wmctrl", "-i", "-c", w);
        Helper.Until(() => h.Out.Length > 0);
        // The pause checks that no second line follows the quit request and that the window does
        // not close on its own.
        Thread.Sleep(500);
        Assert.Equal(new[] { Quit }, h.Out);
        Assert.True(h.Running);
        // The window is still listed first, so the close request alone did not remove it.
        Assert.StartsWith(w, Helper.Run("wmctrl", "-l"));
        h.Send("{\"ev\":\"close\"}");
        Assert.Equal(0, h.Exit());
    }

    [Fact]
    public void Job9_NavigationAwayAndNewWindowsAreCancelled()
    {
        using var h = new Helper();
        h.Window();
        h.Page("NavigationStarting https://example.org/\nNewWindowRequested https://example.org/popup\nNavigationStarting about:blank");
        Helper.Until(() => h.Logged("NavigationCompleted ok=True").Length >= 2);
        Thread.Sleep(300);
        Assert.Equal(2, h.Logged("NavigationCompleted ok=True").Length);
        Assert.Equal(new[] { "https://example.org/" }, h.Logged("nav blocked: "));
        Assert.Equal(new[] { "https://example.org/popup" }, h.Logged("new window blocked: "));
    }

    [Fact]
    public void Job10_CrashRecoveryReloadsRecreatesWarnsAndGivesUpOnTheSixth()
    {
        using var h = new Helper();
        h.Window();
        // Renderer: the page is reloaded, and core lines reach it again.
        h.Page("ProcessFailed RenderProcessExited");
        Helper.Until(() => h.Out.Contains("{\"cmd\":\"ui-reload\",\"reason\":\"render\"}"));
        h.Send("{\"n\":1}");
        Helper.Until(() => h.Logged("core->JS: ").Contains("{\"n\":1}"));
        // Browser: a new control loads the page, and core lines reach it.
        h.Page("ProcessFailed BrowserProcessExited");
        Helper.Until(() => h.Out.Contains("{\"cmd\":\"ui-restart\",\"reason\":\"browser\"}"));
        // Three completions so far: the first load, the reload after the render failure, and the
        // load in the new control.
        Helper.Until(() => h.Logged("NavigationCompleted ok=True").Length == 3);
        h.Send("{\"n\":2}");
        Helper.Until(() => h.Logged("core->JS: ").Contains("{\"n\":2}"));
        // Another kind: a warning, and the window stays.
        h.Page("ProcessFailed GpuProcessExited");
        Helper.Until(() => h.Out.Contains("{\"cmd\":\"ui-warn\",\"reason\":\"webview-GpuProcessExited\"}"));
        Thread.Sleep(300);
        Assert.True(h.Running);
        Assert.NotEqual("", Helper.Run("wmctrl", "-l"));
        // Six failures before the reloaded page has loaded: the sixth gives up.
        h.Page(string.Join("\n", Enumerable.Repeat("ProcessFailed RenderProcessExited", 6)));
        Assert.Equal(6, h.Exit());
        Assert.Equal(new[] { "{\"cmd\":\"ui-fatal\",\"reason\":\"render\"}", "{\"cmd\":\"ui-exit\",\"reason\":\"code=6\"}" }, h.Out[^2..]);
        // One ui-reload came from the first render failure; the other five come from the first
        // five of these six.
        Assert.Equal(5, h.Out.Count(l => l == "{\"cmd\":\"ui-reload\",\"reason\":\"render\"}") - 1);
    }

    [Fact]
    public void FailedPostPutsBackOnlyTheLinesNotYetPostedAndDropsALineThatIsNotJson()
    {
        using var h = new Helper();
        // Queued before the page is ready: a JSON line, an empty line the page refuses, another JSON line.
        h.Send("{\"a\":1}\n\n{\"b\":2}");
        Helper.Until(() => h.Logged("core->JS: ").Length >= 2);
        Thread.Sleep(300);
        Assert.Equal(new[] { "{\"a\":1}", "{\"b\":2}" }, h.Logged("core->JS: "));
        Assert.Single(h.Logged("PostWebMessageAsJson FAILED"));
    }
}
