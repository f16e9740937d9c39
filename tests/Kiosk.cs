/*
 * Test harness: a static constructor starts the database server and a small static-file site on
 * free loopback ports, writes both addresses under HKLM Software\BrileTra for the kiosk and its
 * updater to read, and starts one STA thread that runs queued jobs. Run writes the class code
 * under HKCU, queues a job that builds and shows a KioskForm, waits for its start to end, runs the
 * test body there, always unlocks and disposes the form, and rethrows any failure on the test
 * thread. Private members of the form are reached through reflection by name. Parallel tests are
 * off because all share one registry key, one database and one UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Runs a started kiosk on its own UI thread and reaches into it as the program's parts do.
static class Kiosk
{
    public const string Home = "https://www.lessons-site.example/";

    /// One UI thread for every kiosk, as in the program.
    static readonly BlockingCollection<Action> jobs = new BlockingCollection<Action>();
    /// The Firebase stand-in every kiosk of the tests talks to (HKLM DbUrl points at it).
    public static readonly string DbUrl;
    static FirebaseServer db;
    /// <summary>
    /// Kept so Offline can restart the server on the address the kiosk already holds.
    /// </summary>
    static readonly int dbPort;

    /// The update site's static files, and the paths asked of it.
    public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public static readonly List<string> Asked = new List<string>();

    static int FreePort()
    {
        // Binding port 0 makes the system pick a free port, which is read and then released for
        // the server to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
    }

    /// Before the kiosk's or Updater's settings are first read.
    static Kiosk()
    {
        dbPort = FreePort();
        db = new FirebaseServer(dbPort);
        DbUrl = "http://127.0.0.1:" + dbPort;
        var site = new HttpListener();
        site.Prefixes.Add("http://127.0.0.1:" + FreePort() + "/");
        site.Start();
        // Requests are served one at a time, forever, on a background thread.
        new Thread(() => { while (true) Serve(site.GetContext()); }) { IsBackground = true }.Start();
        var key = Registry.LocalMachine.CreateSubKey(@"Software\BrileTra");
        key.SetValue("DbUrl", DbUrl);
        key.SetValue("UpdateUrl", site.Prefixes.First().TrimEnd('/'));
        var t = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    static void Serve(HttpListenerContext c)
    {
        byte[] b;
        lock (Files)
        {
            // Every path asked for is recorded, including ones with no file.
            Asked.Add(c.Request.Url.AbsolutePath);
            Files.TryGetValue(c.Request.Url.AbsolutePath, out b);
        }
        if (b == null) c.Response.StatusCode = 404; else c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    public static void Site(Dictionary<string, byte[]> files)
    {
        lock (Files)
        {
            // Asked is cleared with Files, so each test sees only its own requests.
            Files.Clear(); Asked.Clear();
            foreach (var kv in files) Files[kv.Key] = kv.Value;
        }
    }

    public static void Run(Action<KioskForm> body) { Run("", body); }

    public static void Run(string classCode, Action<KioskForm> body)
    {
        // Written before the form is built so its start sees this class code.
        Registry.CurrentUser.CreateSubKey(@"Software\BrileTra").SetValue("ClassCode", classCode);
        Exception error = null;
        using (var done = new ManualResetEventSlim())
        {
            jobs.Add(() =>
            {
                KioskForm f = null;
                try
                {
                    f = new KioskForm();
                    f.Show();
                    // the end of the start; with no class the home page opens
                    Pump(() => Get<System.Windows.Forms.Timer>(f, "updateTimer").Enabled && (classCode != "" || Web(f).CoreWebView2.Source == Home));
                    body(f);
                }
                catch (Exception ex) { error = ex; }
                finally { if (f != null && !f.IsDisposed) { Call(f, "Unlock"); f.Dispose(); } done.Set(); }
            });
            done.Wait();
        }
        // The first failure is kept as the inner exception and its message copied for the test
        // report.
        if (error != null) throw new Exception(error.Message, error);
    }

    public static void Pump(Func<bool> done, int ms = 10000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.Now > until) throw new TimeoutException("condition not met");
            // DoEvents runs the UI thread's messages and posted callbacks, so Pump must be called
            // on that thread, inside Run's body, for the form to change while waiting.
            Application.DoEvents(); Thread.Sleep(10);
        }
    }

    /// Lets posted work (navigation, BeginInvoke) run.
    public static void Settle() { for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(5); } }

    public static WebView2 Web(KioskForm f) { return Get<WebView2>(f, "web"); }
    public static string Notice(KioskForm f) { return Get<Label>(f, "notice").Text; }

    public static string LockText(KioskForm f) { return Get<Label>(f, "lockText").Text; }
    public static bool Locked(KioskForm f) { return Get<Panel>(f, "lockPanel").Visible; }

    /// A teacher's call to the class database.
    public static string Db(string method, string path, string json = null)
    {
        // A null json is sent as an empty body, which the server reads as null; DELETE relies on
        // that.
        using (var w = new WebClient { Encoding = Encoding.UTF8 })
            return method == "GET" ? w.DownloadString(DbUrl + path + ".json") : w.UploadString(DbUrl + path + ".json", method, json ?? "");
    }

    /// Runs body while the class database is down; it comes back empty.
    public static void Offline(Action body)
    {
        // Stopping also aborts open streams; the restarted server is empty because its data lived
        // only in memory.
        db.Stop();
        try { body(); }
        finally { db = new FirebaseServer(dbPort); }
    }

    public static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

    public static void Set(object o, string field, object value)
    {
        o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
    }

    public static T Get<T>(object o, string field)
    {
        // Static fields are searched too, unlike Set; a wrong name gives a null FieldInfo and so a
        // NullReferenceException.
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
    }

    public static object Call(object o, string method, params object[] args)
    {
        // Looked up by name alone, so an overloaded method throws AmbiguousMatchException.
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
    }

    /// Answers the next modal InputDialog with text, as a teacher typing it would.
    public static void Answer(string text)
    {
        // Started before the modal dialog opens; its ticks run inside the dialog's message loop,
        // and setting DialogResult closes the dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, a) =>
        {
            var d = Application.OpenForms.OfType<InputDialog>().FirstOrDefault();
            if (d == null) return;
            timer.Dispose();
            Get<TextBox>(d, "box").Text = text;
            d.DialogResult = DialogResult.OK;
        };
        timer.Start();
    }
}
