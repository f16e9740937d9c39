// Stand-in for the WebView2 WinForms control (see Core.cs). It paints the address and title of
// the page, and its address box stands for the page's own links: Enter follows a link to the
// typed URL, Shift+Enter is the page opening it in a new window, Ctrl+Enter a download link.
// Like the real control, EnsureCoreWebView2Async completes later from the message loop, after
// the window is up.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox address = new TextBox { Dock = DockStyle.Top, Font = new Font(FontFamily.GenericSansSerif, 12F) };

        public WebView2()
        {
            BackColor = Color.White;
            Controls.Add(address);
            address.KeyDown += (s, a) =>
            {
                if (a.KeyCode != Keys.Return || CoreWebView2 == null) return;
                a.SuppressKeyPress = true;
                CoreWebView2.Follow(address.Text.Trim(), a.Shift, a.Control);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool CanGoBack { get { return CoreWebView2 != null && CoreWebView2.CanGoBack; } }
        public bool CanGoForward { get { return CoreWebView2 != null && CoreWebView2.CanGoForward; } }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            await Task.Yield();
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Changed += () => { address.Text = CoreWebView2.Source; Invalidate(); };
            }
        }

        public void GoBack() { if (CanGoBack) CoreWebView2.Step(-1); }
        public void GoForward() { if (CanGoForward) CoreWebView2.Step(1); }
        public void Reload() { CoreWebView2?.Reload(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            var r = new Rectangle(0, address.Height, Width, Height - address.Height);
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, r, Color.FromArgb(31, 58, 104),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
