/*
 * Drives BridgeClient end to end against a scripted HTTP handler: each test queues status-and-body
 * replies, runs the client on the test thread until it stops or the script is used up, then checks
 * the recorded request paths, headers and bodies and the client's State text. The tests cover
 * hello, poll and result posting, refusals that stop the client, blob download and gzip upload,
 * and input refused before any request. Later tests change the saved settings in the current
 * user's registry and the log file. The last one runs the connect window against a real local
 * HttpListener while pumping messages on the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenSketch.Sw;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace OpenSketch.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// Hi is the hello reply: session s1 and a requested wait of 90, which the poll test shows
        /// sent as 55.
        /// </summary>
        const string Url = "http://link.test", Hi = "{\"session\":\"s1\",\"wait\":90}";

        // Answers each request with the next scripted reply and records it; when the script runs out it stops the client.
        sealed class Fake : HttpMessageHandler
        {
            /// <summary>
            /// Every request in arrival order, with its body read out in full, so a test can
            /// inspect what was posted after the client has finished.
            /// </summary>
            public readonly List<(HttpRequestMessage Req, byte[] Body)> Seen = new List<(HttpRequestMessage, byte[])>();
            public readonly Queue<(int, string)> Script;
            /// <summary>
            /// The client's Run gets this token, so running past the script is how each test's run
            /// ends.
            /// </summary>
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();
            public Fake((int, string)[] script) { Script = new Queue<(int, string)>(script); }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
            {
                // Recorded before the script check, so even the request that ends the run appears
                // in Seen; counting Seen proves the client made no extra call.
                Seen.Add((r, r.Content == null ? null : await r.Content.ReadAsByteArrayAsync()));
                // The 204 reads like an empty poll, but it is the cancelled token that stops the
                // client.
                if (Script.Count == 0) { Stop.Cancel(); return new HttpResponseMessage(HttpStatusCode.NoContent); }
                var (code, body) = Script.Dequeue();
                return new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body) };
            }

            /// <summary>
            /// Path and query only, so the base address, with or without a trailing slash, drops
            /// out of the comparisons.
            /// </summary>
            public string[] Paths => Seen.Select(s => s.Req.RequestUri.PathAndQuery).ToArray();
            /// <summary>
            /// Bodies of the posts to /mcp/sw/result, parsed as JSON, in the order they were sent.
            /// </summary>
            public Dictionary<string, object>[] Results => Seen.Where(s => s.Req.RequestUri.AbsolutePath == "/mcp/sw/result")
                .Select(s => Json.ParseObject(Encoding.UTF8.GetString(s.Body))).ToArray();
        }

        /// <summary>
        /// The hello payload carries version 1.0.0. Run returns only when the client stops itself
        /// or the script runs out. exec may be null where no command arrives.
        /// </summary>
        static (BridgeClient, Fake) Run(string server, string key, BridgeClient.Executor exec, params (int, string)[] script)
        {
            var f = new Fake(script);
            var c = new BridgeClient(server, key, J.O("version", "1.0.0"), exec, null, f);
            c.Run(f.Stop.Token);
            return (c, f);
        }

        [Fact]
        public void HelloRefusedWith401Or404Stops()
        {
            // A 401 stops the client at once and shows the server's detail as its State.
            var (c, f) = Run(Url, "oss_k", null, (401, "{\"detail\":\"This key was revoked.\"}"));
            Assert.Equal("This key was revoked.", c.State);
            Assert.Equal("Bearer oss_k", f.Seen.Single().Req.Headers.Authorization.ToString());
            Assert.Equal("1.0.0", J.Str(Json.ParseObject(Encoding.UTF8.GetString(f.Seen[0].Body)), "version"));
            (c, f) = Run(Url, "oss_k", null, (404, "Not Found"));
            // A 404 body is not JSON, so the client shows its own message; Assert.Single proves
            // there was no second attempt.
            Assert.StartsWith("This server has no SOLIDWORKS link.", c.State);
            Assert.Single(f.Seen);
            Assert.False(c.Connected);
        }

        [Fact]
        public void PollAsksAgainOn204AndSaysHelloAgainWhenTheServerRestarted()
        {
            // Url plus a slash gives the same paths, so the slash is not doubled. The wait of 90
            // from Hi is sent as 55 and the 2 from the second hello as 5.
            var (c, f) = Run(Url + "/", "oss_k", null, (200, Hi), (204, ""), (409, "{\"reason\":\"restarted\"}"),
                             (200, "{\"session\":\"s2\",\"wait\":2}"), (409, "{\"error\":\"Another SOLIDWORKS took over.\"}"));
            // Trace: hello gives s1; the 204 repeats the same poll; the 409 with reason restarted
            // sends a new hello, which gives s2; the 409 with an error ends the run with that
            // text, and five paths for five replies show no further request.
            Assert.Equal(new[] { "/mcp/sw/hello", "/mcp/sw/next?session=s1&wait=55", "/mcp/sw/next?session=s1&wait=55",
                                 "/mcp/sw/hello", "/mcp/sw/next?session=s2&wait=5" }, f.Paths);
            Assert.Equal("Another SOLIDWORKS took over.", c.State);
            // A 401 during the poll stops too, with the server's detail.
            (c, f) = Run(Url, "oss_k", null, (200, Hi), (401, "{\"detail\":\"A new key was made.\"}"));
            Assert.Equal("A new key was made.", c.State);
            // Just the hello and the refused poll.
            Assert.Equal(2, f.Seen.Count);
        }

        [Fact]
        public void ResultsAndUserErrorsArePosted()
        {
            // The executor answers ping with pong set to the x argument and throws a UserError
            // with a detail for any other op. Replies: hello, command 1, the reply to its result
            // post, command 2, the reply to its result post; the next poll runs past the script.
            var (c, f) = Run(Url, "oss_k", (op, a, io) => op == "ping" ? J.O("pong", J.Str(a, "x")) : throw new UserError("Pick a face first.", J.O("faces", 0)),
                             (200, Hi), (200, "{\"id\":\"1\",\"op\":\"ping\",\"args\":{\"x\":\"y\"}}"), (200, "{}"),
                             (200, "{\"id\":\"2\",\"op\":\"fillet\"}"), (200, "{}"));
            var r = f.Results;
            Assert.Equal(2, c.Commands);
            // A result post carries the session from hello, the command id, ok, and the executor's
            // return value under result.
            Assert.Equal(new object[] { "s1", "1", true, "y" }, new[] { r[0]["session"], r[0]["id"], r[0]["ok"], J.Str(J.Obj(r[0], "result"), "pong") });
            // A UserError posts ok false, its message as error and its detail as result; J.Int's
            // default of -1 would show if the detail were lost.
            Assert.Equal(new object[] { "2", false, "Pick a face first.", 0 }, new[] { r[1]["id"], r[1]["ok"], r[1]["error"], J.Int(J.Obj(r[1], "result"), "faces", -1) });
        }

        [Fact]
        public void UploadGzipsAndDownloadFetchesOnlyTheNamedBlobs()
        {
            // The executor downloads the blob named file, uploads it as part.step, then asks for
            // other, which the command did not list. Replies: hello, the import command, the blob
            // body, the upload reply and the result reply.
            var (c, f) = Run(Url, "oss_k", (op, a, io) => { io.Upload("part.step", io.Download("file")); return J.O("x", io.Download("other")); },
                             (200, Hi), (200, "{\"id\":\"7\",\"op\":\"import\",\"blobs\":{\"file\":\"/blobs/ab\"}}"),
                             (200, "STEP-DATA"), (200, "{}"), (200, "{}"));
            // Requests three and four: the blob is fetched at the path the command gave, then the
            // upload posts to the file endpoint with session, id and name.
            Assert.Equal(new[] { "/blobs/ab", "/mcp/sw/file?session=s1&id=7&name=part.step" }, f.Paths.Skip(2).Take(2));
            // The blob fetch sends the same bearer key as the link calls.
            Assert.Equal("Bearer oss_k", f.Seen[2].Req.Headers.Authorization.ToString());
            var up = f.Seen[3];
            // The upload is marked as gzipped and its body decompresses to exactly the downloaded
            // text.
            Assert.Equal("1", up.Req.Headers.GetValues("X-OpenSketch-Gzip").Single());
            using (var gz = new StreamReader(new GZipStream(new MemoryStream(up.Body), CompressionMode.Decompress)))
                Assert.Equal("STEP-DATA", gz.ReadToEnd());
            // An exception other than UserError is posted with its type name in front of its
            // message.
            Assert.StartsWith("ArgumentException: No file other came with this command.", (string)f.Results.Single()["error"]);
        }

        [Fact]
        public void BadAddressOrKeyIsRefusedBeforeAnyRequest()
        {
            // An address with no scheme is refused with a State message, and the handler sees no
            // request.
            var (c, f) = Run("127.0.0.1:8000", "oss_k", null);
            Assert.Equal("The server address must start with https://", c.State);
            Assert.Empty(f.Seen);
            (c, f) = Run(Url, "sk-123", null);
            // A key without the oss_ prefix is refused the same way.
            Assert.StartsWith("The key must start with oss_", c.State);
            Assert.Empty(f.Seen);
        }

        const string SettingsPath = @"Software\OpenSketch\SolidWorks";

        // Puts back the user's saved settings after a test changed them.
        static Action KeepSettings()
        {
            // Each value is saved with its kind, so the restore writes binary, string and number
            // values back unchanged.
            var old = new Dictionary<string, (object, RegistryValueKind)>();
            using (var k = Registry.CurrentUser.CreateSubKey(SettingsPath))
                foreach (var n in k.GetValueNames()) old[n] = (k.GetValue(n), k.GetValueKind(n));
            return () =>
            {
                using var k = Registry.CurrentUser.CreateSubKey(SettingsPath);
                // Values the test added are deleted first, then every saved value is rewritten;
                // the key itself stays even if it did not exist before.
                foreach (var n in k.GetValueNames()) if (!old.ContainsKey(n)) k.DeleteValue(n);
                foreach (var o in old) k.SetValue(o.Key, o.Value.Item1, o.Value.Item2);
            };
        }

        [Fact]
        public void SettingsKeepTheKeySealed()
        {
            var restore = KeepSettings();
            try
            {
                // Padded on purpose: the stored key is trimmed.
                Settings.Key = " oss_secret ";
                using (var k = Registry.CurrentUser.OpenSubKey(SettingsPath))
                    Assert.DoesNotContain("oss_secret", Encoding.UTF8.GetString((byte[])k.GetValue("Key")));
                Assert.Equal("oss_secret", Settings.Key);
                // A blank key reads back as an empty string.
                Settings.Key = " ";
                Assert.Equal("", Settings.Key);
            }
            finally { restore(); }
        }

        [Fact]
        public void TheLogRollsOverPastTwoMillionBytesAndKeepsTheLastLines()
        {
            // One byte over two million, so the next Write must roll the file over.
            File.WriteAllText(Log.FilePath, new string('x', 2_000_001));
            Log.Write("after the roll-over");
            // The whole old file moves to log.old.txt with its size unchanged.
            Assert.Equal(2_000_001, new FileInfo(Path.Combine(Log.Folder, "log.old.txt")).Length);
            Assert.EndsWith("after the roll-over", File.ReadAllText(Log.FilePath).TrimEnd());
            // The last line Log.Last returns equals the whole new file, so the new file holds only
            // the line written after the roll-over.
            Assert.Equal(Log.Last(2).Last(), File.ReadAllText(Log.FilePath).TrimEnd());
        }

        /// <summary>
        /// Reads a private instance field by name, here the window's controls; a wrong name fails
        /// with a null reference.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        [Fact]
        public void WindowConnectSavesTheSettingsAndRunsTheLinksCommands()
        {
            var restore = KeepSettings();
            // Port 0 lets the system pick a free port; the listener is stopped at once so
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url + "/");
            server.Start();
            string auth = null, result = null;
            var done = new ManualResetEventSlim();
            // A link server that sends one ping.
            new Thread(() =>
            {
                try
                {
                    for (var sent = false; ;)
                    {
                        // GetContext throws once server.Stop runs in finally, which ends this
                        // thread through the empty catch.
                        var x = server.GetContext();
                        string path = x.Request.Url.AbsolutePath, reply = null;
                        if (path == "/mcp/sw/hello") { auth = x.Request.Headers["Authorization"]; reply = "{\"session\":\"w\",\"wait\":5}"; }
                        else if (path == "/mcp/sw/result") { result = new StreamReader(x.Request.InputStream).ReadToEnd(); reply = "{}"; done.Set(); }
                        else if (!sent) { sent = true; reply = "{\"id\":\"1\",\"op\":\"ping\"}"; }
                        else Thread.Sleep(100);
                        // Requests left without a reply, every poll after the ping, get 204 after
                        // a 100 ms pause, so the client keeps polling with no second command.
                        x.Response.StatusCode = reply == null ? 204 : 200;
                        if (reply != null) { var b = Encoding.UTF8.GetBytes(reply); x.Response.OutputStream.Write(b, 0, b.Length); }
                        x.Response.Close();
                    }
                }
                catch (Exception) { }   // stopped
            }) { IsBackground = true }.Start();
            // A marker line logged before the window opens, which the window's activity list must
            // already show.
            Log.Write("before the window");
            var host = Host.Start(new SldWorks(), "program");
            try
            {
                var form = new ConnectForm(host);
                // Log.Last(60) finds the full log line ending with the marker, and the list must
                // hold that exact text.
                Assert.Contains(Log.Last(60).Last(l => l.EndsWith("before the window")), ((ListBox)Field(form, "activity")).Items.Cast<string>());
                ((TextBox)Field(form, "server")).Text = " " + url + " ";
                ((TextBox)Field(form, "key")).Text = "oss_window ";
                ((CheckBox)Field(form, "auto")).Checked = false;
                // The server and key above were padded with spaces, and auto-connect was cleared,
                // to check what Connect saves.
                form.Show();
                ((Button)Field(form, "connect")).PerformClick();
                // The command runs on this thread, as on SOLIDWORKS's, so its messages are pumped here.
                for (var t = DateTime.Now; !done.IsSet && DateTime.Now - t < TimeSpan.FromSeconds(20); Thread.Sleep(10)) Application.DoEvents();
                // One more pass lets the window apply updates queued after the result was posted.
                Application.DoEvents();
                // Connect saved the trimmed address and key and the unchecked auto-connect box.
                Assert.Equal((url, "oss_window", false), (Settings.Server, Settings.Key, Settings.AutoConnect));
                Assert.Equal("Bearer oss_window", auth);
                // The result body holds what the ping command returned: pong true.
                Assert.Equal(true, J.Obj(Json.ParseObject(result), "result")["pong"]);
                Assert.Equal(("Connected to " + url, "Reconnect"), (((Label)Field(form, "status")).Text, ((Button)Field(form, "connect")).Text));
            }
            finally { host.Stop(); server.Stop(); restore(); }
        }
    }
}
