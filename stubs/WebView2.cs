// Stand-in for the Microsoft.Web.WebView2 package, built where the OS is not Windows: the real control
// needs the Edge WebView2 runtime, which exists only there. It is no browser: it shows the page as text,
// the HTML and under it each JSON posted to it. The page's acts are lines appended to the file that the
// environment variable WEBVIEW2_STUB_PAGE names, one a line, "<event> <argument>":
//   WebMessageReceived <json> | NavigationStarting <uri> | NewWindowRequested <uri> | ProcessFailed <kind>
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, FrameRenderProcessExited, GpuProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected }
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "stand-in (stubs/WebView2.cs)";
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
        public Exception? InitializationException => null;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
        public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.Unknown;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) => ProcessFailedKind = kind;
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public CoreWebView2ProcessFailedReason Reason => CoreWebView2ProcessFailedReason.Unexpected;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;
        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void NavigateToString(string html) => _view.Navigate("data:text/html,", html);

        // Text that is not JSON throws ArgumentException, as the real control refuses it with E_INVALIDARG.
        public void PostWebMessageAsJson(string json)
        {
            try { JToken.Parse(json); }
            catch (Newtonsoft.Json.JsonReaderException e) { throw new ArgumentException(e.Message, e); }
            _view.Text += Environment.NewLine + json;
        }

        // One act of the page: a line of the WEBVIEW2_STUB_PAGE file.
        internal void Act(string line)
        {
            string[] a = line.Split(new[] { ' ' }, 2);
            string arg = a.Length > 1 ? a[1] : "";
            switch (a[0])
            {
                case "WebMessageReceived": WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(arg)); break;
                case "NavigationStarting": _view.Navigate(arg, arg); break;
                case "NewWindowRequested": NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(arg)); break;
                case "ProcessFailed":
                    var kind = (CoreWebView2ProcessFailedKind)Enum.Parse(typeof(CoreWebView2ProcessFailedKind), arg);
                    ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));
                    break;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        // How far the page file has been read; shared, so a recreated control takes the next lines.
        private static int s_pageRead;
        private readonly Timer _pageTimer = new Timer { Interval = 50 };

        // The page is the control's Text, painted as it stands.
        public WebView2()
        {
            ResizeRedraw = true;
            _pageTimer.Tick += (_, _) => ReadPage();
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) => e.Graphics.DrawString(Text, Font, Brushes.Black, ClientRectangle);

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 = new CoreWebView2(this);
            _pageTimer.Start();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            return Task.CompletedTask;
        }

        // Completes after the call has returned, on the UI thread, as the real control does.
        internal void Navigate(string uri, string text)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            Text = text;
            BeginInvoke(new Action(() => { if (!IsDisposed) NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()); }));
        }

        // Acts on every whole line appended since the last look, in order, as tail -f reads.
        private void ReadPage()
        {
            string? path = Environment.GetEnvironmentVariable("WEBVIEW2_STUB_PAGE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            byte[] bytes = File.ReadAllBytes(path);
            int end;
            while (!IsDisposed && (end = Array.IndexOf(bytes, (byte)'\n', s_pageRead)) >= 0)
            {
                string line = Encoding.UTF8.GetString(bytes, s_pageRead, end - s_pageRead).TrimEnd('\r');
                s_pageRead = end + 1;
                CoreWebView2.Act(line);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _pageTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
