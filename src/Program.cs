/*
 * Draws a crosshair and a screen tint in windows that do not take focus, and applies checked color
 * matrices to the whole desktop through the Windows magnification API. The matrices can be
 * reverted. DesktopColors captures the desktop's current matrix on first use, composes each
 * requested correction with it, and verifies every write by reading it back. LayerOverlay turns
 * RGBA pixels into a premultiplied bitmap and pushes it to a layered window centered on a screen.
 * Program runs as a single instance, which a second launch signals to bring its editor back. It
 * loads the WebView2 assemblies from embedded resources and extracts the native loader to a folder
 * keyed by its hash before the window is created.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Kairo
{
    internal sealed class DesktopColors : IDisposable
    {
        /// <summary>
        /// The desktop matrix read on the first Apply, which Restore writes back. It is kept across
        /// later Apply calls so each correction is composed with the original colors rather than
        /// with the previous correction.
        /// </summary>
        private float[] baseline;
        /// <summary>
        /// The last matrix successfully written. It is null when nothing of this instance is in
        /// effect, or after another writer was detected.
        /// </summary>
        private float[] applied;
        /// <summary>
        /// True between a successful MagInitialize and the matching MagUninitialize in Restore or
        /// Dispose.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// All matrices here are 25 floats read as a 5x5 row-major grid, so index row * 5 + column.
        /// </summary>
        [DllImport("Magnification.dll")]
        private static extern bool MagInitialize();

        [DllImport("Magnification.dll")]
        private static extern bool MagUninitialize();

        [DllImport("Magnification.dll")]
        private static extern bool MagGetFullscreenColorEffect(
            [Out] float[] values);

        [DllImport("Magnification.dll")]
        private static extern bool MagSetFullscreenColorEffect(
            [In] float[] values);

        internal bool Active { get { return applied != null; } }

        internal static float[] Read()
        {
            float[] values = new float[25];
            if (!MagGetFullscreenColorEffect(values))
            {
                throw new InvalidOperationException(
                    "Windows could not read the desktop colors.");
            }
            return values;
        }

        /// <summary>
        /// Compares all 25 entries with a tolerance of 0.00005, so float round-trips through
        /// Windows still count as equal. A null on either side is never equal, which lets Apply
        /// treat "nothing applied yet" as a change.
        /// </summary>
        internal static bool Same(float[] a, float[] b)
        {
            if (a == null || b == null) { return false; }
            for (int i = 0; i < 25; i += 1)
            {
                if (Math.Abs(a[i] - b[i]) > 0.00005f) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Converts 25 loosely typed values, such as deserialized JSON numbers, with the invariant
        /// culture. Any entry that is not finite, or whose magnitude exceeds 20, is rejected.
        /// </summary>
        internal static float[] Validate(IList input)
        {
            if (input == null || input.Count != 25)
            {
                throw new ArgumentException(
                    "Incomplete color adjustment.");
            }
            float[] result = new float[25];
            for (int i = 0; i < 25; i += 1)
            {
                float value = Convert.ToSingle(input[i],
                    CultureInfo.InvariantCulture);
                // Only columns 0 to 2 outside row 3 may vary. Indices 18 and 24, which are (3,3)
                // and (4,4), must be exactly 1, and every other fixed entry must be exactly 0. For
                // example, index 7 is row 1, column 2 and is free, while index 15 is row 3, column
                // 0 and must be 0.
                int column = i % 5, row = i / 5;
                bool free = column <= 2 && row != 3;
                float identity = (i == 18 || i == 24) ? 1 : 0;
                if (float.IsNaN(value) || float.IsInfinity(value)
                    || Math.Abs(value) > 20
                    || (!free && value != identity))
                {
                    throw new ArgumentException(
                        "Invalid color adjustment.");
                }
                result[i] = value;
            }
            // For each color column c, gain sums rows 0 to 2 and result[c + 20] is row 4's offset.
            // The identity matrix gives gain 1 and offset 0 and passes. A column of zeros gives
            // gain 0 and fails the 0.34 floor. An offset above 0.681, or a gain plus offset below
            // 0.319, is also refused.
            for (int c = 0; c < 3; c += 1)
            {
                float gain = result[c] + result[c + 5]
                    + result[c + 10];
                if (gain < 0.34f || gain > 3.21f
                    || result[c + 20] > 0.681f
                    || result[c + 20] + gain < 0.319f)
                {
                    throw new ArgumentException(
                        "Reduce the color adjustment and try again.");
                }
            }
            return result;
        }

        /// <summary>
        /// Initializes the magnification API lazily, so a failure surfaces on the first Apply
        /// rather than at construction.
        /// </summary>
        internal void Apply(float[] correction)
        {
            if (!initialized)
            {
                if (!MagInitialize())
                {
                    throw new InvalidOperationException(
                        "Desktop colors are unavailable in this Windows session.");
                }
                initialized = true;
            }
            if (baseline == null) { baseline = Read(); }
            // If the screen no longer holds what was last written, applied is cleared before
            // throwing. That makes Active false, so Restore later leaves the other writer's matrix
            // alone.
            if (Active && !Same(applied, Read()))
            {
                applied = null;
                throw new InvalidOperationException(
                    "Another app changed desktop colors. Kairo has paused Live.");
            }
            // Matrix product correction × baseline. For example, an identity correction reproduces
            // the baseline exactly, so the desktop looks unchanged.
            float[] result = new float[25];
            for (int row = 0; row < 5; row += 1)
            {
                for (int column = 0; column < 5; column += 1)
                {
                    for (int inner = 0; inner < 5; inner += 1)
                    {
                        result[row * 5 + column] += correction[row * 5 + inner]
                            * baseline[inner * 5 + column];
                    }
                }
            }
            // Skips the native call when the composed result already matches what was written
            // last.
            if (Same(applied, result)) { return; }
            if (!MagSetFullscreenColorEffect(result))
            {
                throw new InvalidOperationException(
                    "Windows did not apply the effect. Preview is still available.");
            }
            // applied is recorded before the read-back check, so even when confirmation fails
            // Restore still knows a matrix of ours may be on screen.
            applied = result;
            if (!Same(result, Read()))
            {
                throw new InvalidOperationException(
                    "Windows did not confirm the adjustment.");
            }
        }

        internal void Restore()
        {
            if (!initialized) { return; }
            if (Active)
            {
                float[] current = new float[25];
                // A failed read is treated as "ours is probably still applied", so the baseline is
                // written back anyway. A successful read showing a different matrix means someone
                // else owns the screen, and it is not overwritten.
                bool likelyApplied = !MagGetFullscreenColorEffect(current)
                    || Same(current, applied);
                // On this failure initialized stays true, so a retry or Dispose can still attempt
                // the restore and uninitialize.
                if (likelyApplied && !MagSetFullscreenColorEffect(baseline))
                {
                    throw new InvalidOperationException(
                        "Windows could not restore its colors. Retry Ctrl + Alt + C.");
                }
            }
            applied = null;
            baseline = null;
            MagUninitialize();
            initialized = false;
        }

        /// <summary>
        /// If Restore throws, Dispose makes one unconditional attempt to write the baseline back,
        /// ignoring the read-back check, and then always uninitializes.
        /// </summary>
        public void Dispose()
        {
            try { Restore(); }
            catch
            {
                if (initialized)
                {
                    if (baseline != null)
                    {
                        MagSetFullscreenColorEffect(baseline);
                    }
                    MagUninitialize();
                    initialized = false;
                }
            }
        }
    }

    /// <summary>
    /// A borderless, topmost, taskbar-less form whose translucent back color tints a screen
    /// rectangle.
    /// </summary>
    internal sealed class DisplayTint : Form
    {
        internal DisplayTint()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            Text = "Kairo display tint";
            AllowTransparency = true;
            // AllowTransparency is needed for Opacity to take effect. The window starts nearly
            // invisible until Display sets the real level.
            Opacity = 0.01;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // Like the overlay, this form is layered, does not activate, and lets mouse input
                // pass through.
                p.ExStyle |= LayerOverlay.WsToolWindow | LayerOverlay.WsNoActivate
                    | LayerOverlay.WsTransparent | LayerOverlay.WsLayered;
                return p;
            }
        }

        /// <summary>
        /// Three messages are answered with fixed results instead of default handling. LayerOverlay
        /// handles the same three identically.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0021)
            {
                m.Result = new IntPtr(3);
                return;
            }
            if (m.Msg == ApplicationWindow.WmNcHitTest)
            {
                m.Result = new IntPtr(-1);
                return;
            }
            if (m.Msg == ApplicationWindow.WmDpiChanged)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Each property is assigned only when it differs, so calling Display repeatedly with the
        /// same values does no window work.
        /// </summary>
        internal void Display(Rectangle screen, Color color, int percentage)
        {
            if (BackColor != color) { BackColor = color; }
            // The percentage is clamped to 1 to 25 before dividing. For example, 40 gives 0.25 and
            // 0 gives 0.01, so the tint never fully hides the screen and never quite disappears
            // while shown.
            double opacity = Math.Max(1, Math.Min(25, percentage)) / 100.0;
            if (Math.Abs(Opacity - opacity) > 0.0001) { Opacity = opacity; }
            if (Bounds != screen) { Bounds = screen; }
            if (!Visible) { Show(); }
            // Bounds are compared again after Show, so any size or position change made while the
            // window is first shown is overwritten.
            if (Bounds != screen) { Bounds = screen; }
        }
    }

    /// <summary>
    /// A raw native window, never a Form, that exists only to host a per-pixel-alpha bitmap through
    /// UpdateLayeredWindow.
    /// </summary>
    internal sealed class LayerOverlay : NativeWindow, IDisposable
    {
        /// <summary>
        /// Passed as SetWindowPos's insert-after handle to keep the overlay in the topmost band.
        /// </summary>
        private static readonly IntPtr Topmost = new IntPtr(-1);
        internal const int WsLayered = 0x00080000;
        internal const int WsNoActivate = 0x08000000;
        internal const int WsTransparent = 0x00000020;
        internal const int WsToolWindow = 0x00000080;
        private const int WsTopmost = 0x00000008;

        /// <summary>
        /// Byte-packed so its four fields marshal as the four-byte blend structure
        /// UpdateLayeredWindow expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Blend
        {
            public byte Operation;
            public byte Flags;
            public byte Alpha;
            public byte Format;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfo
        {
            public int Size;
            public int Width;
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int SizeImage;
            public int XPels;
            public int YPels;
            public int ColorsUsed;
            public int ColorsImportant;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr dc,
            ref Point loc,
            ref Size size,
            IntPtr source,
            ref Point origin,
            uint key,
            ref Blend blend,
            int flags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(
            IntPtr hwnd,
            IntPtr after,
            int x,
            int y,
            int width,
            int height,
            int flags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(
            IntPtr hwnd,
            int command);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateDIBSection(
            IntPtr dc,
            ref BitmapInfo info,
            uint usage,
            out IntPtr buffer,
            IntPtr section,
            uint offset);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(
            IntPtr dc,
            IntPtr obj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// The window is created at 1x1. Present supplies its real position and size with every
        /// bitmap.
        /// </summary>
        internal LayerOverlay()
        {
            CreateParams p = new CreateParams();
            p.Caption = "Kairo overlay";
            p.Style = unchecked((int)0x80000000);
            p.ExStyle = WsToolWindow | WsNoActivate
                | WsTransparent | WsLayered | WsTopmost;
            p.Width = 1;
            p.Height = 1;
            CreateHandle(p);
        }

        /// <summary>
        /// Turns RGBA into premultiplied BGRA, the order and form a 32-bit DIB needs for per-pixel
        /// alpha. Each channel is scaled by alpha with rounding. For example, red 200 at alpha 128
        /// becomes (200 × 128 + 127) / 255 = 100.
        /// </summary>
        internal static byte[] Premultiply(byte[] rgba, int side)
        {
            if (side < 1 || side > 256
                || rgba.Length != side * side * 4)
            {
                throw new ArgumentException(
                    "Invalid crosshair size.");
            }
            byte[] result = new byte[rgba.Length];
            for (int i = 0; i < result.Length; i += 4)
            {
                int a = rgba[i + 3];
                result[i] = (byte)((rgba[i + 2] * a + 127) / 255);
                result[i + 1] = (byte)((rgba[i + 1] * a + 127) / 255);
                result[i + 2] = (byte)((rgba[i] * a + 127) / 255);
                result[i + 3] = (byte)a;
            }
            return result;
        }

        /// <summary>
        /// Centers a side-by-side square on bounds with integer division, then shifts it by dx, dy.
        /// For example, 1920x1080 bounds at the origin and side 33 give (944, 524), which puts
        /// pixel 16 on x = 960.
        /// </summary>
        internal static Point Locate(
            Rectangle bounds,
            int side,
            int dx,
            int dy)
        {
            return new Point(
                bounds.Left + bounds.Width / 2 - side / 2 + dx,
                bounds.Top + bounds.Height / 2 - side / 2 + dy);
        }

        /// <summary>
        /// The length check is repeated here because Marshal.Copy writes premultiplied.Length bytes
        /// into a DIB sized side × side × 4, and any mismatch would write outside it.
        /// </summary>
        internal void Present(
            Rectangle bounds,
            int dx,
            int dy,
            byte[] premultiplied,
            int side)
        {
            if (side < 1 || side > 256
                || premultiplied.Length != 4 * side * side)
            {
                throw new ArgumentException(
                    "Invalid crosshair data.");
            }
            IntPtr memory = IntPtr.Zero;
            IntPtr bitmap = IntPtr.Zero;
            IntPtr original = IntPtr.Zero;
            try
            {
                memory = CreateCompatibleDC(IntPtr.Zero);
                if (memory == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                BitmapInfo info = new BitmapInfo();
                info.Size = Marshal.SizeOf(typeof(BitmapInfo));
                info.Width = side;
                // A negative height makes the DIB top-down, so row 0 of the byte array is the top
                // of the crosshair.
                info.Height = -side;
                info.Planes = 1;
                info.BitCount = 32;
                IntPtr pixels;
                bitmap = CreateDIBSection(memory, ref info, 0,
                    out pixels, IntPtr.Zero, 0);
                if (bitmap == IntPtr.Zero || pixels == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                // The bitmap must be selected into the memory DC for UpdateLayeredWindow to read
                // it as the source.
                original = SelectObject(memory, bitmap);
                if (original == IntPtr.Zero || original == new IntPtr(-1))
                {
                    throw new Win32Exception();
                }
                Marshal.Copy(premultiplied, 0, pixels, premultiplied.Length);
                Point source = Point.Empty;
                Point destination = Locate(bounds, side, dx, dy);
                Size size = new Size(side, side);
                Blend blend = new Blend();
                blend.Alpha = 255;
                blend.Format = 1;
                if (!UpdateLayeredWindow(Handle,
                    IntPtr.Zero,
                    ref destination,
                    ref size,
                    memory,
                    ref source,
                    0,
                    ref blend,
                    2))
                {
                    throw new Win32Exception();
                }
                // The position and size were already set by UpdateLayeredWindow. This call only
                // moves the window back to the top of the topmost band, because another topmost
                // window may have covered it since the last frame.
                if (!SetWindowPos(Handle,
                    Topmost,
                    0, 0, 0, 0,
                    0x0001 | 0x0002 | 0x0010 | 0x0040))
                {
                    throw new Win32Exception();
                }
            }
            finally
            {
                // Cleanup runs in reverse order. The original object is selected back first,
                // because a GDI bitmap should not be deleted while it is still selected into a DC.
                if (original != IntPtr.Zero
                    && original != new IntPtr(-1))
                {
                    SelectObject(memory, original);
                }
                if (bitmap != IntPtr.Zero)
                {
                    DeleteObject(bitmap);
                }
                if (memory != IntPtr.Zero)
                {
                    DeleteDC(memory);
                }
            }
        }

        /// <summary>
        /// Does nothing once the handle is gone, so it is harmless after Dispose.
        /// </summary>
        internal void Dismiss()
        {
            if (Handle != IntPtr.Zero) { ShowWindow(Handle, 0); }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0021)
            {
                m.Result = new IntPtr(3);
                return;
            }
            if (m.Msg == ApplicationWindow.WmNcHitTest)
            {
                m.Result = new IntPtr(-1);
                return;
            }
            if (m.Msg == ApplicationWindow.WmDpiChanged)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Because DestroyHandle resets Handle to zero, a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                Dismiss();
                DestroyHandle();
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Per-user data folder under local application data. It holds the extracted WebView2
        /// loader.
        /// </summary>
        internal static readonly string Home = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "Kairo Crosshair");
        /// <summary>
        /// The same name prefixes the activation event in Main, so both kernel objects are scoped
        /// to the current session.
        /// </summary>
        private const string InstanceId = "Local\\Kairo.Crosshair.e235e7fc";

        /// <summary>
        /// Reads a whole embedded resource into memory. A missing resource raises
        /// FileNotFoundException naming the id.
        /// </summary>
        internal static byte[] Resource(string id)
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(id))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException(
                        "Missing application resource", id);
                }
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Only the two WebView2 managed assemblies are served, from resources named after them
        /// plus ".dll". Returning null for anything else lets normal load failure proceed.
        /// </summary>
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core"
                && name != "Microsoft.Web.WebView2.WinForms") { return null; }
            return Assembly.Load(Resource(name + ".dll"));
        }

        /// <summary>
        /// Produces the SHA-256 as 64 uppercase hex characters with the separators removed.
        /// </summary>
        private static string Fingerprint(byte[] input)
        {
            using (SHA256 digest = SHA256.Create())
            {
                return BitConverter.ToString(digest.ComputeHash(input))
                    .Replace("-", "");
            }
        }

        /// <summary>
        /// Writing into a folder named by the first 16 hex characters of the hash means different
        /// embedded loader bytes never share a folder.
        /// </summary>
        private static string LoaderDirectory()
        {
            byte[] bytes = Resource("WebView2Loader.dll");
            string digest = Fingerprint(bytes);
            string directory = Path.Combine(Home, "Runtime",
                digest.Substring(0, 16));
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "WebView2Loader.dll");
            // The size check is a cheap test before rehashing. The file is rewritten only if it is
            // missing, differs in length, or differs in hash.
            if (!File.Exists(file)
                || new FileInfo(file).Length != bytes.Length
                || Fingerprint(File.ReadAllBytes(file)) != digest)
            {
                AtomicFile(file, bytes, false);
            }
            return directory;
        }

        /// <summary>
        /// Writes to a unique temporary file beside the target and then swaps it in, so readers see
        /// either the old file or the complete new one.
        /// </summary>
        internal static void AtomicFile(
            string name,
            byte[] data,
            bool backup)
        {
            string temporary = name + "." + Guid.NewGuid()
                .ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary,
                    FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) forces the bytes to disk before the swap, not just out of the
                    // stream buffer.
                    stream.Flush(true);
                }
                // File.Replace needs an existing destination. When backup is true, the old file is
                // kept as name.bak.
                if (File.Exists(name))
                {
                    File.Replace(temporary,
                        name,
                        backup ? name + ".bak" : null);
                }
                else
                {
                    File.Move(temporary, name);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary file no longer exists. It is
                // deleted only when a step failed.
                if (File.Exists(temporary)) { File.Delete(temporary); }
            }
        }

        /// <summary>
        /// Shows the innermost exception's message. If the full exception text, including inner
        /// exceptions and type names, mentions WebView2RuntimeNotFound, the message points to
        /// installing the runtime instead.
        /// </summary>
        internal static void Problem(Exception ex)
        {
            string message = "Kairo couldn't start.\r\n\r\n"
                + ex.GetBaseException().Message;
            if (ex.ToString().IndexOf("WebView2RuntimeNotFound",
                StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message = "Kairo needs the Microsoft Edge WebView2 "
                    + "Evergreen Runtime (x64). Install the runtime "
                    + "from Microsoft and reopen Kairo.";
            }
            MessageBox.Show(message, "Kairo", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        [STAThread]
        private static void Main()
        {
            // owner is true only for the process that created the mutex. Every later launch
            // signals the event and exits without starting a window.
            bool owner;
            using (Mutex instance = new Mutex(true, InstanceId, out owner))
            {
                try
                {
                    using (EventWaitHandle activate = new EventWaitHandle(false,
                        EventResetMode.AutoReset,
                        "Local\\Kairo.Crosshair.e235e7fc.show"))
                    {
                        if (!owner)
                        {
                            activate.Set();
                            return;
                        }
                        Directory.CreateDirectory(Home);
                        // The resolver is attached before Run is called. Because Run is not
                        // inlined, its WebView2 types are resolved only when Run is compiled,
                        // after this handler exists.
                        AppDomain.CurrentDomain.AssemblyResolve +=
                            Resolve;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Run(LoaderDirectory(), activate);
                    }
                }
                catch (Exception ex) { Problem(ex); }
                finally { if (owner) { instance.ReleaseMutex(); } }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(
            string loader,
            EventWaitHandle activate)
        {
            // The loader folder must be set before any WebView2 environment is created for it to
            // be used.
            CoreWebView2Environment.SetLoaderDllFolderPath(loader);
            using (ApplicationWindow window = new ApplicationWindow())
            {
                // Registered with an infinite timeout and not executeOnlyOnce, so every signal
                // from a second launch runs this callback on a thread-pool thread.
                RegisteredWaitHandle registered =
                    ThreadPool.RegisterWaitForSingleObject(activate,
                        delegate
                        {
                            try
                            {
                                if (window.IsHandleCreated
                                    && !window.IsDisposed)
                                {
                                    // The callback marshals to the UI thread. An
                                    // InvalidOperationException from a window whose handle is
                                    // destroyed between the check and BeginInvoke is ignored.
                                    window.BeginInvoke(
                                        (Action)window.RestoreEditor);
                                }
                            }
                            catch (InvalidOperationException) { }
                        }, null, Timeout.Infinite, false);
                try
                {
                    Application.Run(window);
                }
                finally
                {
                    // Unregistering once the message loop ends stops further activation callbacks
                    // from targeting the window being disposed.
                    registered.Unregister(null);
                }
            }
        }
    }
}
