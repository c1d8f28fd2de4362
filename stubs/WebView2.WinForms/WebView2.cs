/*
 * Stand-in for WebView2's WinForms assembly (Microsoft.Web.WebView2.WinForms) over Debian's
 * Chromium, with only the members Kairo calls. The control starts chromium through the Core
 * stand-in and keeps chromium's app window laid over its own place on screen: it follows the form
 * as it moves, resizes, minimizes and hides, and closes chromium when the control goes away.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Color background = Color.White;
        Form form;

        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; } = true;
        /// <summary>Kept; chromium's app window has no zoom the protocol sets.</summary>
        public double ZoomFactor { get; set; } = 1;

        public Color DefaultBackgroundColor
        {
            get { return background; }
            set { background = value; if (CoreWebView2 != null) CoreWebView2.Background(value); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = await environment.Start(RectangleToScreen(ClientRectangle));
            CoreWebView2.Background(background);
            form = FindForm();
            form.Move += delegate { Place(); };
            form.Resize += delegate { Place(); };
            form.VisibleChanged += delegate { Place(); };
            SizeChanged += delegate { Place(); };
            form.FormClosed += delegate { CoreWebView2.Close(); };
            Place();
        }

        void Place()
        {
            if (CoreWebView2 == null || IsDisposed) return;
            bool shown = form.Visible && form.WindowState != FormWindowState.Minimized;
            CoreWebView2.Place(shown ? RectangleToScreen(ClientRectangle) : Rectangle.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
