/*
 * Connects outward to a server instead of listening: Hello posts the hello dictionary to get a
 * session id and a long-poll wait, then Poll asks repeatedly for the next command and Handle runs
 * each one through the injected Executor and posts its result back. Run owns the outer loop. It
 * retries network failures with a growing delay, stops on a Fatal error or on a reason string from
 * Poll, and says hello again when Poll returns null. The session and wait fields are set by Hello
 * and read by Poll, Handle and the nested IO, so a successful Hello must come first. IO gives the
 * executor gzipped uploads and blob downloads tied to the current session and command id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;

namespace OpenSketch.Sw.Core
{
    // Talks to the server instead of listening on a port. Two things follow from that choice.
    // Our traffic leaves from our code, so corporate proxies and VPNs that block local ports still work.
    // And nothing is ever reachable from the network: if the server is unreachable we simply retry.
    //
    // Deliberately free of any SolidWorks type, so it compiles and runs without SOLIDWORKS installed,
    // and so the dispatcher can be replaced by a fake in tests.
    public sealed class BridgeClient
    {
        /// <summary>
        /// Carries out one command and returns its result; any exception it throws becomes an error
        /// reply in Handle rather than ending the loop.
        /// </summary>
        public delegate Dictionary<string, object> Executor(string op, Dictionary<string, object> args, ICommandIO io);
        /// <summary>
        /// Thrown only by Hello, for answers that retrying cannot change; Run catches it apart from
        /// other exceptions and stops instead of backing off.
        /// </summary>
        sealed class Fatal : Exception { public Fatal(string m) : base(m) { } }

        /// <summary>
        /// server has no trailing slash, so appending paths such as "/mcp/sw/hello" gives a single
        /// slash.
        /// </summary>
        readonly string server, key;
        readonly HttpClient http;
        readonly Executor execute;
        readonly Action<string> log;
        readonly Dictionary<string, object> hello;
        /// <summary>
        /// session stays null until the first Hello succeeds; wait is the long-poll length in
        /// seconds, reset by each Hello.
        /// </summary>
        string session;
        int wait = 25;

        /// <summary>
        /// State and Connected change only through Set, which also raises StateChanged.
        /// </summary>
        public string State { get; private set; } = "Not connected";
        public bool Connected { get; private set; }
        public event Action<string, bool> StateChanged;
        /// <summary>
        /// Counts every command handed to Handle, including ones that failed.
        /// </summary>
        public int Commands { get; private set; }

        public BridgeClient(string server, string key, Dictionary<string, object> hello,
                            Executor execute, Action<string> log, HttpMessageHandler handler = null)
        {
            this.server = (server ?? "").Trim().TrimEnd('/');
            this.key = (key ?? "").Trim();
            this.hello = hello;
            this.execute = execute;
            this.log = log ?? (_ => { });
            // The client disposes the handler with itself; the 120 s timeout is above the 55 s
            // upper bound that Hello puts on wait.
            http = new HttpClient(handler ?? DefaultHandler(), true) { Timeout = TimeSpan.FromSeconds(120) };
            // Every request carries this bearer key, including IO uploads and downloads, because
            // they share this client.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.key);
            // The version comes from the hello dictionary, or "0" when it has none.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("OpenSketch-SOLIDWORKS/" + (J.Str(hello, "version") ?? "0"));
        }

        // A corporate desktop goes out through a proxy, and HttpClient ignores the system setting unless told to use it.
        public static HttpMessageHandler DefaultHandler()
        {
            var h = new HttpClientHandler();
            // If the system proxy lookup throws, the handler keeps its default proxy settings and
            // still gets decompression below.
            try
            {
                h.Proxy = WebRequest.GetSystemWebProxy();
                if (h.Proxy != null) h.Proxy.Credentials = CredentialCache.DefaultCredentials;
                h.UseProxy = true;
                h.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
            }
            catch (Exception) { }
            h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return h;
        }

        /// <summary>
        /// Listener exceptions are swallowed so that a faulty subscriber cannot break the Run loop.
        /// </summary>
        void Set(string state, bool connected)
        {
            State = state; Connected = connected;
            try { StateChanged?.Invoke(state, connected); } catch (Exception) { }
        }

        // Blocks until stopped. Logs every error rather than swallowing it, so the first real run is debuggable.
        public void Run(CancellationToken stop)
        {
            // These checks return before any request is made; nothing is retried, because server
            // and key are fixed for this client's lifetime.
            if (!(server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                  server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            { Set("The server address must start with https://", false); return; }
            if (!key.StartsWith("oss_")) { Set("The key must start with oss_ (copy it from the OpenSketch home page).", false); return; }

            // The retry delay runs 2, 4, 8, 16, 30, 30... seconds and drops back to 2 after each
            // successful Hello.
            var delay = 2;
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    Hello();
                    delay = 2;
                    Set("Connected to " + server, true);
                    log("connected, session " + session);
                    // A null reason means the server restarted, so the loop says hello again; any
                    // other string ends Run with that message.
                    var reason = Poll(stop);
                    if (reason != null) { Set(reason, false); log("stopped: " + reason); return; }
                }
                catch (Fatal f) { Set(f.Message, false); log("stopped: " + f.Message); return; }
                catch (Exception ex) when (!stop.IsCancellationRequested)
                {
                    // This catch applies only while stop is not requested; an exception raised
                    // after cancellation leaves Run uncaught.
                    Set("Connection lost (" + Short(ex) + "). Trying again in " + delay + " s...", false);
                    log("network: " + ex);
                    // Waits out the delay, but wakes at once when stop is signalled.
                    stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(delay));
                    delay = Math.Min(delay * 2, 30);
                }
            }
            // Reached only when the loop ends by cancellation.
            Set("Disconnected", false);
        }

        /// <summary>
        /// Returns the innermost exception's message, which is usually the specific cause, such as
        /// a socket error wrapped in an HTTP one.
        /// </summary>
        static string Short(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        void Hello()
        {
            var body = new StringContent(Json.Write(hello), Encoding.UTF8, "application/json");
            using var r = http.PostAsync(server + "/mcp/sw/hello", body).GetAwaiter().GetResult();
            var text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Status 401 and 404 are Fatal, so Run stops; any other failure becomes an
            // IOException, which Run retries after a delay.
            if (r.StatusCode == HttpStatusCode.Unauthorized)
                throw new Fatal(J.Str(SafeParse(text), "detail") ?? "The server did not accept this key. Copy it again from the OpenSketch home page.");
            if (r.StatusCode == HttpStatusCode.NotFound)
                throw new Fatal("This server has no SOLIDWORKS link. Check the address (it is the OpenSketch site, e.g. https://cad-link.example).");
            if (!r.IsSuccessStatusCode) throw new IOException("hello: HTTP " + (int)r.StatusCode + " " + Trim(text));
            var ok = Json.ParseObject(text);
            session = J.Str(ok, "session");
            // The server's wait is clamped to 5..55: 90 becomes 55, 2 becomes 5, and a missing
            // value gives 25.
            wait = Math.Max(5, Math.Min(55, J.Int(ok, "wait", 25)));
            // A reply with no session counts as a network failure, so Run retries it.
            if (string.IsNullOrEmpty(session)) throw new IOException("hello: no session");
        }

        /// <summary>
        /// Caps response text at 300 characters for error messages and logs.
        /// </summary>
        static string Trim(string s) => s == null ? "" : s.Length <= 300 ? s : s.Substring(0, 300);

        string Poll(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                HttpResponseMessage r;
                // The stop token aborts a long poll in progress. Only a cancellation caused by
                // stop returns "Disconnected"; any other cancellation goes up to Run as a network
                // error.
                try { r = http.GetAsync(server + "/mcp/sw/next?session=" + Uri.EscapeDataString(session) + "&wait=" + wait, stop).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { return "Disconnected"; }
                using (r)
                {
                    if (r.StatusCode == HttpStatusCode.NoContent) continue;   // nothing waited; ask again
                    var text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // 409 ends this session: either Run says hello again or it stops with the
                    // server's error text.
                    if (r.StatusCode == HttpStatusCode.Conflict)
                    {
                        var reply = SafeParse(text);
                        // The server forgot us (it restarted or we were away too long): say hello again rather
                        // than quitting, so a server restart does not strand the add-in.
                        if (J.Str(reply, "reason") == "restarted") { log("server restarted; saying hello again"); return null; }
                        return J.Str(reply, "error") ?? "The server ended this connection.";
                    }
                    // Unlike 401 during Hello, this one returns a reason, which also stops Run
                    // without a retry.
                    if (r.StatusCode == HttpStatusCode.Unauthorized)
                        return J.Str(SafeParse(text), "detail") ?? "The server no longer accepts this key (a new key was made). Paste the new key.";
                    // Any other failure throws to Run, which waits and then starts a new session
                    // with Hello.
                    if (!r.IsSuccessStatusCode) throw new IOException("next: HTTP " + (int)r.StatusCode + " " + Trim(text));
                    // Handle runs synchronously, so the next poll starts only after this result is
                    // posted; commands are handled one at a time.
                    Handle(Json.ParseObject(text));
                }
            }
            return "Disconnected";
        }

        /// <summary>
        /// Error bodies may not be JSON; in that case this returns an empty dictionary instead of
        /// throwing.
        /// </summary>
        static Dictionary<string, object> SafeParse(string text) { try { return Json.ParseObject(text); } catch (Exception) { return new Dictionary<string, object>(); } }

        void Handle(Dictionary<string, object> cmd)
        {
            var id = J.Str(cmd, "id");
            var op = J.Str(cmd, "op");
            // args falls back to an empty dictionary so the executor is not handed null when a
            // command has none.
            var args = J.Obj(cmd, "args") ?? new Dictionary<string, object>();
            Commands++;
            log(">> " + id + " " + op);

            // started times both the "ms" field and the log line.
            var started = DateTime.UtcNow;
            Dictionary<string, object> result = null;
            string error = null;
            try
            {
                // A fresh IO per command carries its id and its "blobs" map; if the map is absent,
                // any Download throws ArgumentException.
                result = execute(op, args, new IO(this, id, J.Obj(cmd, "blobs")));
            }
            catch (Exception ex)
            {
                // With a UserError that has Detail, the reply carries both ok=false with this
                // error and that Detail as result.
                error = Describe(ex);
                // A refusal may carry details, which go back as the result.
                var inner = ex;
                while (inner is TargetInvocationException && inner.InnerException != null) inner = inner.InnerException;
                if (inner is UserError ue && ue.Detail != null) result = ue.Detail;
                log("!! " + id + " " + op + ": " + ex);
            }

            // The reply echoes session and id so the server can match it to the command; ms is the
            // elapsed time, truncated to whole milliseconds.
            var body = new Dictionary<string, object>
            {
                ["session"] = session, ["id"] = id,
                ["ok"] = error == null,
                ["result"] = result ?? new Dictionary<string, object>(),
                ["ms"] = (int)(DateTime.UtcNow - started).TotalMilliseconds,
            };
            // The "error" key appears only on failure.
            if (error != null) body["error"] = error;

            string payload;
            // If the result cannot be serialised, a minimal failure reply with the same session
            // and id is sent instead.
            try { payload = Json.Write(body); }
            catch (Exception ex) { payload = Json.Write(new Dictionary<string, object> { ["session"] = session, ["id"] = id, ["ok"] = false, ["error"] = "Result could not be sent: " + ex.Message }); }

            // A result that fails to arrive makes the server wait out its whole timeout, so it is worth a few tries.
            for (var attempt = 0; ; attempt++)
            {
                // Tries 0 to 2 are caught and followed by sleeps of 1, 2 and 3 s; a fourth failure
                // propagates out of Handle and Poll to Run.
                try
                {
                    using var r = http.PostAsync(server + "/mcp/sw/result", new StringContent(payload, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    log("<< " + id + " " + op + " " + (error == null ? "ok" : "error") + " in " + (DateTime.UtcNow - started).TotalSeconds.ToString("0.0") + " s (HTTP " + (int)r.StatusCode + ")");
                    // Any HTTP status counts as delivered and ends the loop; only an exception
                    // causes a retry.
                    break;
                }
                catch (Exception) when (attempt < 3) { Thread.Sleep(1000 * (attempt + 1)); }
            }
        }

        // The message a user sees when a command goes wrong.
        public static string Describe(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // A UserError's message is shown as it is; anything else gets its type name and the
            // failing method, for example "InvalidOperationException: message (in Build)".
            if (ex is UserError) return ex.Message;
            var site = ex.TargetSite != null ? " (in " + ex.TargetSite.Name + ")" : "";
            return ex.GetType().Name + ": " + ex.Message + site;
        }

        /// <summary>
        /// Gives one command access to its owning client's server, session, HTTP client and log.
        /// </summary>
        sealed class IO : ICommandIO
        {
            readonly BridgeClient c;
            readonly Dictionary<string, object> blobs;
            public string CommandId { get; }
            public IO(BridgeClient c, string id, Dictionary<string, object> blobs) { this.c = c; CommandId = id; this.blobs = blobs; }

            public void Upload(string name, byte[] data)
            {
                byte[] zipped;
                using (var ms = new MemoryStream())
                {
                    // The GZipStream is disposed before ToArray so its footer is written;
                    // leaveOpen keeps the MemoryStream readable afterwards.
                    using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(data, 0, data.Length);
                    zipped = ms.ToArray();
                }
                var content = new ByteArrayContent(zipped);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Each query value is URL-escaped, so names with spaces or '&' arrive intact.
                var url = c.server + "/mcp/sw/file?session=" + Uri.EscapeDataString(c.session)
                        + "&id=" + Uri.EscapeDataString(CommandId) + "&name=" + Uri.EscapeDataString(name);
                using (var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
                {
                    // The body is gzipped.
                    req.Headers.Add("X-OpenSketch-Gzip", "1");
                    using var r = c.http.SendAsync(req).GetAwaiter().GetResult();
                    // A rejected upload throws IOException into the executor; if the executor does
                    // not catch it, Handle reports it as the command's error.
                    if (!r.IsSuccessStatusCode) throw new IOException("Could not send " + name + " to OpenSketch: HTTP " + (int)r.StatusCode + " " + Trim(r.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
                }
                // Logs both the raw and the compressed size.
                c.log("sent " + name + " (" + data.Length + " bytes, " + zipped.Length + " gzipped)");
            }

            public byte[] Download(string blobName)
            {
                // blobs maps a blob name to a server path, which is appended to the server address
                // and fetched with the same bearer header.
                var path = J.Str(blobs, blobName);
                if (path == null) throw new ArgumentException("No file " + blobName + " came with this command.");
                using var r = c.http.GetAsync(c.server + path).GetAwaiter().GetResult();
                if (!r.IsSuccessStatusCode) throw new IOException("Could not fetch " + blobName + ": HTTP " + (int)r.StatusCode);
                return r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
    }
}
