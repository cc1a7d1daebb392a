/*
 * Main reads the key, port and folder, starts an HttpListener on loopback, hands each request to
 * the thread pool, and runs ReadCommands on a background thread. ReadCommands and the hello and
 * next handlers meet on the lock of Queue: a queued command or a new hello pulses every waiting
 * poll. A poll waits up to its wait seconds, clamped to 1..55, then returns a command, 204 when
 * none came, or 409 once a later hello has ended its session. Blobs maps command ids to the local
 * files that the blob path serves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using OpenSketch.Sw.Core;

// Stand-in for the OpenSketch link server (which commands other machines and is not rebuilt here):
// serves the add-in's side of the protocol on 127.0.0.1, takes commands on standard input
// ({"op": ..., "args": {...}, "file": "local path"} one a line), prints each result as one line on
// standard output, and saves uploaded files unzipped. Start: OpenSketch.LinkServer.exe KEY [port] [folder]
static class LinkServer
{
    static string key, folder;
    static int count;
    static readonly ConcurrentDictionary<string, bool> Sessions = new ConcurrentDictionary<string, bool>();
    // Guarded by its own lock, so a poll checks its session and takes a command in one step.
    static readonly Queue<Dictionary<string, object>> Queue = new Queue<Dictionary<string, object>>();
    static readonly ConcurrentDictionary<string, string> Blobs = new ConcurrentDictionary<string, string>();

    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: OpenSketch.LinkServer.exe KEY [port] [folder]"); return 2; }
        key = args[0];
        var port = args.Length > 1 ? int.Parse(args[1]) : 8000;
        folder = Path.GetFullPath(args.Length > 2 ? args[2] : "received");
        Directory.CreateDirectory(folder);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.Error.WriteLine("listening on http://127.0.0.1:" + port + ", files go to " + folder);
        new Thread(ReadCommands) { IsBackground = true }.Start();
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void ReadCommands()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim() == "") continue;
            try
            {
                var cmd = Json.ParseObject(line);
                var id = "c" + Interlocked.Increment(ref count);
                var args = J.Obj(cmd, "args") ?? new Dictionary<string, object>();
                var c = J.O("id", id, "op", J.Str(cmd, "op"), "args", args);
                var file = J.Str(cmd, "file");
                if (file != null)
                {
                    if (!File.Exists(file)) throw new FileNotFoundException("no file " + file);
                    Blobs[id] = Path.GetFullPath(file);
                    c["blobs"] = J.O("file", "/mcp/sw/blob/" + id);
                    // import saves the blob under this name.
                    if (!args.ContainsKey("filename")) args["filename"] = Path.GetFileName(file);
                }
                lock (Queue) { Queue.Enqueue(c); Monitor.PulseAll(Queue); }
                Console.Error.WriteLine("queued " + id + " " + J.Str(c, "op"));
            }
            catch (Exception ex) { Console.Error.WriteLine("not a command: " + ex.Message); }
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        var rq = ctx.Request;
        try
        {
            if (rq.Headers["Authorization"] != "Bearer " + key) { Reply(ctx, 401, J.O("detail", "This server does not accept this key.")); return; }
            var q = rq.QueryString;
            var path = rq.Url.AbsolutePath;
            if (path == "/mcp/sw/hello")
            {
                var session = Guid.NewGuid().ToString("N");
                // One SOLIDWORKS link per key: a hello ends the sessions before it and wakes their polls.
                lock (Queue) { foreach (var s in Sessions.Keys) Sessions[s] = false; Sessions[session] = true; Monitor.PulseAll(Queue); }
                Console.Error.WriteLine("hello " + Read(rq));
                Reply(ctx, 200, J.O("session", session, "wait", 25));
            }
            else if (path == "/mcp/sw/next")
            {
                var session = q["session"] ?? "";
                if (!Sessions.ContainsKey(session)) { Reply(ctx, 409, J.O("reason", "restarted")); return; }
                int.TryParse(q["wait"], out var wait);
                var until = DateTime.UtcNow.AddSeconds(Math.Max(1, Math.Min(55, wait)));
                Dictionary<string, object> cmd = null;
                bool live;
                lock (Queue)
                {
                    // A poll of an ended session takes no command: it stays for the current session.
                    TimeSpan left;
                    while ((live = Sessions[session]) && Queue.Count == 0 && (left = until - DateTime.UtcNow) > TimeSpan.Zero) Monitor.Wait(Queue, left);
                    if (live && Queue.Count > 0) cmd = Queue.Dequeue();
                }
                if (!live) Reply(ctx, 409, J.O("error", "A newer SOLIDWORKS link said hello with this key; this one has ended."));
                else if (cmd != null) Reply(ctx, 200, cmd);
                else Reply(ctx, 204, null);
            }
            else if (path == "/mcp/sw/result")
            {
                Console.WriteLine(Read(rq).Trim());
                Reply(ctx, 200, J.O("ok", true));
            }
            else if (path == "/mcp/sw/file")
            {
                var ms = new MemoryStream();
                using (var body = rq.Headers["X-OpenSketch-Gzip"] != null ? new GZipStream(rq.InputStream, CompressionMode.Decompress) : rq.InputStream) body.CopyTo(ms);
                var file = Path.Combine(folder, Path.GetFileName(q["name"] ?? "file"));
                File.WriteAllBytes(file, ms.ToArray());
                Console.Error.WriteLine("saved " + file + " (" + ms.Length + " bytes) from " + q["id"]);
                Reply(ctx, 200, J.O("ok", true));
            }
            else if (path.StartsWith("/mcp/sw/blob/") && Blobs.TryGetValue(path.Substring(13), out var blob))
            {
                var data = File.ReadAllBytes(blob);
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            else Reply(ctx, 404, J.O("detail", "Not found"));
        }
        catch (Exception ex) { Console.Error.WriteLine(rq.Url + ": " + ex); try { Reply(ctx, 500, J.O("detail", ex.Message)); } catch (Exception) { } }
    }

    static string Read(HttpListenerRequest rq)
    {
        using var r = new StreamReader(rq.InputStream, Encoding.UTF8);
        return r.ReadToEnd();
    }

    static void Reply(HttpListenerContext ctx, int status, Dictionary<string, object> body)
    {
        ctx.Response.StatusCode = status;
        if (body != null)
        {
            var data = Encoding.UTF8.GetBytes(Json.Write(body));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
        ctx.Response.Close();
    }
}
