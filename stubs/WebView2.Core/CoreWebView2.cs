/*
 * Stand-in for WebView2's Core assembly (Microsoft.Web.WebView2.Core) over Debian's Chromium,
 * with only the members Kairo calls. CoreWebView2Environment starts chromium from PATH as an app
 * window with its profile in the user data folder; CoreWebView2 drives it over the DevTools
 * protocol: requests go through WebResourceRequested (Fetch domain), the page gets
 * window.chrome.webview (a binding and a script run before any page script), and page loads,
 * renderer crashes and chromium's exit become the WebView2 events, raised on the UI thread.
 * Permission prompts are denied by chromium itself (--deny-permission-prompts).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 Core types over a chromium process steered through the DevTools
    /// protocol. CoreWebView2Environment.Start launches chromium, polls for the port file it writes
    /// and picks its first page target, then runs CoreWebView2.Attach before returning the view;
    /// Attach attaches the session, enables the protocol domains and installs the bridge. Protocol
    /// events and chromium's exit are posted to the SynchronizationContext current when the view
    /// was built, and nothing is raised after Close.
    /// </summary>
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebResourceContext { All, Document }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, ErrorHttpInvalidStatusCode }

    public class CoreWebView2Environment
    {
        readonly string browserFolder, userDataFolder;

        CoreWebView2Environment(string browserFolder, string userDataFolder) { this.browserFolder = browserFolder; this.userDataFolder = userDataFolder; }

        /// <summary>Chromium needs no loader, so the folder is not used.</summary>
        public static void SetLoaderDllFolderPath(string folder) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // A null userDataFolder puts the profile in a WebView2 folder under the temp path,
            // where WebView2 creates its default folder beside the executable.
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }

        /// <summary>
        /// Starts chromium as an app window at bounds and attaches to its page over the DevTools
        /// port that chromium writes into the profile folder.
        /// </summary>
        internal async Task<CoreWebView2> Start(Rectangle bounds)
        {
            Directory.CreateDirectory(userDataFolder);
            string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            ProcessStartInfo start = new ProcessStartInfo(browserFolder == null ? "chromium" : Path.Combine(browserFolder, "chromium"))
            {
                UseShellExecute = false,
                Arguments = "--user-data-dir=\"" + userDataFolder + "\" --remote-debugging-port=0 --no-first-run --no-default-browser-check"
                    + " --disable-background-networking --disable-component-update --disable-sync --deny-permission-prompts"
                    + (Environment.UserName == "root" ? " --no-sandbox" : "")
                    + " --window-position=" + bounds.X + "," + bounds.Y + " --window-size=" + Math.Max(1, bounds.Width) + "," + Math.Max(1, bounds.Height) + " --app=about:blank"
            };
            Process process = Process.Start(start);
            string[] port = null;
            for (int wait = 0; port == null; wait += 1)
            {
                if (process.HasExited || wait > 300) throw new InvalidOperationException("Chromium did not start.");
                await Task.Delay(100);
                try { string[] lines = File.ReadAllLines(portFile); if (lines.Length >= 2) port = lines; } catch (IOException) { }
            }
            DevTools devtools = new DevTools();
            await devtools.Connect(new Uri("ws://127.0.0.1:" + port[0] + port[1]));
            string target = null;
            while (target == null)
            {
                Dictionary<string, object> page = ((IEnumerable)(await devtools.Call("Target.getTargets"))["targetInfos"]).Cast<Dictionary<string, object>>().FirstOrDefault(t => (string)t["type"] == "page");
                if (page != null) target = (string)page["targetId"]; else await Task.Delay(100);
            }
            CoreWebView2 view = new CoreWebView2(this, devtools, process, target);
            await view.Attach();
            return view;
        }
    }

    public class CoreWebView2
    {
        /// <summary>Installed before any page script; the binding __webviewPost carries messages to the host.</summary>
        const string Bridge = @"(function () {
  var post = window.__webviewPost, listeners = [];
  delete window.__webviewPost;
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: function (message) { post(JSON.stringify(message)); },
    addEventListener: function (type, listener) { if (type === 'message') listeners.push(listener); },
    removeEventListener: function (type, listener) { var i = listeners.indexOf(listener); if (type === 'message' && i >= 0) listeners.splice(i, 1); }
  };
  Object.defineProperty(window, '__webviewDeliver', { value: function (data) {
    var event = new MessageEvent('message', { data: data });
    listeners.slice().forEach(function (listener) { listener.call(window.chrome.webview, event); });
  } });
})();";

        readonly DevTools devtools;
        readonly Process process;
        readonly string target;
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        readonly List<Regex> filters = new List<Regex>();
        string session, url = "about:blank";
        int window, documentStatus = 200;
        bool closed;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; }
        /// <summary>
        /// Only stored: chromium is never told the level, unlike WebView2, which trims the
        /// browser's memory use when it is set to Low.
        /// </summary>
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// Never raised by this stub, where WebView2 raises it for each permission a page asks for.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal CoreWebView2(CoreWebView2Environment environment, DevTools devtools, Process process, string target)
        {
            Environment = environment; this.devtools = devtools; this.process = process; this.target = target;
        }

        internal async Task Attach()
        {
            devtools.Event += (method, parameters, from) => ui.Post(delegate { if (!closed) OnEvent(method, parameters, from); }, null);
            process.EnableRaisingEvents = true;
            process.Exited += delegate { ui.Post(delegate { if (!closed) Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.BrowserProcessExited)); }, null); };
            session = (string)(await devtools.Call("Target.attachToTarget", new { targetId = target, flatten = true }))["sessionId"];
            window = (int)(await devtools.Call("Browser.getWindowForTarget", new { targetId = target }))["windowId"];
            await devtools.Call("Target.setDiscoverTargets", new { discover = true });
            await devtools.Call("Page.enable", null, session);
            await devtools.Call("Inspector.enable", null, session);
            await devtools.Call("Runtime.enable", null, session);
            await devtools.Call("Runtime.addBinding", new { name = "__webviewPost" }, session);
            await devtools.Call("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }, session);
            await devtools.Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } }, session);
        }

        void Raise<T>(EventHandler<T> handler, T args) { if (handler != null) handler(this, args); }

        void OnEvent(string method, Dictionary<string, object> parameters, string from)
        {
            if (method == "Target.targetCreated")
            {
                Dictionary<string, object> info = (Dictionary<string, object>)parameters["targetInfo"];
                object opener;
                if (!info.TryGetValue("openerId", out opener) || (string)opener != target) return;
                CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs((string)info["url"]);
                Raise(NewWindowRequested, args);
                // Chromium has already opened the new window by now, so a handled request closes
                // it afterwards, where WebView2 opens no window of its own for a handled request.
                if (args.Handled) Send("Target.closeTarget", new { targetId = info["targetId"] });
            }
            if (from != session) return;
            if (method == "Fetch.requestPaused") Intercept(parameters);
            else if (method == "Runtime.bindingCalled" && (string)parameters["name"] == "__webviewPost")
                Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(url, (string)parameters["payload"]));
            else if (method == "Page.frameNavigated")
            {
                Dictionary<string, object> frame = (Dictionary<string, object>)parameters["frame"];
                if (!frame.ContainsKey("parentId")) url = (string)frame["url"];
            }
            else if (method == "Page.loadEventFired")
                Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(documentStatus < 400, documentStatus < 400 ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ErrorHttpInvalidStatusCode));
            else if (method == "Inspector.targetCrashed")
                Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited));
        }

        /// <summary>
        /// A main-frame document raises NavigationStarting first; a request a filter covers goes to
        /// WebResourceRequested and is answered with the Response its handler set.
        /// </summary>
        void Intercept(Dictionary<string, object> parameters)
        {
            object id = parameters["requestId"], frame;
            Dictionary<string, object> request = (Dictionary<string, object>)parameters["request"];
            string address = (string)request["url"];
            bool document = (string)parameters["resourceType"] == "Document" && parameters.TryGetValue("frameId", out frame) && (string)frame == target;
            if (document)
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(address);
                Raise(NavigationStarting, starting);
                if (starting.Cancel) { Send("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }); return; }
            }
            CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(address, (string)request["method"]));
            if (filters.Any(filter => filter.IsMatch(address))) Raise(WebResourceRequested, args);
            CoreWebView2WebResourceResponse response = args.Response;
            if (response == null) { if (document) documentStatus = 200; Send("Fetch.continueRequest", new { requestId = id }); return; }
            if (document) documentStatus = response.StatusCode;
            byte[] body;
            using (MemoryStream copy = new MemoryStream()) { if (response.Content != null) response.Content.CopyTo(copy); body = copy.ToArray(); }
            object[] headers = (response.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ':' }, 2)).Select(pair => (object)new { name = pair[0].Trim(), value = pair.Length > 1 ? pair[1].Trim() : "" }).ToArray();
            Send("Fetch.fulfillRequest", new { requestId = id, responseCode = response.StatusCode, responsePhrase = response.ReasonPhrase, responseHeaders = headers, body = Convert.ToBase64String(body) });
        }

        void Send(string method, object parameters) { devtools.Call(method, parameters, session).ContinueWith(call => call.Exception); }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            // The context argument is ignored, so a Document filter also covers scripts, images
            // and every other request, unlike WebView2, which matches only the given resource
            // context.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"));
        }

        public void Navigate(string uri)
        {
            devtools.Call("Page.navigate", new { url = uri }, session).ContinueWith(call =>
            {
                object error;
                // Any failed navigation other than an aborted one is reported as
                // ConnectionAborted, while WebView2 reports the status that fits the failure, such
                // as a host name that did not resolve.
                if (call.Status == TaskStatus.RanToCompletion && call.Result.TryGetValue("errorText", out error) && (string)error != "net::ERR_ABORTED")
                    ui.Post(delegate { if (!closed) Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.ConnectionAborted)); }, null);
            });
        }

        public void Reload() { Send("Page.reload", null); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Send("Runtime.evaluate", new { expression = "window.__webviewDeliver && window.__webviewDeliver(" + webMessageAsJson + ")" });
        }

        internal void Background(Color color) { Send("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = color.R, g = color.G, b = color.B, a = color.A / 255.0 } }); }

        /// <summary>Lays chromium's window over bounds, or minimizes it when bounds is empty.</summary>
        internal void Place(Rectangle bounds)
        {
            if (bounds.IsEmpty) { devtools.Call("Browser.setWindowBounds", new { windowId = window, bounds = new { windowState = "minimized" } }); return; }
            devtools.Call("Browser.setWindowBounds", new { windowId = window, bounds = new { windowState = "normal" } });
            devtools.Call("Browser.setWindowBounds", new { windowId = window, bounds = new { left = bounds.X, top = bounds.Y, width = bounds.Width, height = bounds.Height } });
        }

        internal void Close()
        {
            if (closed) return;
            closed = true;
            devtools.Call("Browser.close");
            if (!process.WaitForExit(3000)) process.Kill();
            devtools.Close();
        }
    }

    /// <summary>
    /// Nothing in this stub reads these values, so turning off context menus, DevTools, accelerator
    /// keys or the rest changes nothing in chromium, unlike WebView2, which applies them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; }
        public string Method { get; }
    }

    /// <summary>
    /// Its parts are internal fields that only this assembly and the WinForms one can read, where
    /// WebView2 exposes Content, StatusCode, ReasonPhrase and a headers collection as public
    /// properties.
    /// </summary>
    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase, Headers;
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status) { IsSuccess = success; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }
}
