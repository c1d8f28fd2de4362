/*
 * Runs the main studio window. It hosts a WebView2 page served from embedded resources at a
 * private https host, and trades JSON messages with that page to drive a native crosshair overlay,
 * a screen tint, desktop colour grading, hotkeys, a tray icon, system stats and draft saving. Page
 * messages arrive in MessageFromStudio, are checked through Str, Flag and Number, and are sent to
 * handlers that reply through Post. Overlay state lives in shared fields (pixels, side, dx, dy,
 * device, overlayOn): the bitmap, overlay and display handlers set them, and Present passes them
 * to LayerOverlay. Drafts go from save messages into lastState, are debounced by writeTimer and
 * written by SaveNow, then read back by ReadState when the page sends ready. Shutdown runs through
 * BeginExit and a quit handshake with the page, so the last draft is written before the window
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Kairo
{
    sealed class ApplicationWindow : Form
    {
        /// <summary>
        /// Navigation is allowed only to exactly this URL, and web messages are accepted only from
        /// it; Serve answers requests to its host from embedded resources.
        /// </summary>
        const string Page = "https://kairo.local/index.html";
        /// <summary>
        /// Ids given to RegisterHotKey; WndProc compares the id carried in WParam against these to
        /// choose between toggling the overlay, posting next, or restoring desktop colours.
        /// </summary>
        const int HotkeyId = 1101;
        const int NextKeyId = 1102;
        const int ColorKeyId = 1103;
        static readonly string VcrHome = System.Configuration.ConfigurationManager.AppSettings["VcrdbAddress"];
        const uint NoRepeat = 0x4000;
        /// <summary>
        /// Modifier mask shared by the next-profile (P) and colour-restore (C) hotkeys; it contains
        /// the NoRepeat bit, since 0x4003 includes 0x4000.
        /// </summary>
        const uint NextModifiers = 0x4003;
        internal const int WmGetMinMaxInfo = 0x0024, WmDisplayChange = 0x007E, WmNcCalcSize = 0x0083, WmNcHitTest = 0x0084, WmDpiChanged = 0x02E0;

        readonly string prefsFile = Path.Combine(Program.Home, "studio.json");
        /// <summary>
        /// The 12 MiB cap sits above the 11 MiB (11534336) checks applied to incoming messages and
        /// to the prefs file, so those checks fire first with a readable message.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 12 * 1024 * 1024, RecursionLimit = 40 };
        readonly WebView2 view = new WebView2();
        /// <summary>
        /// Covers the WebView until the page sends painted, so the window never shows a blank
        /// browser.
        /// </summary>
        readonly Panel splash = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 16, 19) };
        readonly LayerOverlay overlay = new LayerOverlay();
        readonly NotifyIcon tray = new NotifyIcon();
        readonly ContextMenuStrip trayMenu = new ContextMenuStrip();
        readonly ToolStripMenuItem trayToggle = new ToolStripMenuItem("Turn overlay on");
        /// <summary>
        /// Debounces save messages: each one restarts the timer, so the draft is written 220 ms
        /// after the last save in a burst.
        /// </summary>
        readonly System.Windows.Forms.Timer writeTimer = new System.Windows.Forms.Timer { Interval = 220 };
        /// <summary>
        /// Debounces display changes: a burst of display-change messages results in one
        /// RefreshDisplays call 400 ms after the last one.
        /// </summary>
        readonly System.Windows.Forms.Timer screenTimer = new System.Windows.Forms.Timer { Interval = 400 };
        /// <summary>
        /// Fallback for the quit handshake: if the page has not answered with done within 1.3 s,
        /// the tick forces the close.
        /// </summary>
        readonly System.Windows.Forms.Timer closeTimer = new System.Windows.Forms.Timer { Interval = 1300 };
        /// <summary>
        /// Stats timer; EnableSampling starts it at 400 ms and the first tick switches it to 1000
        /// ms.
        /// </summary>
        readonly System.Windows.Forms.Timer sampling = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>
        /// Measures how long the overlay has been on. SendVisibility stops it without resetting it,
        /// so the time adds up across sessions, and Sample reports it in whole seconds.
        /// </summary>
        readonly Stopwatch overlayClock = new Stopwatch();
        readonly DesktopColors desktopColors = new DesktopColors();
        readonly ToolStripMenuItem trayColors = new ToolStripMenuItem("Restore desktop colors") { Visible = false };

        CoreWebView2 browser;
        /// <summary>
        /// exitRequested is set once by BeginExit; it keeps the overlay and tint off and blocks
        /// every page message except save and done. closing marks that the window is really going
        /// away and silences Post. hotkeyReady and nextKeyReady record whether RegisterHotKey
        /// succeeded.
        /// </summary>
        bool eco = true, overlayOn, exitRequested, toTray, loaded, closing, initialized, recovered, loadError, hotkeyReady, nextKeyReady;
        /// <summary>
        /// side is the edge length of the last bitmap (1 to 256), and dx and dy are its offsets
        /// (−500 to 500). toggleKey starts at F8, and 0 means the toggle hotkey is off.
        /// </summary>
        int side, dx, dy, toggleKey = (int)Keys.F8, tintStrength = 12;
        /// <summary>
        /// device is a display device name from the bitmap message; an unknown or empty name makes
        /// Present fall back to the primary screen. lastState is the serialized draft waiting to be
        /// written, and null when nothing is pending.
        /// </summary>
        string device = "", lastState;
        Rectangle publishedBounds;
        /// <summary>
        /// Output of LayerOverlay.Premultiply. It stays null until the first bitmap arrives, and
        /// while it is null SetOverlay refuses to turn the overlay on.
        /// </summary>
        byte[] pixels;
        FormWindowState beforeMinimize;
        /// <summary>
        /// normalSize is the last size seen in the Normal state. preferredRestore is the size to
        /// reapply when the window returns to Normal after a maximize or minimize, and is empty
        /// when no restore is pending.
        /// </summary>
        Size normalSize, preferredRestore;
        /// <summary>
        /// Previous GetSystemTimes readings; a previousTime of 0 means there is no baseline yet,
        /// and Sample then reports cpu as −1.
        /// </summary>
        long previousTime, previousIdle;
        bool dashboardRequested, colorKeyReady;
        Color tintColor = Color.FromArgb(255, 163, 82);
        DisplayTint tintWindow;
        bool tintEnabled;
        /// <summary>
        /// The lookup that is currently running. Replies compare themselves against it, so a
        /// cancelled or superseded lookup posts nothing.
        /// </summary>
        CancellationTokenSource lookup;

        internal ApplicationWindow()
        {
            Text = "Kairo  •  Crosshair Studio";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            BackColor = Color.FromArgb(15, 16, 19);
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.Manual;
            Padding = new Padding(4);
            // The window is 1328×862 scaled by the system DPI, capped to the primary working area
            // minus 24 px, and centred. At 150% the scaled size is 1992×1293; on a 1920×1040
            // working area that is capped to 1896×1016.
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            float scale;
            // The scale never drops below 1, so low-DPI screens still get the full base size.
            using (Graphics test = Graphics.FromHwnd(IntPtr.Zero)) scale = Math.Max(1, test.DpiX / 96f);
            int width = Math.Min(area.Width - 24, (int)(1328 * scale));
            int height = Math.Min(area.Height - 24, (int)(862 * scale));
            // The minimum size is capped the same way, so a screen smaller than 840×600 can still
            // fit the window.
            MinimumSize = new Size(Math.Min(area.Width - 24, 840), Math.Min(area.Height - 24, 600));
            SetBounds(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
            normalSize = Size;

            view.Dock = DockStyle.Fill;
            view.DefaultBackgroundColor = BackColor;
            view.AllowExternalDrop = false;
            Controls.Add(view);
            // Draws the logo and caption in a coordinate system centred on the panel and scaled by
            // DPI, which keeps them centred at any panel size; the Resize handler repaints for
            // that reason.
            splash.Paint += delegate(object sender, PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float s = Math.Max(1, g.DpiX / 96f);
                g.TranslateTransform(splash.Width / 2, splash.Height / 2);
                g.ScaleTransform(s, s);
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(255, 113, 59)))
                using (SolidBrush text = new SolidBrush(Color.FromArgb(177, 180, 189)))
                using (Font font = new Font("Segoe UI", 14, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center })
                {
                    g.FillPolygon(accent, new[] { new PointF(-23, 8), new PointF(-11, -32), new PointF(0, -32), new PointF(-12, 8) });
                    g.FillPolygon(accent, new[] { new PointF(-4, -13), new PointF(11, -32), new PointF(24, -32), new PointF(6, -11), new PointF(16, 8), new PointF(3, 8), new PointF(-5, -8) });
                    g.DrawString("Opening Kairo", font, text, new PointF(0, 25), center);
                }
            };
            splash.Resize += delegate { splash.Invalidate(); };
            // Added after the view and brought to the front so it hides the WebView until it is
            // removed.
            Controls.Add(splash); splash.BringToFront();

            tray.Icon = Icon; tray.Text = "Kairo Crosshair Studio";
            trayMenu.Items.Add("Open Kairo", null, delegate { RestoreEditor(); });
            trayToggle.Click += delegate { SetOverlay(!overlayOn); };
            trayMenu.Items.Add(trayToggle);
            trayColors.Click += delegate { RestoreGrade(); };
            trayMenu.Items.Add(trayColors);
            // Changes no native state; it only forwards a next message to the page, the same
            // message the next-profile hotkey sends.
            trayMenu.Items.Add("Next profile", null, delegate { Post(new { type = "next" }); });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Quit Kairo", null, delegate { Close(); });
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += delegate { RestoreEditor(); };

            // The first tick comes 400 ms after EnableSampling starts the timer; from then on
            // samples come every second.
            sampling.Tick += delegate { sampling.Interval = 1000; Sample(); };
            writeTimer.Tick += delegate { SaveNow(); };
            screenTimer.Tick += delegate { screenTimer.Stop(); RefreshDisplays(); };
            // Sets closing before calling Close, so OnFormClosing skips the handshake and saves
            // straight away.
            closeTimer.Tick += delegate { closeTimer.Stop(); closing = true; Close(); };
            Shown += OnShown;
            // Set last, so OnResize and the WndProc branches that check it ignore resize and
            // display messages raised while the constructor is still running.
            initialized = true;
        }

        /// <summary>
        /// Sets three DWM attributes on the window, creates the WebView2 environment with its data
        /// folder under Program.Home, locks down the browser and navigates to Page. Each await is
        /// followed by a closing/IsDisposed check, because the window may have closed while
        /// waiting. Any failure before navigation closes the app through ProblemAndClose.
        /// </summary>
        async void OnShown(object sender, EventArgs args)
        {
            int dark = 1, corner = 2, shadow = 3157805;
            DwmSetWindowAttribute(Handle, 20, ref dark, 4);
            DwmSetWindowAttribute(Handle, 33, ref corner, 4);
            DwmSetWindowAttribute(Handle, 34, ref shadow, 4);
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Home, "WebView"));
                if (closing || IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (closing || IsDisposed) return;
                browser = view.CoreWebView2;
                // Called here because earlier resize events returned early while browser was still
                // null.
                FitEditor();
                CoreWebView2Settings settings = browser.Settings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsBuiltInErrorPageEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.AreHostObjectsAllowed = false;
                settings.IsGeneralAutofillEnabled = false;
                settings.IsPasswordAutosaveEnabled = false;
                settings.IsSwipeNavigationEnabled = false;
                // Older WebView2 runtimes do not implement this setting; the exception is ignored
                // and the window keeps working.
                try { settings.IsNonClientRegionSupportEnabled = true; } catch (NotImplementedException) { }
                // Popups are swallowed, permission prompts are denied, and any navigation other
                // than exactly Page is cancelled.
                browser.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                browser.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                browser.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = e.Uri != Page; };
                // The "*" filter sends every request, whatever its host, through Serve, which
                // answers anything but the listed files with a 404.
                browser.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                browser.WebResourceRequested += Serve;
                browser.WebMessageReceived += MessageFromStudio;
                // When the render process exits, the pending draft is written and the page
                // reloaded; the reloaded page sends ready again. When the browser process exits,
                // the app closes with a message. Other failure kinds change nothing here apart
                // from restoring the colours.
                browser.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
                {
                    if (closing) return;
                    // Grading is restored first, since the page that would turn it off is gone.
                    if (desktopColors.Active) RestoreGrade();
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited) { SaveNow(); browser.Reload(); }
                    else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) ProblemAndClose(new Exception("The WebView2 runtime closed. Reopen Kairo to recover your draft."));
                };
                // A failed load of the only allowed page leaves nothing usable, so the app reports
                // it and closes.
                browser.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { if (!e.IsSuccess && !closing) ProblemAndClose(new Exception("The editor failed to load. " + e.WebErrorStatus)); };
                browser.Navigate(Page);
            }
            catch (Exception ex) { if (!closing) ProblemAndClose(ex); }
        }

        /// <summary>
        /// Safe to call more than once; only the first call acts. It removes everything shown
        /// outside the window (overlay, tint, grading, tray icon, pending lookup) but leaves the
        /// window open, so a close that is then cancelled for the quit handshake still leaves
        /// nothing on screen.
        /// </summary>
        void BeginExit()
        {
            if (exitRequested) return;
            exitRequested = true; overlayOn = false; overlay.Dismiss(); HideTint(); overlayClock.Stop(); screenTimer.Stop();
            if (desktopColors.Active) RestoreGrade();
            tray.Visible = false; CancelLookup();
        }

        void ProblemAndClose(Exception ex)
        {
            // closing is set before Close, so OnFormClosing does not start the quit handshake.
            BeginExit(); closing = true; Program.Problem(ex); Close();
        }

        /// <summary>
        /// Answers only https GET requests to kairo.local whose path is one of the listed names,
        /// giving each the matching Content-Type with caching off.
        /// </summary>
        void Serve(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri = new Uri(e.Request.Uri);
            string path = uri.AbsolutePath.TrimStart('/'), type = null;
            if (uri.Scheme == "https" && uri.Host == "kairo.local" && e.Request.Method == "GET")
                switch (path)
                {
                    case "index.html": type = "text/html; charset=utf-8"; break;
                    case "studio.css": case "upgrade.css": type = "text/css; charset=utf-8"; break;
                    case "renderer.js": case "valorant.js": case "exchange.js": case "icons.js": case "dashboard.js": case "colors.js": case "studio.js": type = "application/javascript; charset=utf-8"; break;
                    case "jakarta.ttf": type = "font/ttf"; break;
                    case "grove.webp": case "dunes.webp": case "alpine.webp": case "city.webp": case "ember.webp": type = "image/webp"; break;
                    case "notices.txt": type = "text/plain; charset=utf-8"; break;
                }
            // Any other scheme, host, method or path gets an empty 404 response.
            if (type == null) { e.Response = browser.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not found", "Cache-Control: no-store"); return; }
            // path can only be one of the listed names here, so the resource name is "web." plus
            // that name, e.g. web.studio.js.
            MemoryStream stream = new MemoryStream(Program.Resource("web." + path), false);
            e.Response = browser.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        }

        /// <summary>
        /// Dropped silently before the browser exists and once closing is set.
        /// </summary>
        void Post(object packet) { if (browser != null && !closing && !IsDisposed) browser.PostWebMessageAsJson(json.Serialize(packet)); }
        /// <summary>
        /// A missing key or a value that is not a string yields "", and Flag below treats anything
        /// but a true bool as false.
        /// </summary>
        static string Str(Dictionary<string, object> message, string key) { object value; return message.TryGetValue(key, out value) && value is string ? (string)value : ""; }
        static bool Flag(Dictionary<string, object> message, string key) { object value; return message.TryGetValue(key, out value) && value is bool && (bool)value; }
        /// <summary>
        /// Throws ArgumentException for a missing key, a value not boxed as int, or one outside
        /// [min, max]; callers rely on their catch to report it to the page. For example strength
        /// 30 with the range 1–25 gives "Invalid strength value.".
        /// </summary>
        static int Number(Dictionary<string, object> message, string key, int min, int max)
        { object value; if (!message.TryGetValue(key, out value) || !(value is int) || (int)value < min || (int)value > max) throw new ArgumentException("Invalid " + key + " value."); return (int)value; }

        /// <summary>
        /// Checks, parses and dispatches each page message by its type. Any exception, from bad
        /// input or a failing handler, is turned into a problem notice posted back to the page.
        /// </summary>
        void MessageFromStudio(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Messages from any other origin, and all messages once the window is closing, are
            // ignored.
            if (e.Source != Page || closing) return;
            try
            {
                string raw = e.WebMessageAsJson;
                // The length is checked before deserializing; 11534336 is 11 × 1024 × 1024.
                if (raw.Length > 11534336) throw new ArgumentException("Project is too large. Export and remove unused image presets first.");
                Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(raw);
                string type = Str(message, "type");
                // Once exit has begun, only save and done still get through, so the page can hand
                // over its final draft.
                if (exitRequested && type != "save" && type != "done") return;
                if (type == "ready")
                {
                    // The ready message resets dashboardRequested, so after a reload sampling
                    // stays off until the page asks for stats again.
                    dashboardRequested = false;
                    EnableSampling(); loaded = true; object state = ReadState();
                    // state is null when neither prefs file could be read; recovered and loadError
                    // tell the page where the data came from.
                    Post(new { type = "init", state, displays = ScreenList(), active = overlayOn, maximized = WindowState == FormWindowState.Maximized, recovered, loadError });
                }
                else if (type == "tint")
                {
                    string hex = Str(message, "color");
                    // Only the exact #RRGGBB form is accepted, e.g. #FFA352.
                    if (!Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$")) throw new ArgumentException("Choose a valid screen tint.");
                    tintColor = ColorTranslator.FromHtml(hex);
                    tintStrength = Number(message, "strength", 1, 25); tintEnabled = Flag(message, "enabled");
                    // Present calls ApplyTint, which decides whether the tint is shown; with the
                    // overlay off the tint is always hidden.
                    if (overlayOn) Present(); else HideTint();
                }
                else if (type == "stats")
                {
                    dashboardRequested = Flag(message, "watch"); EnableSampling();
                }
                else if (type == "painted")
                {
                    splash.Visible = false;
                }
                else if (type == "config")
                {
                    eco = Flag(message, "eco"); toTray = Flag(message, "tray");
                    // Number allows 0 to 0x79 here; ConfigureKeys then narrows this to 0 or
                    // 0x75–0x79.
                    ConfigureKeys(Number(message, "key", 0, 0x79), Flag(message, "cycle"));
                    ApplyEconomy();
                }
                else if (type == "bitmap")
                {
                    int n = Number(message, "n", 1, 256);
                    // Decoding and premultiplying happen before any field changes, so a bad
                    // payload throws and leaves side and pixels as they were.
                    byte[] premultiplied = LayerOverlay.Premultiply(Convert.FromBase64String(Str(message, "rgba")), n);
                    dx = Number(message, "x", -500, 500); dy = Number(message, "y", -500, 500); side = n; pixels = premultiplied; device = Str(message, "device");
                    // Only a visible overlay is redrawn; otherwise the new bitmap waits for the
                    // next SetOverlay.
                    if (overlayOn) Present();
                }
                else if (type == "overlay") SetOverlay(Flag(message, "on"));
                else if (type == "save" || type == "done")
                {
                    // A missing state key throws and is reported like any other error.
                    Dictionary<string, object> data = message["state"] as Dictionary<string, object>;
                    if (data == null || !data.ContainsKey("draft") || !data.ContainsKey("version")) throw new ArgumentException("Invalid studio data.");
                    // Only the serialized copy is kept; each save restarts the debounce.
                    lastState = json.Serialize(data); writeTimer.Stop();
                    if (type == "done")
                    {
                        closeTimer.Stop();
                        SaveNow(); closing = true; BeginInvoke(new Action(Close));
                    }
                    else writeTimer.Start();
                }
                else if (type == "minimize") WindowState = FormWindowState.Minimized;
                else if (type == "maximize") WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                else if (type == "close") { BeginExit(); BeginInvoke(new Action(Close)); }
                else if (type == "grade") SetGrade(message);
                else if (type == "vcr-open") using (Process.Start(VcrHome)) { }
                else if (type == "vcr-cancel") CancelLookup();
                else if (type == "vcr-read") ReadCrosshairLink(Str(message, "id"), Number(message, "token", 1, int.MaxValue));
                else if (type == "clip")
                {
                    string text = Str(message, "text");
                    // Accepts either text starting with KAIRO1- (up to 400000 characters) or a
                    // code of "0;" followed by 1 to 1534 letters, digits, semicolons or dots.
                    if (text.Length > 400000 || !(text.StartsWith("KAIRO1-") || Regex.IsMatch(text, @"\A0;[a-zA-Z0-9;.]{1,1534}\z"))) throw new ArgumentException("Invalid preset code.");
                    // Keeps the data after the app exits and retries 5 times, 45 ms apart, if the
                    // clipboard is busy.
                    Clipboard.SetDataObject(text, true, 5, 45); Post(new { type = "notice", text = "Crosshair code copied" });
                }
                else if (type == "export")
                {
                    // The export runs later on the UI thread, outside this handler, so it reports
                    // its own errors; the closing check covers a window that started closing in
                    // the meantime.
                    BeginInvoke(new Action(delegate
                    {
                        if (closing || IsDisposed) return;
                        try { Export(Str(message, "name"), Str(message, "content"), Str(message, "ext")); }
                        catch (Exception ex) { Post(new { type = "notice", text = "Export failed. " + ex.Message, problem = true }); }
                    }));
                }
            }
            catch (Exception ex) { Post(new { type = "notice", text = ex.Message, problem = true }); }
        }

        /// <summary>
        /// Only png, kairo and json are accepted. The name is reduced to letters, digits, spaces,
        /// underscores and hyphens and capped at 65 characters, so "My/Cross*hair" becomes
        /// "MyCrosshair", and an empty result becomes "Kairo".
        /// </summary>
        void Export(string name, string encoded, string ext)
        {
            if (ext != "png" && ext != "kairo" && ext != "json") throw new ArgumentException("Unknown format.");
            name = Regex.Replace(name, @"[^\p{L}\p{Nd} _-]", "").Trim(); if (name.Length > 65) name = name.Substring(0, 65);
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                FileName = string.IsNullOrEmpty(name) ? "Kairo" : name, DefaultExt = ext, AddExtension = true, OverwritePrompt = true,
                Title = "Export from Kairo", Filter = ext == "png" ? "PNG image|*.png" : ext == "json" ? "Kairo backup|*.json" : "Kairo preset|*.kairo"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The user can type another extension in the dialog; that choice is rejected
                // instead of written.
                if (!string.Equals(Path.GetExtension(dialog.FileName), "." + ext, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Use the ." + ext + " file extension.");
                // PNG content arrives as base64 bytes; the other formats are text written as
                // UTF-8.
                byte[] data = ext == "png" ? Convert.FromBase64String(encoded) : Encoding.UTF8.GetBytes(encoded);
                Program.AtomicFile(dialog.FileName, data, false);
                Post(new { type = "notice", text = "Saved " + Path.GetFileName(dialog.FileName) });
            }
        }

        /// <summary>
        /// Tries the prefs file, then its .bak copy, and returns the first one that parses with a
        /// draft object and version exactly 1.
        /// </summary>
        object ReadState()
        {
            recovered = false; loadError = false;
            foreach (string file in new[] { prefsFile, prefsFile + ".bak" })
            {
                if (!File.Exists(file)) continue;
                try
                {
                    if (new FileInfo(file).Length > 11534336L) throw new IOException("Preferences too large.");
                    Dictionary<string, object> state = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8));
                    // Number throws unless version is the int 1, so newer or malformed versions
                    // count as unreadable.
                    if (state == null || !state.ContainsKey("draft") || !(state["draft"] is Dictionary<string, object>) || Number(state, "version", 1, 1) != 1) throw new FormatException();
                    // A successful read clears a loadError left by a failed primary; recovered is
                    // true only when the data came from the .bak copy.
                    recovered = file != prefsFile; loadError = false; return state;
                }
                catch (Exception) { loadError = true; }
            }
            // Neither copy was usable: the result is null, and loadError is true if either file
            // existed.
            return null;
        }

        void SaveNow()
        {
            // Stopped first so a pending debounce does not write the same state a second time.
            writeTimer.Stop();
            // Nothing is pending, so nothing is written; this is the common case on close and
            // after a process failure.
            if (lastState == null) return;
            try
            {
                // After a bad or backup-only load, the current prefs file is copied aside under a
                // timestamped name before it is overwritten, so the unreadable data is kept.
                if (loadError || recovered) { if (File.Exists(prefsFile)) File.Copy(prefsFile, prefsFile + ".unreadable-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"), false); }
                // The last argument is true only when the prefs loaded cleanly on the last
                // ReadState.
                Program.AtomicFile(prefsFile, Encoding.UTF8.GetBytes(lastState), !loadError && !recovered);
                // Cleared only after a successful write, so a failed write keeps lastState for the
                // next attempt.
                lastState = null; loadError = false; recovered = false;
            }
            catch (Exception ex) { Post(new { type = "notice", text = "Draft could not be saved. " + ex.Message, problem = true }); }
        }

        void ConfigureKeys(int key, bool cycle)
        {
            // 0 turns the toggle off; otherwise only 0x75–0x79 (F6–F10) are allowed.
            if (key != 0 && (key < 0x75 || key > 0x79)) throw new ArgumentException("Select F6 through F10, or Off.");
            // Unregisters only when the key changes, so repeating the same config keeps the
            // existing registration.
            if (toggleKey != key && hotkeyReady) { UnregisterHotKey(Handle, HotkeyId); hotkeyReady = false; }
            toggleKey = key;
            // RegisterHotKey fails when another program holds the key; hotkeyReady then stays
            // false and the page receives ok = false.
            if (key != 0 && !hotkeyReady) hotkeyReady = RegisterHotKey(Handle, HotkeyId, NoRepeat, (uint)key);
            if (!cycle && nextKeyReady) { UnregisterHotKey(Handle, NextKeyId); nextKeyReady = false; }
            // Registers P with the shared NextModifiers mask for cycling profiles.
            if (cycle && !nextKeyReady) nextKeyReady = RegisterHotKey(Handle, NextKeyId, NextModifiers, (uint)Keys.P);
            Post(new { type = "keys", ok = key == 0 || hotkeyReady, cycle = nextKeyReady, key = toggleKey });
        }

        void RefreshDisplays()
        {
            // Runs after the 400 ms debounce; before the page has loaded there is nothing to
            // refresh.
            if (closing || !loaded) return;
            if (overlayOn) Present();
            Post(new { type = "displays", displays = ScreenList() });
        }

        void Present()
        {
            if (exitRequested) return;
            try
            {
                // Falls back to the primary screen when the chosen display is gone or device is
                // empty.
                Screen screen = Displays.FirstOrDefault(d => d.DeviceName == device) ?? Screen.PrimaryScreen;
                publishedBounds = screen.Bounds;
                ApplyTint(publishedBounds);
                overlay.Present(publishedBounds, dx, dy, pixels, side);
            }
            catch (Exception ex)
            {
                // Any failure turns the overlay off and the page is told both the reason and the
                // new state.
                overlayOn = false; HideTint(); overlay.Dismiss(); Post(new { type = "notice", text = "Overlay is unavailable. " + ex.Message, problem = true }); SendVisibility();
            }
        }

        void SetOverlay(bool on)
        {
            if (exitRequested) return;
            // Stays off until a bitmap has arrived: a toggle hotkey pressed before the first
            // bitmap posts active = false.
            overlayOn = on && pixels != null;
            if (overlayOn) Present(); else { HideTint(); overlay.Dismiss(); }
            SendVisibility();
        }

        void SendVisibility()
        {
            // Starting and stopping without a reset makes the overlay time add up across sessions.
            if (overlayOn) overlayClock.Start(); else overlayClock.Stop();
            trayToggle.Text = overlayOn ? "Turn overlay off" : "Turn overlay on";
            tray.Text = overlayOn ? "Kairo  •  Overlay on" : "Kairo  •  Overlay off";
            Post(new { type = "active", on = overlayOn });
        }

        void ApplyEconomy()
        {
            if (browser == null || closing) return;
            EnableSampling();
            // The memory target is Low only with eco on while the window is minimized or hidden;
            // older runtimes throw NotImplementedException, which is ignored.
            try { browser.MemoryUsageTargetLevel = eco && (WindowState == FormWindowState.Minimized || !Visible) ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal; }
            catch (NotImplementedException) { }
        }

        internal void RestoreEditor()
        {
            if (closing || exitRequested) return;
            if (!Visible) Show();
            // Returns to the state the window had before it was minimized, Normal or Maximized.
            if (WindowState == FormWindowState.Minimized) WindowState = beforeMinimize;
            // The tray icon is shown only while the window is hidden in the tray, so it is removed
            // here.
            Activate(); tray.Visible = false; ApplyEconomy();
        }

        /// <summary>
        /// Zooms the page so that an 830×590 layout, scaled by the window DPI, fits the view, with
        /// the zoom kept between 0.25 and 1. At 96 DPI a 664×590 view gives min(0.8, 1) = 0.8; at
        /// 144 DPI a 1245×885 view gives 1.
        /// </summary>
        void FitEditor()
        {
            if (browser == null || closing || !IsHandleCreated || WindowState == FormWindowState.Minimized) return;
            double dpi = Math.Max(1, GetDpiForWindow(Handle) / 96.0);
            double zoom = Math.Max(.25, Math.Min(1, Math.Min(view.ClientSize.Width / (830 * dpi), view.ClientSize.Height / (590 * dpi))));
            // Changes smaller than 0.004 are skipped, so small resizes do not keep resetting the
            // zoom.
            if (Math.Abs(view.ZoomFactor - zoom) > .004) view.ZoomFactor = zoom;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (!initialized || closing || exitRequested) return;
            if (WindowState != FormWindowState.Minimized)
            {
                if (WindowState == FormWindowState.Normal)
                {
                    // After coming back to Normal, the stored size is reapplied once the current
                    // resize has finished, and only if the window is still Normal and not already
                    // that size.
                    if (!preferredRestore.IsEmpty) { Size restore = preferredRestore; preferredRestore = Size.Empty; BeginInvoke(new Action(delegate { if (!closing && !IsDisposed && WindowState == FormWindowState.Normal && Size != restore) Size = restore; })); }
                    normalSize = Size;
                }
                else if (preferredRestore.IsEmpty) preferredRestore = normalSize;
                // In any state but Minimized the tray icon and tint are hidden; the tint is shown
                // only while the window is minimized.
                beforeMinimize = WindowState; tray.Visible = false; HideTint(); FitEditor(); Post(new { type = "win", maximized = WindowState == FormWindowState.Maximized });
            }
            else
            {
                // Present now runs ApplyTint, which shows the tint because the window is
                // minimized.
                if (overlayOn) Present();
                if (preferredRestore.IsEmpty && beforeMinimize == FormWindowState.Normal) preferredRestore = normalSize;
                // Hides to the tray only when the tray option is on and the editor has loaded.
                if (toTray && loaded && !tray.Visible) { tray.Visible = true; Hide(); }
            }
            ApplyEconomy();
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Lets the default handler fill the structure, then sets the maximize position and
                // size so a maximized window fills the monitor's working area, with the position
                // relative to the monitor's origin.
                case WmGetMinMaxInfo:
                    base.WndProc(ref m);
                    Screen monitor = Screen.FromHandle(Handle); Rectangle work = monitor.WorkingArea;
                    MaxInfo info = (MaxInfo)Marshal.PtrToStructure(m.LParam, typeof(MaxInfo));
                    info.Position = new Point(work.Left - monitor.Bounds.Left, work.Top - monitor.Bounds.Top);
                    info.Maximum = new Point(work.Width, work.Height); Marshal.StructureToPtr(info, m.LParam, false);
                    return;
                case WmDisplayChange:
                    // Live colours are turned off right away; the display list and overlay are
                    // refreshed after the 400 ms debounce.
                    if (initialized && !closing) { if (desktopColors.Active) RestoreGrade("Display configuration changed. Live colors paused."); screenTimer.Stop(); screenTimer.Start(); }
                    base.WndProc(ref m); break;
                case WmNcCalcSize:
                    // With WParam zero the default handler computes the client area.
                    if (m.WParam == IntPtr.Zero) { base.WndProc(ref m); return; }
                    // A maximized window's proposed rectangle is clipped to its monitor's working
                    // area.
                    if (IsZoomed(m.HWnd))
                    {
                        NativeRect requested = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                        Rectangle current = Rectangle.FromLTRB(requested.Left, requested.Top, requested.Right, requested.Bottom);
                        Rectangle clamped = Rectangle.Intersect(current, Screen.FromRectangle(current).WorkingArea);
                        if (!clamped.IsEmpty) Marshal.StructureToPtr(new NativeRect { Left = clamped.Left, Top = clamped.Top, Right = clamped.Right, Bottom = clamped.Bottom }, m.LParam, false);
                    }
                    // Returning zero without shrinking the rectangle makes the client area cover
                    // the whole window, so no standard frame is drawn.
                    m.Result = IntPtr.Zero; return;
                case WmDpiChanged:
                    NativeRect suggested = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                    // Takes the rectangle the message suggests, then refits the page zoom after
                    // the move has finished.
                    SetBounds(suggested.Left, suggested.Top, suggested.Right - suggested.Left, suggested.Bottom - suggested.Top);
                    if (initialized && !closing) BeginInvoke(new Action(FitEditor));
                    return;
                // WParam carries the id of the registered hotkey. The colour-restore id is checked
                // first and works whenever it is registered.
                case 0x0312:
                    if (exitRequested) return;
                    if (colorKeyReady && m.WParam.ToInt32() == ColorKeyId) { RestoreGrade(); return; }
                    if (hotkeyReady && m.WParam.ToInt32() == HotkeyId) SetOverlay(!overlayOn);
                    else if (nextKeyReady && m.WParam.ToInt32() == NextKeyId) { Post(new { type = "next" }); }
                    return;
                case WmNcHitTest:
                    if (WindowState != FormWindowState.Maximized)
                    {
                        // The coordinates are read as signed 16-bit values, so positions on
                        // monitors left of or above the primary stay negative.
                        int lParam = (int)m.LParam.ToInt64(), x = (short)lParam, y = (short)(lParam >> 16);
                        Point point = PointToClient(new Point(x, y));
                        int column = point.X < 5 ? -1 : point.X < ClientSize.Width - 5 ? 0 : 1;
                        int row = point.Y < 5 ? -1 : point.Y < ClientSize.Height - 5 ? 0 : 1;
                        // A 5 px band around the edge maps to resize codes: the top row gives 12
                        // in the middle, 13 at the left and 14 at the right, the bottom row 15, 16
                        // and 17, the left side 10 and the right side 11; the interior uses the
                        // default hit test.
                        if (column != 0 || row != 0) m.Result = new IntPtr(row != 0 ? (row == -1 ? 12 : 15) + (column < 0 ? 1 : column * 2) : column < 0 ? 10 : 11);
                        else base.WndProc(ref m);
                    }
                    else base.WndProc(ref m);
                    return;
                default: base.WndProc(ref m); break;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            BeginExit();
            // The first user close of a loaded editor is cancelled; the page is asked to quit and
            // should answer with done, while closeTimer forces the close after 1.3 s.
            if (!closing && loaded && e.CloseReason == CloseReason.UserClosing && browser != null && !closeTimer.Enabled)
            {
                e.Cancel = true; closeTimer.Start(); Post(new { type = "quit" }); return;
            }
            if (desktopColors.Active) RestoreGrade();
            // Setting closing before SaveNow means any notice from a failed write is not posted.
            closing = true; SaveNow(); base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && initialized)
            {
                initialized = false; closing = true;
                // UnregisterHotKey needs the handle, so each hotkey is unregistered only if it was
                // registered and the handle still exists.
                if (colorKeyReady && IsHandleCreated) UnregisterHotKey(Handle, ColorKeyId);
                desktopColors.Dispose();
                CancelLookup(); sampling.Dispose(); writeTimer.Dispose(); screenTimer.Dispose(); closeTimer.Dispose();
                if (hotkeyReady && IsHandleCreated) UnregisterHotKey(Handle, HotkeyId);
                if (nextKeyReady && IsHandleCreated) UnregisterHotKey(Handle, NextKeyId);
                HideTint();
                overlay.Dispose(); tray.Visible = false; tray.Dispose(); trayMenu.Dispose();
                if (Icon != null) Icon.Dispose();
            }
            base.Dispose(disposing);
        }

        void EnableSampling()
        {
            // Samples only while the page watches stats and the window is visible and not
            // minimized; stopping resets the baseline, so the first value after a pause is −1
            // instead of an average over the pause.
            if (closing || !dashboardRequested || !Visible || WindowState == FormWindowState.Minimized) { sampling.Stop(); previousTime = 0; return; }
            if (sampling.Enabled) return;
            // The immediate sample sets the baseline; the timer's first tick after 400 ms gives
            // the first CPU figure.
            Sample(); sampling.Interval = 400; sampling.Start();
        }

        void Sample()
        {
            if (closing) return;
            long idle, kernel, user, time, elapsed; int cpu = -1;
            if (GetSystemTimes(out idle, out kernel, out user))
            {
                time = kernel + user; elapsed = time - previousTime;
                // Kernel time includes idle time, so busy = 100 − 100 × Δidle / Δ(kernel + user),
                // clamped to 0–100. With Δidle 600 and Δtotal 1000 this gives 40.
                if (previousTime > 0 && elapsed > 0) cpu = (int)Math.Round(Math.Min(100, Math.Max(0, 100 - 100.0 * (idle - previousIdle) / elapsed)));
                previousIdle = idle; previousTime = time;
            }
            // The size field must hold the structure's size before the call.
            MemoryStatus memory = new MemoryStatus { size = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            bool ok = GlobalMemoryStatusEx(ref memory);
            Post(new
            {
                type = "stats",
                cpu,
                ram = ok ? (int)memory.load : -1,
                used = ok ? Math.Round((memory.total - memory.available) / 1073741824.0, 1) : 0.0,
                total = ok ? Math.Round(memory.total / 1073741824.0, 1) : 0.0,
                time = (long)overlayClock.Elapsed.TotalSeconds
            });
        }

        void GradeStatus(string problem = null)
        {
            // The tray item for restoring colours is visible only while grading is active.
            trayColors.Visible = desktopColors.Active;
            Post(new { type = "grade-state", on = desktopColors.Active, problem });
        }

        void RestoreGrade(string warning = null)
        {
            // A restore failure replaces any warning with its own message.
            try { desktopColors.Restore(); } catch (Exception ex) { warning = ex.Message; }
            // The restore hotkey is freed only once grading is really inactive.
            if (colorKeyReady && !desktopColors.Active) { UnregisterHotKey(Handle, ColorKeyId); colorKeyReady = false; }
            GradeStatus(warning);
        }

        /// <summary>
        /// off restores the colours. A first activation registers the restore hotkey before
        /// applying the matrix, so the user always has a way out; update messages only change an
        /// active grade and do not re-post the state.
        /// </summary>
        void SetGrade(Dictionary<string, object> packet)
        {
            if (!Flag(packet, "on")) { RestoreGrade(); return; }
            // Updates that arrive after grading has stopped are ignored rather than turning it
            // back on.
            if (Flag(packet, "update") && !desktopColors.Active) return;
            try
            {
                float[] values = DesktopColors.Validate(packet["matrix"] as IList);
                if (!colorKeyReady) colorKeyReady = RegisterHotKey(Handle, ColorKeyId, NextModifiers, (uint)Keys.C);
                if (!colorKeyReady) throw new InvalidOperationException("Ctrl + Alt + C is busy. Free the restore shortcut before enabling Live.");
                desktopColors.Apply(values);
                if (!Flag(packet, "update")) GradeStatus();
            }
            catch (Exception ex) { RestoreGrade(ex.Message); }
        }

        void HideTint() { if (tintWindow != null) { tintWindow.Dispose(); tintWindow = null; } }

        void ApplyTint(Rectangle bounds)
        {
            // The tint needs the tint option, a visible overlay and a minimized editor; in any
            // other case it is hidden.
            if (!closing && tintEnabled && overlayOn && WindowState == FormWindowState.Minimized)
            {
                if (tintWindow == null) tintWindow = new DisplayTint();
                tintWindow.Display(bounds, tintColor, tintStrength);
            }
            else HideTint();
        }

        /// <summary>
        /// Clearing lookup makes the running request's reply checks fail, so a cancelled lookup
        /// posts nothing.
        /// </summary>
        void CancelLookup() { if (lookup != null) { lookup.Cancel(); lookup = null; } }

        async void ReadCrosshairLink(string id, int token)
        {
            // The ID must be 1 to 10 digits and is then placed in the page URL. An exception here
            // would not reach the caller's catch, so the notice is posted as that catch would.
            if (!Regex.IsMatch(id, @"\A[0-9]{1,10}\z")) { Post(new { type = "notice", text = "Invalid VCRDB ID.", problem = true }); return; }
            CancelLookup();
            // The 10 s limit covers the request and its cancellation token.
            CancellationTokenSource activeLookup = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using (activeLookup)
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            using (HttpClient client = new HttpClient(handler, false) { MaxResponseContentBufferSize = 1024 * 1024 })
            {
                lookup = activeLookup;
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Kairo/2.0");
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(VcrHome + "crosshair/" + id, activeLookup.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        string html = await response.Content.ReadAsStringAsync();
                        // Takes the code from the code element with id crosshairCode, accepting
                        // only the "0;" form with 1 to 1534 allowed characters, the same rule the
                        // clip message uses.
                        Match code = Regex.Match(html, @"<code\b[^>]{0,512}\bid=[""']crosshairCode[""'][^>]*>\s*(0;[0-9a-zA-Z;.]{1,1534})\s*</code>", RegexOptions.IgnoreCase);
                        if (!code.Success) throw new InvalidDataException();
                        Match title = Regex.Match(html, @"<h1\b[^>]{0,512}>([^<]{1,256})</h1>", RegexOptions.IgnoreCase);
                        // The first h1 text, HTML-decoded, becomes the name; without one the name
                        // is "VCRDB " plus the id.
                        string name = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : "VCRDB " + id;
                        // Posts only while this lookup is still the current one.
                        if (lookup == activeLookup) Post(new { type = "vcr-result", token, code = code.Groups[1].Value, name });
                    }
                }
                catch (Exception) { if (lookup == activeLookup) Post(new { type = "vcr-result", token, error = "Couldn’t load that VCRDB page. Check the link or paste its code." }); }
                finally { if (lookup == activeLookup) lookup = null; }
            }
        }

        /// <summary>
        /// Layouts that Marshal reads from and writes to native buffers; field order and types must
        /// match the native structures.
        /// </summary>
        struct NativeRect { public int Left, Top, Right, Bottom; }
        struct MaxInfo { public Point Reserved, Maximum, Position, MinimumTrack, MaximumTrack; }
        struct MemoryStatus { public uint size, load; public ulong total, available, page, freePage, address, freeAddress, extended; }

        [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr handle, int id);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int key, ref int value, int length);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettings(string dev, int mode, IntPtr buffer);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr handle);
        [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
        [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        /// <summary>
        /// Fills a zeroed 220-byte buffer, writes 220 as a 16-bit value at offset 68, and returns
        /// the 32-bit value at offset 184 after the query; a failed query returns 0.
        /// </summary>
        static int GetHz(Screen s)
        {
            IntPtr m = Marshal.AllocHGlobal(220);
            try { Marshal.Copy(new byte[220], 0, m, 220); Marshal.WriteInt16(m, 68, 220); return EnumDisplaySettings(s.DeviceName, -1, m) ? Marshal.ReadInt32(m, 184) : 0; }
            finally { Marshal.FreeHGlobal(m); }
        }
        /// <summary>
        /// Primary screen first, then the others by device name, so display numbering stays stable.
        /// </summary>
        static Screen[] Displays { get { return Screen.AllScreens.OrderByDescending(s => s.Primary).ThenBy(s => s.DeviceName).ToArray(); } }
        /// <summary>
        /// Display names follow the Displays order ("Display 1" is the primary); ids are device
        /// names, which the page sends back as device in bitmap messages.
        /// </summary>
        static object[] ScreenList() { return Displays.Select((s, i) => new { id = s.DeviceName, name = "Display " + (i + 1), primary = s.Primary, w = s.Bounds.Width, h = s.Bounds.Height, hz = GetHz(s) }).ToArray(); }
    }
}
