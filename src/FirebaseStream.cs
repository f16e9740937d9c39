/*
 * Keeps a local copy of a JSON tree in step with a server-sent event stream on a background thread
 * and reports it through two callbacks. Run opens the request, reports the response Date header as
 * Unix milliseconds, then reads event and data lines. Put and patch messages are merged into the
 * tree by Put, and after each one the whole tree is serialized and passed to onData. When the
 * stream ends, fails or is cancelled, Run waits with a growing delay and reconnects with an empty
 * tree. Stop sets a flag checked between lines and aborts the request in flight.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>EventSource client over raw HttpWebRequest (no extra deps). Reconnects with backoff.</summary>
class FirebaseStream
{
    readonly string url;
    readonly Action<string> onData;   // merged data JSON to marshal to UI thread
    readonly Action<string> onStatus; // status text e.g. date header
    volatile bool stopped;
    /// <summary>
    /// Set to each new request so Stop, running on another thread, can abort it; volatile so that
    /// thread sees the latest request.
    /// </summary>
    volatile HttpWebRequest current;

    public FirebaseStream(string url, Action<string> onData, Action<string> onStatus)
    {
        this.url = url; this.onData = onData; this.onStatus = onStatus;
    }

    /// <summary>
    /// Calling Start twice starts two independent reader threads that share the same stopped flag.
    /// </summary>
    public void Start() { new Thread(Run) { IsBackground = true, Name = "class-stream" }.Start(); }
    public void Stop() { stopped = true; try { if (current != null) current.Abort(); } catch { } }

    void Run()
    {
        var ser = new JavaScriptSerializer();
        int backoff = 0;
        while (!stopped)
        {
            // Each connection starts from an empty tree, so only events received on this
            // connection shape what onData gets.
            object root = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Accept = "text/event-stream";
                req.AllowAutoRedirect = true;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 75000;
                req.UserAgent = "BrileTra/" + Program.Version;
                current = req;
                using (var resp = req.GetResponse())
                {
                    // Use the server's own clock, not the PC's (PC clock may be wrong/timezone off).
                    DateTime srv;
                    var h = resp.Headers["Date"];
                    // Example: a header for 00:00:10 GMT on 1 Jan 1970 is reported as
                    // "date:10000".
                    if (h != null && DateTime.TryParse(h, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out srv))
                        onStatus("date:" + (long)(srv - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
                    using (var rdr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string ev = null, line;
                        while (!stopped && (line = rdr.ReadLine()) != null)
                        {
                            // The event name stays set until the next event: line, so every
                            // following data: line is read under it.
                            if (line.StartsWith("event:")) ev = line.Substring(6).Trim();
                            else if (line.StartsWith("data:"))
                            {
                                if (ev == "put" || ev == "patch")
                                {
                                    var msg = ser.DeserializeObject(line.Substring(5).Trim()) as Dictionary<string, object>;
                                    if (msg != null)
                                    {
                                        string path = Convert.ToString(msg["path"]);
                                        object data;
                                        msg.TryGetValue("data", out data);
                                        if (ev == "put") root = Put(root, path, data);
                                        else
                                        {
                                            var d = data as Dictionary<string, object>;
                                            // Patch example: path "/x" with data {y:1, z:null}
                                            // becomes Put("/x/y", 1) and Put("/x/z", null), which
                                            // sets y and removes z while keeping other children of
                                            // x.
                                            if (d != null) foreach (var kv in d)
                                                    root = Put(root, path.TrimEnd('/') + "/" + kv.Key, kv.Value);
                                        }
                                        // Only an applied message resets the delay; a connection
                                        // that closes without data keeps increasing it.
                                        backoff = 0;
                                        onData(ser.Serialize(root));
                                    }
                                }
                                else if (ev == "cancel" || ev == "auth_revoked")
                                {
                                    // Leaving the read loop disposes the response and falls
                                    // through to the delay and a reconnect.
                                    onStatus(ev); break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { if (!stopped) onStatus(ex.GetType().Name + ": " + ex.Message); }
            if (stopped) return;
            backoff++;
            // Delay doubles per attempt and is capped: backoff 1 waits 2000 ms, 2 waits 4000, 4
            // waits 16000, and 5 or more gives 32000, clipped to 30000.
            Thread.Sleep(Math.Min(30000, 1000 << Math.Min(backoff, 5)));
        }
    }

    /// <summary>
    /// Walks the slash-separated path, creating or replacing any missing or non-dictionary level
    /// with a new dictionary, then sets the last key or removes it when val is null. Example: root
    /// null, path "/a/b", val 5 gives {a:{b:5}}. A path with no segments, such as "/", returns val
    /// itself and replaces the whole tree.
    /// </summary>
    static object Put(object root, string path, object val)
    {
        var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return val;
        var d = root as Dictionary<string, object>;
        if (d == null) { d = new Dictionary<string, object>(); root = d; }
        for (int i = 0; i < parts.Length - 1; i++)
        {
            object next;
            d.TryGetValue(parts[i], out next);
            var cd = next as Dictionary<string, object>;
            if (cd == null) { cd = new Dictionary<string, object>(); d[parts[i]] = cd; }
            d = cd;
        }
        if (val == null) d.Remove(parts[parts.Length - 1]);
        else d[parts[parts.Length - 1]] = val;
        return root;
    }
}
