using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace guihelper
{
    // Окно WebView2. Контракт: строки JSON в обе стороны через stdout/stdin.
    //   helper -> core:  {"cmd":"..."}                       (fire-and-forget)
    //   core -> helper:  {"ev":"close"}, {"ev":"hide"}, {"ev":"focus"}; остальное пересылается в страницу
    public class MainForm : Form
    {
        private WebView2 _wv = null!;
        private readonly string _uiPath;
        private readonly string _logPath;
        private readonly object _coreLock = new object();
        private List<string> _coreQueue = new List<string>();
        private bool _ready;
        private bool _ensureStarted;
        private readonly DateTime _t0 = DateTime.Now;

        // Авто-восстановление: если WebView2 падает — пересоздаём его или перезагружаем
        // страницу и сообщаем ядру. Лимит, чтобы не уйти в бесконечный цикл
        // (страница, которая каждый раз падает).
        private const int kMaxRecoveries = 5;
        private static readonly TimeSpan kRecoveryWindow = TimeSpan.FromMinutes(2);
        private readonly Queue<DateTime> _recoveries = new Queue<DateTime>();
        private bool _recovering;
        private bool _dying;

        public MainForm(string uiPath, string logPath)
        {
            _uiPath = uiPath;
            _logPath = logPath;
            Log("ctor, runtime=" + CoreWebView2Environment.GetAvailableBrowserVersionString());

            // Страховка от «тихого» падения процесса: любое необработанное исключение
            // в WinForms-треде или фоновых задачах пишем в лог ДО смерти процесса.
            try
            {
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (_, e) => Log("THREAD EXCEPTION: " + Describe(e.Exception));
                // The exception object may not be an Exception, so it is formatted as a plain
                // object.
                AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("DOMAIN UNHANDLED: " + (e.ExceptionObject is Exception ue ? Describe(ue) : e.ExceptionObject)?.ToString());
                // Marking the exception observed stops it from being escalated once it has been
                // logged.
                TaskScheduler.UnobservedTaskException += (_, e) => { Log("TASK UNOBSERVED: " + Describe(e.Exception)); e.SetObserved(); };
            }
            catch (Exception ex) { Log("hooks: " + Describe(ex)); }
            Text = "Oasis Survival";
            ClientSize = new Size(1100, 700);
            StartPosition = FormStartPosition.CenterScreen;
            ApplyIcon();
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            _wv = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_wv);
            Connect();
            StartStdinReader();
            // Очередь сообщений ядра доставляем в страницу по таймеру.
            var flush = new System.Windows.Forms.Timer { Interval = 40 };
            flush.Tick += (_, _) => FlushCoreQueue();
            flush.Start();
        }

        // Иконка окна из ресурса внутри helper.exe (resource-префикс csc именует
        // по имени файла: oasis.ico -> манифест-имя "oasis.ico"). Entry Assembly
        // при запуске helper'а — сам helper, поэтому берём сборку по типу формы,
        // а не GetEntryAssembly. Нет иконки — остаётся системная,
        // это не фатально, в лог.
        private void ApplyIcon()
        {
            try
            {
                // The manifest name has no namespace prefix, so it has to match "oasis.ico"
                // exactly.
                using var stream = typeof(MainForm).Assembly
                    .GetManifestResourceStream("oasis.ico");
                if (stream == null)
                {
                    Log("icon: ресурс oasis.ico не найден — окно с системной иконкой");
                    return;
                }
                Icon = new Icon(stream);
            }
            catch (Exception ex) { Log("icon: " + Describe(ex)); }
        }

        // EnsureCoreWebView2Async запускаем из OnShown, а не из конструктора,
        // и только один раз.
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_ensureStarted) return;
            _ensureStarted = true;
            Log("OnShown: EnsureCoreWebView2Async...");
            try
            {
                // Initialization needs a window handle, which exists by OnShown. The flag prevents
                // a second start if the form is shown again.
                await _wv.EnsureCoreWebView2Async();
                Log("EnsureCoreWebView2Async completed");
            }
            catch (Exception ex)
            {
                Log("Ensure FAILED: " + ex.GetType().Name + ": " + ex.Message);
                // UI не поднялся — выходим с кодом 4.
                Die(4);
            }
        }

        private void Connect()
        {
            _wv.NavigationStarting += (_, e) =>
            {
                // Только начальная загрузка; любые клики/навигации наружу — в игнор.
                if (!e.Uri.StartsWith("about:") && !e.Uri.StartsWith("data:"))
                {
                    Log("nav blocked: " + e.Uri);
                    e.Cancel = true;
                }
            };
            _wv.NavigationCompleted += (_, e) =>
            {
                Log("NavigationCompleted ok=" + e.IsSuccess + " err=" + (int)e.WebErrorStatus);
                if (e.IsSuccess)
                {
                    // Any successful navigation forgets earlier failures, so a page that loads and
                    // then crashes again slowly never reaches the limit.
                    lock (_recoveries) _recoveries.Clear();  // страница живёт — счётчик сбоев сброшен
                    // События core->UI, пришедшие во время самой первой отрисовки,
                    // не теряем: страница уже стоит, доставляем из очереди прямо сейчас.
                    FlushCoreQueue();
                }
            };
            _wv.CoreWebView2InitializationCompleted += (_, e) =>
            {
                Log("InitCompleted ok=" + e.IsSuccess + " err=" + e.InitializationException);
                if (e.IsSuccess)
                {
                    try
                    {
                        ApplySettings();
                        AttachCore();
                        // Set before NavigateToString, so the timer can post before the page has
                        // loaded; NavigationCompleted flushes again once it has.
                        _ready = true;
                        string html = File.ReadAllText(_uiPath);
                        Log("html loaded, chars=" + html.Length);
                        _wv.CoreWebView2.NavigateToString(html);
                        Log("NavigateToString sent");
                    }
                    catch (Exception ex)
                    {
                        // Файл UI битый/отсутствует или NavigateToString упал синхронно:
                        // без этого helper молчит, ядро видит тишину.
                        Log("UI FILE FAILED: " + ex.GetType().Name + ": " + ex.Message);
                        Die(5);
                    }
                }
                else
                {
                    Log("INIT FAILED: " + e.InitializationException);
                    Die(5);
                }
            };
        }

        private void AttachCore()
        {
            // Сбои рендерера/процесса: восстанавливаемся сами (reload страницы либо
            // пересоздание WebView2), а не висим в «чёрном прямоугольнике».
            _wv.CoreWebView2.ProcessFailed += (_, e) =>
            {
                var kind = e.ProcessFailedKind;
                Log("PROCESS FAILED kind=" + kind + " reason=" + e.Reason);
                switch (kind)
                {
                    case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                        // Родительский процесс ушёл — дочерние убьются.
                        RecreateWebView("browser");
                        break;
                    case CoreWebView2ProcessFailedKind.RenderProcessExited:
                    case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                        // Хватает перезагрузить страницу.
                        ReloadUi("render");
                        break;
                    default:
                        // Прочие процессы WebView2 пересоздаёт сам — окно держим,
                        // ядру сообщаем.
                        Log("kind=" + kind + " — восстановлением занимается сама среда WebView2, окно держим");
                        NotifyCore("ui-warn", "webview-" + kind);
                        break;
                }
            };
            // Никаких всплывающих окон наружу.
            _wv.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                Log("new window blocked: " + e.Uri);
                e.Handled = true;
            };
            _wv.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                string? json = e.WebMessageAsJson;
                if (json == null || json.Length == 0) { Log("JS->core: NULL"); return; }
                Log("JS->core: " + Truncate(json.Replace("\n", "\\n"), 250));
                HandleJs(json);
            };
        }

        // true — лимит сбоев за окно исчерпан: цикл восстановлений ломаем.
        private bool OutOfRecoveries()
        {
            lock (_recoveries)
            {
                DateTime now = DateTime.Now;
                _recoveries.Enqueue(now);
                // Drops failures older than the two-minute window, oldest first, so only recent
                // failures count. The current failure is enqueued first, so the sixth failure
                // inside two minutes returns true.
                while (_recoveries.Count > 0 && now - _recoveries.Peek() > kRecoveryWindow)
                    _recoveries.Dequeue();
                return _recoveries.Count > kMaxRecoveries;
            }
        }

        private void ReloadUi(string why) => Recover(fullRecreate: false, why);
        private void RecreateWebView(string why) => Recover(fullRecreate: true, why);

        private void Recover(bool fullRecreate, string why)
        {
            // Guards against overlapping recoveries while one is awaiting EnsureCoreWebView2Async;
            // a failure reported during that time is dropped, not queued.
            if (_recovering) return;
            // ProcessFailed may arrive off the UI thread; the controls must be replaced on the
            // thread that owns the form.
            if (InvokeRequired) { BeginInvoke(new Action(() => Recover(fullRecreate, why))); return; }
            _ = RecoverAsync(fullRecreate, why);
        }

        private async Task RecoverAsync(bool fullRecreate, string why)
        {
            _recovering = true;
            try
            {
                if (OutOfRecoveries())
                {
                    Log("восстановление прекращено: слишком много сбоев подряд (" + why + ")");
                    NotifyCore("ui-fatal", why);
                    Die(6);
                    return;
                }
                NotifyCore(fullRecreate ? "ui-restart" : "ui-reload", why);
                if (fullRecreate)
                {
                    // Stops the flush timer from posting into a WebView that is being replaced. It
                    // becomes true again in the new control's InitializationCompleted handler.
                    _ready = false;
                    var old = _wv;
                    Controls.Remove(old);
                    try { old.Dispose(); } catch (Exception e) { Log("dispose: " + Describe(e)); }
                    _wv = new WebView2 { Dock = DockStyle.Fill };
                    Controls.Add(_wv);
                    // The new control needs its own navigation and initialization handlers;
                    // InitializationCompleted then loads the page and attaches the CoreWebView2
                    // handlers again.
                    Connect();
                    await _wv.EnsureCoreWebView2Async();
                    Log("WebView2 пересоздан (" + why + ")");
                }
                else
                {
                    string html = File.ReadAllText(_uiPath);
                    _wv.CoreWebView2.NavigateToString(html);
                    Log("UI перезагружен (" + why + ")");
                }
            }
            catch (Exception ex)
            {
                // Восстановление не дало результата — умираем кодом 6.
                Log("восстановление НЕ удалось (" + why + "): " + Describe(ex));
                Die(6);
            }
            finally { _recovering = false; }
        }

        private void NotifyCore(string cmd, string reason)
        {
            // Quotes are replaced and line breaks flattened so the reason cannot break the
            // hand-built JSON or the one-line framing. It is cut to 60 characters after that.
            string r = reason.Replace("\"", "'").Replace("\n", " ").Replace("\r", " ");
            if (r.Length > 60) r = r.Substring(0, 60);
            SendToCore("{\"cmd\":\"" + cmd + "\",\"reason\":\"" + r + "\"}");
        }

        private static string Describe(Exception ex) => ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace;

        private void ApplySettings()
        {
            // Без DevTools, контекстного меню и зума.
            var s = _wv.CoreWebView2.Settings;
            s.AreDevToolsEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
        }

        private static string Truncate(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "...";

        // ---------------- UI -> core ----------------
        private void HandleJs(string json)
        {
            // Сворачивание и перетаскивание окна обрабатываем сами — ядру ничего
            // не пишем. Всё остальное — прямиком в ядро.
            if (json.Contains("\"cmd\":\"minimize\"")) { WindowState = FormWindowState.Minimized; return; }
            // Maximize and the drag boundaries are consumed here and never reach the core.
            if (json.Contains("\"cmd\":\"maximize\"")) { return; }
            if (json.Contains("\"cmd\":\"drag-start\"")) { return; }
            if (json.Contains("\"cmd\":\"drag-end\"")) { return; }
            if (json.Contains("\"cmd\":\"drag\""))
            {
                // JS шлет дельту положения мыши, а не абсолютные координаты.
                int? dx = Num(json, "dx"), dy = Num(json, "dy");
                if (dx != null && dy != null)
                    Location = new Point(Location.X + dx.Value, Location.Y + dy.Value);
                return;
            }
            SendToCore(json);
        }

        private static int? Num(string json, string key)
        {
            int i = json.IndexOf("\"" + key + "\":");
            if (i < 0) return null;
            // Skips the quote, the key and the closing quote plus colon: for key "dx" the match
            // starts at i, and the value begins at i + 5. A space after the colon yields null.
            int p = i + key.Length + 3;
            if (p >= json.Length) return null;
            int sign = 1;
            if (json[p] == '-') { sign = -1; p++; }
            int v = 0; bool any = false;
            // Only leading ASCII-style digits are read; a fraction stops at the dot, so "dx":3.7
            // gives 3. Very long digit runs overflow int silently, since the arithmetic is
            // unchecked.
            while (p < json.Length && char.IsDigit(json[p])) { v = v * 10 + (json[p] - '0'); p++; any = true; }
            return any ? sign * v : null;
        }

        // ---------------- core -> UI ----------------
        private void StartStdinReader()
        {
            var t = new Thread(() =>
            {
                try
                {
                    var sr = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                    string? line;
                    // ReadLine returns null only at EOF, which ends the loop and leads to exit
                    // code 0.
                    while ((line = sr.ReadLine()) != null)
                        HandleCore(line);
                }
                catch (Exception ex) { Log("stdin reader: " + ex.GetType().Name + ": " + ex.Message); }
                // stdin EOF или ошибка чтения — родитель (лаунчер) закрылся.
                // Без этого helper + msedgewebview2 остаются осиротевшими и
                // накапливаются с каждым перезапуском лаунчера.
                Log("STDIN EOF — лаунчер закрылся, выхожу");
                Die(0);
            })
            { IsBackground = true };
            t.Start();
        }

        private void HandleCore(string line)
        {
            // Matching is by string prefix, so "ev" must be the first key with no spaces; any
            // other layout is forwarded to the page as an ordinary event.
            if (line.StartsWith("{\"ev\":\"close\""))
            {
                Log("core: close confirmed");
                Die(0);
                return;
            }
            if (line.StartsWith("{\"ev\":\"hide\""))
            {
                // Окно уходит, сессия в ядре продолжается.
                Log("core: hide — выхожу, сессию ядро продолжает");
                Die(0);
                return;
            }
            if (line.StartsWith("{\"ev\":\"focus\""))
            {
                // Ядро просит поднять окно — делаем это в UI-потоке.
                Log("core: focus");
                // BeginInvoke throws if the window handle is gone, for example during shutdown;
                // the focus request is then ignored.
                try { BeginInvoke(new Action(RestoreWindow)); } catch { }
                return;
            }
            lock (_coreLock)
            {
                // Once the queue holds 5000 lines, new core events are discarded until a flush
                // empties it, so the memory stays bounded while the page is not ready.
                if (_coreQueue.Count < 5000) _coreQueue.Add(line);
            }
        }

        // Свёрнутое окно разворачиваем: Restore + Show + Activate + TopMost-вспышка.
        private void RestoreWindow()
        {
            try
            {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                // Setting TopMost and clearing it brings the window above others without leaving
                // it always on top.
                TopMost = true; TopMost = false;
                Log("окно поднято по команде ядра");
            }
            catch (Exception e) { Log("focus: " + Describe(e)); }
        }

        private void FlushCoreQueue()
        {
            if (!_ready) return;
            List<string>? batch = null;
            lock (_coreLock)
            {
                if (_coreQueue.Count == 0) return;
                // Swaps the list under the lock and posts outside it, so the stdin thread can keep
                // adding while messages go to the page.
                batch = _coreQueue;
                _coreQueue = new List<string>();
            }
            int sent = 0;
            try
            {
                foreach (var m in batch)
                {
                    _wv.CoreWebView2.PostWebMessageAsJson(m);
                    Log("core->JS: " + Truncate(m, 140));
                    sent++;
                }
            }
            catch (Exception ex)
            {
                Log("PostWebMessageAsJson FAILED: " + ex.GetType().Name + ": " + ex.Message);
                // не теряем — вернём обратно
                // A line that is not JSON (ArgumentException) can never be posted: it is dropped,
                // so the lines behind it still reach the page.
                if (ex is ArgumentException) sent++;
                lock (_coreLock)
                {
                    // Puts the unsent rest of the batch ahead of anything queued since, keeping the
                    // order; what was posted before the failure is not posted again.
                    _coreQueue.InsertRange(0, batch.GetRange(sent, batch.Count - sent));
                    // Caps the list at 6000 entries and drops the newest, while HandleCore stops
                    // adding at 5000. The extra 1000 leaves room for a returned batch.
                    if (_coreQueue.Count > 6000) _coreQueue.RemoveRange(6000, _coreQueue.Count - 6000);
                }
            }
        }

        private void Post(string json)
        {
            try { _wv.CoreWebView2.PostWebMessageAsJson(json); }
            catch (Exception ex) { Log("PostWebMessageAsJson FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        }
        private const int STD_OUTPUT_HANDLE = -11;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        // Нативная запись в stdout-хэндл: Console бывает кривой для OEM-кодовых
        // страниц, WriteFile бьёт UTF-8 байты напрямую -> ядро читает без мусора.
        private void SendToCore(string json)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(json + "\n");
                // kernel32 exists only on Windows; elsewhere (Mono) the line goes out through Console.
                var h = Environment.OSVersion.Platform == PlatformID.Win32NT ? GetStdHandle(STD_OUTPUT_HANDLE) : IntPtr.Zero;
                // GetStdHandle returns zero when there is no stdout and -1 when the handle is
                // invalid; both fall back to Console.
                if (h != IntPtr.Zero && h != new IntPtr(-1))
                {
                    // One WriteFile per message, with the newline in the same buffer, keeps every
                    // JSON line whole for a reader that splits on lines.
                    if (WriteFile(h, bytes, (uint)bytes.Length, out _, IntPtr.Zero))
                    {
                        Log("->core sent=" + bytes.Length + "B: " + Truncate(json, 140));
                        return;
                    }
                    Log("WriteFile stdout FAILED, lastErr=" + Marshal.GetLastWin32Error());
                }
                else Log("GetStdHandle stdout invalid, fallback Console...");
                Console.WriteLine(json);
                Console.Out.Flush();
            }
            catch (Exception ex) { Log("SendToCore FAILED: " + ex.GetType().Name + ": " + ex.Message); }
        }

        private void Log(string m)
        {
            // Logging must never throw, since it is called from exception handlers and the exit
            // path.
            try { File.AppendAllText(_logPath, $"[{(DateTime.Now - _t0).TotalSeconds,6:F1}s] {m}{Environment.NewLine}"); }
            catch { }
        }

        private void Die(int code)
        {
            // Application.Exit() закрывает окно и завершает message loop;
            // Environment.Exit — как фолбэк.
            Log("DIE code=" + code);
            // Must be set before Application.Exit, which raises FormClosing; otherwise
            // OnFormClosing would cancel the close and send quit again.
            _dying = true;   // дальше закрытие окна не спрашиваем ядро — выходим как есть
            // Only abnormal exits are reported; code 0 covers close, hide and stdin EOF, where the
            // core already knows.
            if (code != 0) NotifyCore("ui-exit", "code=" + code);
            try { Application.Exit(); } catch { }
            // Still runs when Application.Exit cannot close the form, for example when called from
            // the stdin thread.
            Environment.Exit(code);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_dying) { base.OnFormClosing(e); return; }
            // Крестик / Alt+F4 -> решает ядро: отправляем quit и ждём его ответа.
            Log("user tried to close window — quit -> core");
            SendToCore("{\"cmd\":\"quit\"}");
            // The window stays open until the core replies with close or hide, and both of those
            // exit the process.
            e.Cancel = true;   // решение — ответом ядра (close/hide)
            base.OnFormClosing(e);
        }
    }

    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Кириллица в stdin/stdout (UTF-8, чтобы ядро и helper сходились).
            // Без BOM: под Mono Encoding.UTF8 ставит его перед первой строкой ядру.
            try { Console.InputEncoding = Encoding.UTF8; Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            string ui = "", logP = "";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--ui" && i + 1 < args.Length) ui = args[++i];
                else if (args[i] == "--log" && i + 1 < args.Length) logP = args[++i];
            }
            // A missing --ui or --log stops with code 2 before any window is created.
            if (ui.Length == 0 || logP.Length == 0)
            {
                Console.WriteLine("gui_helper: нужны --ui <html> и --log <logfile>");
                Environment.Exit(2);
            }
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(ui, logP));
        }
    }
}
