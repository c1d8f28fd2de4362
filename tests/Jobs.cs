/*
 * One short test for each job, acting as the studio page does (its buttons and inputs) and reading
 * what the host answers, writes or shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using static Kairo.Tests.Studio;

namespace Kairo.Tests
{
    /// <summary>
    /// Drives the running studio window by script in its page, reflection on its form and Win32
    /// messages, then checks the host's replies, files, clipboard and window state. Jobs runs
    /// second and Quit third, and the Jobs tests build on each other in Order: test 4 turns the
    /// overlay on and test 5 off, copy and export use the profile test 12 reads, and Quit closes
    /// the window, so it comes last.
    /// </summary>
    [TestFixture, Order(2)]
    public class Jobs
    {
        internal static string Prefs { get { return Path.Combine(Data, "studio.json"); } }

        [Test, Order(1)]
        public void ASecondLaunchRestoresTheRunningWindow()
        {
            // Minimized first, so the return to Normal can only come from the second launch.
            OnUi(() => Window.WindowState = FormWindowState.Minimized);
            Assert.That(Launch().Join(30000), Is.True, "the second launch returns");
            Until(() => OnUi(() => Window.WindowState == FormWindowState.Normal));
            // Exactly one ApplicationWindow must remain, so the second launch opened no window of
            // its own.
            Assert.That(Application.OpenForms.Cast<Form>().Count(f => f.GetType().Name == "ApplicationWindow"), Is.EqualTo(1));
        }

        [Test, Order(2)]
        public void ThePageIsServedFromTheResources()
        {
            string answers = (string)Eval(@"Promise.all([fetch('notices.txt'), fetch('missing.js'), fetch('index.html', { method: 'POST' })])
                .then(function (r) { return r.map(function (x) { return x.status + ' ' + x.headers.get('content-type'); }).join(' | '); })");
            // A missing file gets 404 with no content-type header, which headers.get gives as
            // null, and a POST to index.html, which exists, is refused the same way.
            Assert.That(answers, Is.EqualTo("200 text/plain; charset=utf-8 | 404 null | 404 null"));
        }

        [Test, Order(3)]
        public void ReadyIsAnsweredWithInit()
        {
            Dictionary<string, object> init = Post(new { type = "ready" }, "init");
            Dictionary<string, object> display = (Dictionary<string, object>)((IList)init["displays"])[0];
            Assert.That(new[] { display["primary"], display["w"], display["hz"] }, Is.EqualTo(new object[] { true, 1600, 60 }));
            Assert.That(Eval("$('displays').options.length"), Is.EqualTo(2));
        }

        [Test, Order(4)]
        public void TheOverlayShowsTheDrawnCrosshair()
        {
            File.Delete(Path.Combine(Root, "overlay.bmp"));
            Assert.That(Act("$('overlay').click()", "active")["on"], Is.True);
            byte[] frame = Until(() => File.ReadAllBytes(Path.Combine(Root, "overlay.bmp")));
            // A BMP keeps its width as a little-endian int at offset 18 and, after the 14-byte
            // file and 40-byte info headers, its pixels from offset 54 as B, G, R, A bytes, so 0,
            // 255, 0, 255 is opaque green. The length check proves a square 32-bit frame: a side
            // of 64 gives 54 + 64 × 64 × 4 = 16438 bytes.
            int side = BitConverter.ToInt32(frame, 18), green = 0;
            for (int i = 54; i < frame.Length; i += 4) if (frame[i] == 0 && frame[i + 1] == 255 && frame[i + 2] == 0 && frame[i + 3] == 255) green++;
            Assert.That(frame.Length, Is.EqualTo(54 + side * side * 4));
            Assert.That(green, Is.GreaterThan(0));
        }

        [Test, Order(5)]
        public void TheTintCoversTheDisplayWhileTheEditorIsMinimized()
        {
            Eval("document.querySelector('[data-tint=enabled]').click()");
            // Minimizing is repeated on every try, until the host has taken the page's click and
            // set tintWindow.
            Form tint = Until(() => { OnUi(() => Window.WindowState = FormWindowState.Minimized); return (Form)Field(Window, "tintWindow"); });
            Assert.That(OnUi(() => new object[] { tint.Visible, tint.Opacity, tint.Bounds }), Is.EqualTo(new object[] { true, 0.12, Screen.PrimaryScreen.Bounds }));
            // Mono raises no Resize when a window comes back from Minimized at the same size, so
            // the tint is turned off on the page here.
            Eval("document.querySelector('[data-tint=enabled]').click()");
            Until(() => Field(Window, "tintWindow") == null);
            OnUi(() => Window.WindowState = FormWindowState.Normal);
            // The overlay test left the overlay on; this click turns it off for the later tests.
            Assert.That(Act("$('overlay').click()", "active")["on"], Is.False);
        }

        [Test, Order(6)]
        public void GradingSetsTheDesktopMatrixAndRestoresIt()
        {
            float[] before = Desktop();
            // oninput is called by hand, since setting value from script fires no input event;
            // onchange below is called for the same reason.
            Eval("var s = document.querySelector('[data-grade=saturation]'); s.value = 0.5; s.oninput()");
            Assert.That(Act("$('grade-live').click()", "grade-state")["on"], Is.True);
            // The page's matrix arrives as script numbers and is narrowed to float, hence the
            // tolerance here and the exact check once grading is off.
            Assert.That(Desktop(), Is.EqualTo(((IList)Eval("Colors.matrix(draft.grade)")).Cast<object>().Select(Convert.ToSingle)).Within(0.0001));
            Assert.That(Act("$('grade-live').click()", "grade-state")["on"], Is.False);
            Assert.That(Desktop(), Is.EqualTo(before));
        }

        static float[] Desktop() { return (float[])Program.GetType("Kairo.DesktopColors").GetMethod("Read", Any).Invoke(null, null); }

        [Test, Order(7)]
        public void TheDashboardShowsStatsWhileItIsOpen()
        {
            Dictionary<string, object> first = Act("document.querySelector('[data-tab=dashboard]').click()", "stats");
            Dictionary<string, object> next = Act("0", "stats");
            Assert.That(first["cpu"], Is.EqualTo(-1));
            Assert.That(new[] { next["cpu"], next["ram"] }, Is.All.InRange(0, 100));
            Assert.That(Convert.ToDouble(next["total"]), Is.GreaterThan(0));
            Assert.That(Eval("$('stat-ram').textContent"), Does.Contain(next["ram"] + ""));
            Eval("document.querySelector('[data-tab=crosshair]').click()");
            Assert.That(Until(() => !OnUi(() => ((Timer)Field(Window, "sampling")).Enabled)), Is.True);
        }

        [Test, Order(8)]
        public void TheHotkeysAreRegisteredAndABusyKeyIsRefused()
        {
            Dictionary<string, object> keys = Act("var k = document.querySelector('[data-setting=key]'); k.value = 117; k.onchange()", "keys");
            Assert.That(new[] { keys["ok"], keys["cycle"], keys["key"] }, Is.EqualTo(new object[] { true, true, 117 }));
            // 0x4000 is MOD_NOREPEAT and 0x76 is F7, the key code 118 the page asks for next, so
            // this process holds that key and the host's registration of it must fail; finally
            // releases it again.
            Assert.That(RegisterHotKey(IntPtr.Zero, 1, 0x4000, 0x76), Is.True);
            try
            {
                keys = Act("var k = document.querySelector('[data-setting=key]'); k.value = 118; k.onchange()", "keys");
                Assert.That(keys["ok"], Is.False);
                Assert.That(Eval("$('keys-status').textContent"), Does.Contain("used by another program"));
            }
            finally { UnregisterHotKey(IntPtr.Zero, 1); }
        }

        [Test, Order(9)]
        public void TheNextProfileHotkeyCyclesProfiles()
        {
            // A second profile is added and the first selected, so one step of the cycle must land
            // on index 1.
            Eval("$('add').click(); draft.current = 0; showProfile()");
            // Sends WM_HOTKEY (0x0312) with id 1102 straight to the form's WndProc through
            // reflection, as a pressed hotkey would arrive.
            OnUi(() => { Message hotkey = Message.Create(Window.Handle, 0x0312, new IntPtr(1102), IntPtr.Zero); Window.GetType().GetMethod("WndProc", Any).Invoke(Window, new object[] { hotkey }); return 0; });
            Assert.That(Until(() => Eval("draft.current === 1")), Is.True);
        }

        [Test, Order(10)]
        public void TheDraftIsSavedWithABackupAndABrokenFileIsKeptAside()
        {
            Eval("draft.profiles[0].name = 'Saved'; save()");
            Until(() => File.ReadAllText(Prefs).Contains("\"Saved\""));
            // The second save must leave the file the first one wrote in the .bak backup.
            Eval("save()");
            Until(() => File.ReadAllText(Prefs + ".bak").Contains("\"Saved\""));
            // With the main file broken, ready must restore from the backup and report it as
            // recovered, not as a load error.
            File.WriteAllText(Prefs, "{");
            Dictionary<string, object> init = Post(new { type = "ready" }, "init");
            Assert.That(new[] { init["recovered"], init["loadError"] }, Is.EqualTo(new[] { true, false }));
            Assert.That(Eval("draft.profiles[0].name"), Is.EqualTo("Saved"));
            // With both files broken, init has no state and reports a load error; the next save
            // keeps the broken file aside as studio.json.unreadable-* and writes a fresh one of
            // version 1.
            File.WriteAllText(Prefs + ".bak", "{");
            init = Post(new { type = "ready" }, "init");
            Assert.That(new[] { init["state"], init["loadError"] }, Is.EqualTo(new object[] { null, true }));
            Assert.That(Eval("$('toast').textContent"), Does.Contain("could not be read"));
            Eval("save()");
            Until(() => Directory.GetFiles(Data, "studio.json.unreadable-*").Length == 1);
            Assert.That(Until(() => File.ReadAllText(Prefs)), Does.Contain("\"version\":1"));
        }

        [Test, Order(11)]
        public void TheWindowButtonsMinimizeAndMaximize()
        {
            // The 5 px border resizes: top 12, top-left 13, bottom 15, bottom-left 16.
            Assert.That(new[] { HitTest(50, 1), HitTest(1, 1), HitTest(50, -2), HitTest(1, -2) }, Is.EqualTo(new[] { 12, 13, 15, 16 }));
            // Mono reports a maximized window as Normal, so the maximized size is checked.
            Act("$('maximize').click()", "win");
            Assert.That(Until(() => OnUi(() => Window.Width >= Screen.PrimaryScreen.WorkingArea.Width)), Is.True);
            Eval("$('minimize').click()");
            Until(() => OnUi(() => Window.WindowState == FormWindowState.Minimized));
            OnUi(() => Window.WindowState = FormWindowState.Normal);
        }

        static int HitTest(int x, int y)
        {
            return OnUi(() =>
            {
                // A negative y counts from the bottom of the client area: with a client height of
                // 600, -2 gives row 598.
                Point point = Window.PointToScreen(new Point(x, y < 0 ? Window.ClientSize.Height + y : y));
                // 0x0084 is WM_NCHITTEST; lParam packs the screen point as y in the high 16 bits
                // and x in the low ones, so (300, 200) gives 200 × 65536 + 300 = 13107500.
                object[] message = { Message.Create(Window.Handle, 0x0084, IntPtr.Zero, new IntPtr(point.Y << 16 | point.X & 0xFFFF)) };
                typeof(Form).GetMethod("WndProc", Any).Invoke(Window, message);
                // The Message is a by-ref struct, so Invoke writes the handled copy back into the
                // array, and its Result is read from there.
                return ((Message)message[0]).Result.ToInt32();
            });
        }

        [Test, Order(12)]
        public void AVcrdbCrosshairBecomesAProfile()
        {
            Dictionary<string, object> result = Act("$('vcr-id').value = '1001'; $('vcr-read').click()", "vcr-result");
            Assert.That(result["name"], Is.EqualTo("Tiny Dot"));
            Assert.That(Until(() => Eval("profile().name")), Is.EqualTo("Tiny Dot"));
            Assert.That(Post(new { type = "vcr-read", id = "12a", token = 1 }, "notice")["text"], Is.EqualTo("Invalid VCRDB ID."));
        }

        [Test, Order(13)]
        public void CopyPutsTheCodeOnTheClipboard()
        {
            Assert.That(Act("$('copy-code').click()", "notice")["text"], Is.EqualTo("Crosshair code copied"));
            // The clipboard must hold exactly the code the page's own writer makes for the current
            // profile.
            Assert.That(OnUi(() => Clipboard.GetText()), Is.EqualTo(Eval("Valorant.write(profile())")));
        }

        [Test, Order(14)]
        public void ExportWritesTheChosenFile()
        {
            string file = Path.Combine(Root, "export.kairo");
            Eval("document.querySelector('[data-export=kairo]').click()");
            Form dialog = Until(() => OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal)));
            OnUi(() =>
            {
                Control[] all = Descendants(dialog).ToArray();
                // The name box is found by the name it suggests, the profile read from VCRDB, and
                // given the full path instead.
                all.OfType<ComboBox>().First(c => c.Text == "Tiny Dot").Text = file;
                all.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                return 0;
            });
            Assert.That(Until(() => File.ReadAllText(file)), Is.EqualTo(Eval("Exchange.write(profile())")));
        }

        static IEnumerable<Control> Descendants(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c))); }
    }

    [TestFixture, Order(3)]
    public class Quit
    {
        [Test]
        public void ClosingAsksThePageForItsDraftAndSavesIt()
        {
            // Changed in the draft only, with no save, so the file can hold it only if closing
            // asks the page for its draft.
            Eval("draft.profiles[0].name = 'Last words'");
            OnUi(() => { Window.Close(); return 0; });
            Assert.That(Ui.Join(15000), Is.True, "Main returns");
            Assert.That(File.ReadAllText(Jobs.Prefs), Does.Contain("Last words"));
        }
    }
}
