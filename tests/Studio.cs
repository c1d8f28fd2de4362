/*
 * Starts Kairo as Program.Main does, in this process, with its data folder, and the native stand-in's
 * output in a temporary folder, and the VCRDB stand-in on localhost. Each
 * test then acts as the studio page would, by running script in the page through the WebView2
 * stand-in's DevTools connection, and reads what the host posts back to the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NUnit.Framework;

namespace Kairo.Tests
{
    /// <summary>
    /// As a SetUpFixture in this namespace, Start runs once before every fixture in Kairo.Tests and
    /// Stop runs once after all of them.
    /// </summary>
    [SetUpFixture]
    public class Studio
    {
        /// <summary>
        /// Includes non-public and instance members, so reflection can reach the program's private
        /// fields and methods.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The process id keeps concurrent test runs from sharing a folder.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "kairo-tests-" + Process.GetCurrentProcess().Id);
        internal static readonly string Data = Path.Combine(Root, "data", "Kairo Crosshair");
        internal static readonly Assembly Program = Assembly.Load("Kairo");
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Start sets Window, and OnUi, Core and Eval all read it, so they work only after Start
        /// has run.
        /// </summary>
        internal static Form Window;
        internal static Thread Ui;
        static Process vcrdb;

        [DllImport("libwindows.so")] internal static extern bool RegisterHotKey(IntPtr handle, int id, uint modifiers, uint vk);
        [DllImport("libwindows.so")] internal static extern bool UnregisterHotKey(IntPtr handle, int id);

        [OneTimeSetUp]
        public void Start()
        {
            Directory.CreateDirectory(Root);
            // Set before Launch, so that Main, which runs in this same process, sees these values
            // when it starts.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("KAIRO_STUB_OUT", Root);
            string server = Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "bin", "vcrdb", "Vcrdb.exe");
            // Standard output is redirected so that the ReadLine below blocks until the server
            // prints its first line, before the program is launched.
            vcrdb = Process.Start(new ProcessStartInfo("mono", "\"" + server + "\" 8766") { UseShellExecute = false, RedirectStandardOutput = true });
            vcrdb.StandardOutput.ReadLine();
            Ui = Launch();
            // Found by type name through Application.OpenForms, with up to 60 seconds allowed for
            // startup.
            Window = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "ApplicationWindow"), 60);
            // Waits until the WebView core exists and the page has defined a non-null draft
            // object.
            Until(() => Core() != null && true.Equals(Eval("typeof draft === 'object' && draft !== null")), 60);
            // Collects every message the host posts into received. reply(type) polls every 25 ms
            // and resolves with the first matching message, or rejects after 15 seconds. The
            // trailing true gives Eval a value to return.
            Eval(@"window.received = []; chrome.webview.addEventListener('message', function (e) { received.push(e.data); });
                window.reply = function (type) { var start = Date.now(); return new Promise(function (resolve, reject) { (function wait() {
                  var m = received.filter(function (x) { return x.type === type; })[0];
                  if (m) resolve(m); else if (Date.now() - start > 15000) reject(new Error('No ' + type + ' reply')); else setTimeout(wait, 25); })(); }); }; true");
        }

        [OneTimeTearDown]
        public void Stop()
        {
            // Disposal runs on the window's own thread through Invoke. Failures are ignored
            // because that thread may already have ended.
            if (!Window.IsDisposed) try { Window.Invoke(new Action(() => Window.Dispose())); } catch (Exception) { }
            if (!vcrdb.HasExited) vcrdb.Kill();
        }

        /// <summary>Runs Program.Main on an STA thread, as a launch of Kairo.exe would.</summary>
        internal static Thread Launch()
        {
            // As a background thread it cannot keep the test process alive; the STA apartment is
            // set before Start, as Windows Forms requires.
            Thread thread = new Thread(() => Program.GetType("Kairo.Program").GetMethod("Main", Any).Invoke(null, null)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Polls every 50 ms and returns the first value that is neither null nor default, so false
        /// or 0 counts as "not yet". Exceptions from the probe are swallowed until the time runs
        /// out, and then the last one is rethrown.
        /// </summary>
        internal static T Until<T>(Func<T> probe, int seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                try { T value = probe(); if (value != null && !value.Equals(default(T))) return value; } catch (Exception) { if (clock.Elapsed.TotalSeconds > seconds) throw; }
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Timed out waiting.");
                Thread.Sleep(50);
            }
        }

        internal static T OnUi<T>(Func<T> action) { return (T)Window.Invoke(action); }
        internal static object Field(object owner, string name) { return owner.GetType().GetField(name, Any).GetValue(owner); }

        static object Core()
        {
            // Reads the window's private view field and then its CoreWebView2 property.
            object view = Field(Window, "view");
            return view.GetType().GetProperty("CoreWebView2").GetValue(view);
        }

        /// <summary>Runs script in the page and returns its value, awaiting a promise.</summary>
        internal static object Eval(string script)
        {
            object core = Core(), devtools = Field(core, "devtools");
            // returnByValue brings the result back as plain JSON data, and awaitPromise makes a
            // promise, such as the one from reply, resolve before the call returns.
            Dictionary<string, object> parameters = new Dictionary<string, object> { { "expression", script }, { "returnByValue", true }, { "awaitPromise", true } };
            Task<Dictionary<string, object>> call = (Task<Dictionary<string, object>>)devtools.GetType().GetMethod("Call", Any)
                .Invoke(devtools, new object[] { "Runtime.evaluate", parameters, Field(core, "session") });
            // A script error turns into an exception whose message is the serialized
            // exceptionDetails. call.Result blocks the calling thread until DevTools answers.
            if (call.Result.ContainsKey("exceptionDetails")) throw new InvalidOperationException(Json.Serialize(call.Result["exceptionDetails"]));
            object value;
            ((Dictionary<string, object>)call.Result["result"]).TryGetValue("value", out value);
            return value;
        }

        /// <summary>Runs script in the page and returns the host's first reply of the given type.</summary>
        internal static Dictionary<string, object> Act(string script, string reply)
        {
            // Clearing received first means reply sees only the messages posted after this script.
            // The reply type is inserted unescaped inside single quotes.
            return (Dictionary<string, object>)Eval("received.length = 0; " + script + "; reply('" + reply + "')");
        }

        /// <summary>Posts a message to the host as the page does.</summary>
        internal static Dictionary<string, object> Post(object message, string reply)
        {
            // An anonymous object serializes to a JSON literal, for example
            // {"type":"clip","text":"hello"}.
            return Act("chrome.webview.postMessage(" + Json.Serialize(message) + ")", reply);
        }
    }
}
