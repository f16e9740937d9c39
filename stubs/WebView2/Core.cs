// Stand-in for the Microsoft.Web.WebView2 package (Edge's renderer, Windows only), compiled off
// Windows instead of it. Only the members the kiosk calls. There is no renderer and no script
// engine: Navigate raises NavigationStarting after the call returns and, unless it is cancelled,
// moves Source and the history and raises NavigationCompleted; scripts are kept or answered
// without being run; ProcessFailed is never raised.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    [Flags]
    public enum CoreWebView2PdfToolbarItems { None = 0, Save = 1, Print = 2, SaveAs = 4, MoreSettings = 4096 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool redirected) { Uri = uri; IsRedirected = redirected; }
        public string Uri { get; }
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs() { }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs
    {
        internal CoreWebView2LaunchingExternalUriSchemeEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        static readonly string[] WebSchemes = { "http", "https", "about", "blob", "data", "file" };
        readonly SynchronizationContext ui;
        readonly List<string> history = new List<string>();
        readonly List<string> scripts = new List<string>();
        int at = -1;
        internal event Action Changed;

        internal CoreWebView2() { ui = SynchronizationContext.Current ?? new SynchronizationContext(); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get { return at < 0 ? "about:blank" : history[at]; } }
        /// <summary>
        /// Gives the address's host, or the whole address, where WebView2 gives the loaded page's
        /// title.
        /// </summary>
        public string DocumentTitle { get { Uri u; return Uri.TryCreate(Source, UriKind.Absolute, out u) && u.Host != "" ? u.Host : Source; } }
        public bool IsMuted { get; set; }
        /// <summary>
        /// Gives the test process's own id, where WebView2 gives the id of its separate browser
        /// process.
        /// </summary>
        public uint BrowserProcessId { get { using (var p = Process.GetCurrentProcess()) return (uint)p.Id; } }
        internal bool CanGoBack { get { return at > 0; } }
        internal bool CanGoForward { get { return at < history.Count - 1; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
#pragma warning disable 67 // there is no renderer process to fail
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        public void Navigate(string uri) { Later(() => Load(uri, 0)); }
        internal void Step(int delta) { Later(() => Load(history[at + delta], delta)); }
        internal void Reload() { Later(() => Load(Source, 2)); }

        /// A page's link to uri; newWindow and download are the page asking for a popup or a file.
        internal void Follow(string uri, bool newWindow, bool download)
        {
            if (download)
            {
                DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs());
            }
            else if (newWindow) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
            else Load(uri, 0);
        }

        /// <summary>
        /// Always answers the JSON text null without running anything, unlike WebView2, which
        /// returns the script's result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            // The script is only stored, never run on later documents as WebView2 would, and the
            // id is made from a running count.
            return Task.FromResult("script" + scripts.Count);
        }

        void Later(Action a) { ui.Post(_ => a(), null); }

        /// mode: 0 new entry, 2 reload, else a step back or forward in the history.
        void Load(string uri, int mode)
        {
            // IsRedirected is always false here, while WebView2 raises the event again with it
            // true when a server redirects.
            var start = new CoreWebView2NavigationStartingEventArgs(uri, false);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            Uri u;
            if (Uri.TryCreate(uri, UriKind.Absolute, out u) && Array.IndexOf(WebSchemes, u.Scheme) < 0)
            {
                LaunchingExternalUriScheme?.Invoke(this, new CoreWebView2LaunchingExternalUriSchemeEventArgs());
                return;
            }
            if (mode == 0)
            {
                history.RemoveRange(at + 1, history.Count - at - 1);
                history.Add(uri); at++;
            }
            else if (mode != 2) at += mode;
            Changed?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}
