// Stand-in for the Firebase Realtime Database (a hosted service that can't be had here): the part
// of its REST API the kiosk and a teacher use, on 127.0.0.1, data in memory.
//   GET  <path>.json                          the value (null when missing)
//   GET  <path>.json, Accept text/event-stream put of the value, then put/patch events for every
//                                             write at, under or over the path; keep-alive every 30 s
//   PUT  <path>.json  replaces (null deletes; {".sv":"timestamp"} is the server's epoch ms)
//   PATCH <path>.json merges the named children;  DELETE <path>.json removes
// Usage: mono FirebaseStub.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class FirebaseServer
{
    class Listener { public string[] Path; public HttpListenerResponse Response; public Stream Body; }

    readonly HttpListener http = new HttpListener();
    readonly List<Listener> listeners = new List<Listener>();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    readonly object gate = new object();
    object root;

    public static void Main(string[] args)
    {
        new FirebaseServer(int.Parse(args[0]));
        Console.WriteLine("firebase stand-in on http://127.0.0.1:" + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public FirebaseServer(int port)
    {
        // Serves plain HTTP on loopback, where the real database is reached only over HTTPS.
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(() => { while (http.IsListening) try { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(c)); } catch { } }) { IsBackground = true }.Start();
        new Thread(() => { while (true) { Thread.Sleep(30000); lock (gate) foreach (var l in listeners.ToList()) Send(l, "keep-alive", null); } }) { IsBackground = true }.Start();
    }

    public void Stop() { http.Stop(); lock (gate) foreach (var l in listeners) l.Response.Abort(); }

    static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; }

    void Handle(HttpListenerContext c)
    {
        var req = c.Request; var res = c.Response;
        try
        {
            // Only the path is read; query parameters such as auth, shallow or orderBy, which the
            // real REST API honours, are ignored.
            string p = Uri.UnescapeDataString(req.Url.AbsolutePath);
            if (!p.EndsWith(".json")) { Reply(res, 404, "{\"error\":\"not found\"}"); return; }
            string[] path = p.Substring(0, p.Length - 5).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            object val = body == "" ? null : Timestamps(json.DeserializeObject(body));
            lock (gate)
                switch (req.HttpMethod)
                {
                    case "GET":
                        if ((req.AcceptTypes ?? new string[0]).Contains("text/event-stream")) { Listen(path, res); return; }
                        Reply(res, 200, json.Serialize(Get(path)));
                        break;
                    case "PUT": Write(path, val); Reply(res, 200, json.Serialize(val)); break;
                    case "DELETE": Write(path, null); Reply(res, 200, "null"); break;
                    case "PATCH":
                        var d = val as Dictionary<string, object>;
                        if (d == null) { Reply(res, 400, "{\"error\":\"Invalid data; couldn't parse JSON object.\"}"); break; }
                        Patch(path, d); Reply(res, 200, json.Serialize(d));
                        break;
                    // POST gets 405 here, while the real database answers it by creating a child
                    // under a generated key.
                    default: Reply(res, 405, "{\"error\":\"method not allowed\"}"); break;
                }
        }
        catch (Exception ex) { try { Reply(res, 400, json.Serialize(new Dictionary<string, object> { { "error", ex.Message } })); } catch { } }
    }

    static void Reply(HttpListenerResponse res, int status, string text)
    {
        var b = Encoding.UTF8.GetBytes(text);
        res.StatusCode = status; res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = b.Length;
        res.OutputStream.Write(b, 0, b.Length);
        res.Close();
    }

    object Timestamps(object v)
    {
        var d = v as Dictionary<string, object>;
        if (d == null) return v;
        object sv;
        // Only the timestamp server value is replaced; an increment server value, which the real
        // database applies, is stored as written.
        if (d.Count == 1 && d.TryGetValue(".sv", out sv) && (sv as string) == "timestamp") return Now();
        foreach (var k in d.Keys.ToList()) d[k] = Timestamps(d[k]);
        return d;
    }

    object Get(string[] path)
    {
        object v = root;
        foreach (var part in path) { var d = v as Dictionary<string, object>; if (d == null || !d.TryGetValue(part, out v)) return null; }
        return v;
    }

    /// Sets the value at path; null or an empty object removes it, and parents left empty go too.
    void Set(string[] path, object val)
    {
        var e = val as Dictionary<string, object>;
        if (e != null && e.Count == 0) val = null;
        if (path.Length == 0) { root = val; return; }
        var d = root as Dictionary<string, object>;
        if (d == null) { if (val == null) return; root = d = new Dictionary<string, object>(); }
        var chain = new List<Dictionary<string, object>> { d };
        for (int i = 0; i < path.Length - 1; i++)
        {
            object next; d.TryGetValue(path[i], out next);
            var cd = next as Dictionary<string, object>;
            if (cd == null) { if (val == null) return; d[path[i]] = cd = new Dictionary<string, object>(); }
            chain.Add(d = cd);
        }
        if (val == null) d.Remove(path[path.Length - 1]); else d[path[path.Length - 1]] = val;
        for (int i = chain.Count - 1; i > 0 && chain[i].Count == 0; i--) chain[i - 1].Remove(path[i - 1]);
        if (chain[0].Count == 0) root = null;
    }

    static bool Under(string[] path, string[] top) { return path.Length >= top.Length && top.SequenceEqual(path.Take(top.Length)); }
    static string Rel(string[] path, string[] top) { return "/" + string.Join("/", path.Skip(top.Length)); }

    void Write(string[] path, object val)
    {
        Set(path, val);
        foreach (var l in listeners.ToList())
            if (Under(path, l.Path)) Send(l, "put", Event(Rel(path, l.Path), Get(path)));
            else if (Under(l.Path, path)) Send(l, "put", Event("/", Get(l.Path)));
    }

    void Patch(string[] path, Dictionary<string, object> children)
    {
        foreach (var kv in children) Set(path.Concat(new[] { kv.Key }).ToArray(), kv.Value);
        foreach (var l in listeners.ToList())
            if (Under(path, l.Path)) Send(l, "patch", Event(Rel(path, l.Path), children));
            else if (children.Keys.Any(k => Under(l.Path, path.Concat(new[] { k }).ToArray()))) Send(l, "put", Event("/", Get(l.Path)));
    }

    static Dictionary<string, object> Event(string path, object data) { return new Dictionary<string, object> { { "path", path }, { "data", data } }; }

    void Listen(string[] path, HttpListenerResponse res)
    {
        res.StatusCode = 200;
        res.ContentType = "text/event-stream; charset=utf-8";
        res.Headers["Cache-Control"] = "no-cache";
        res.Headers["Date"] = DateTime.UtcNow.ToString("r");
        res.SendChunked = true;
        var l = new Listener { Path = path, Response = res, Body = res.OutputStream };
        listeners.Add(l);
        Send(l, "put", Event("/", Get(path)));
    }

    void Send(Listener l, string ev, object data)
    {
        try
        {
            var b = Encoding.UTF8.GetBytes("event: " + ev + "\ndata: " + json.Serialize(data) + "\n\n");
            l.Body.Write(b, 0, b.Length); l.Body.Flush();
        }
        catch { listeners.Remove(l); try { l.Response.Abort(); } catch { } }
    }
}
