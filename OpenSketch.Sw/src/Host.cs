/*
 * Holds the single link between one SOLIDWORKS instance and the OpenSketch server, reachable
 * through Host.Current from the add-in, the launcher and the window. Start creates or reuses the
 * host. Connect builds a BridgeClient with a capability description and runs it on a background
 * thread, and Disconnect cancels that thread. Commands arriving on the link thread go through
 * RunOnSolidWorks, which runs them one at a time and synchronously on the thread that created the
 * host, then rethrows any failure to the link. StateChanged fires after each connect, after each
 * disconnect and after each client state change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Json = OpenSketch.Sw.Core.Json;
using SolidWorks.Interop.sldworks;
using static OpenSketch.Sw.Core.J;

namespace OpenSketch.Sw
{
    // One SOLIDWORKS link per process; state shared across the add-in, window and both entry points.
    public sealed class Host
    {
        public readonly ISldWorks App;
        public readonly string Mode;
        public static Host Current { get; private set; }
        public string State { get { return client == null ? "Not connected" : client.State; } }
        public bool Connected { get { return client != null && client.Connected; } }
        public bool Running { get { return cts != null; } }

        public event Action StateChanged;

        public static string Version
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.ToString(3);
            }
        }

        static string SafeLocation()
        {
            // Returns null when the location can't be read, so logging and the capability
            // dictionary still work.
            try { return Assembly.GetExecutingAssembly().Location; }
            catch { return null; }
        }

        // Created on the SOLIDWORKS thread; calls from the link thread are marshalled through it.
        readonly Control marshal;
        readonly Commands commands;

        Host(ISldWorks app, string mode)
        {
            App = app;
            Mode = mode;
            marshal = new Control();
            marshal.CreateControl();
            // Reading Handle creates the window handle now, on the constructing thread. Without a
            // handle, InvokeRequired reports false and commands would run on the link thread.
            _ = marshal.Handle;
            commands = new Commands(app);
        }

        /// <summary>
        /// Static, so link-thread commands are serialised even across host replacement.
        /// </summary>
        static readonly SemaphoreSlim One = new SemaphoreSlim(1, 1);

        public static Host Start(ISldWorks app, string mode)
        {
            if (Current != null)
            {
                // A host for the same SOLIDWORKS is reused; another SOLIDWORKS stops the old one
                // first, keeping one link per process.
                if (ReferenceEquals(Current.App, app)) return Current;
                // A different SOLIDWORKS object stops the old host and closes its window before
                // the new host is created.
                Current.Stop();
            }
            Current = new Host(app, mode);
            Log.Write("OpenSketch for SOLIDWORKS " + Version + " started as " + mode + " from " + SafeLocation()
                      + "; SOLIDWORKS " + SafeRevision(app));
            return Current;
        }

        public static string SafeRevision(ISldWorks app)
        {
            try { return app.RevisionNumber(); } catch { return "?"; }
        }


        // Link thread can't call SOLIDWORKS directly — marshal onto its message-loop thread (the ISwAddin one).
        public void Connect()
        {
            // Disconnects first so each host has at most one active link thread.
            Disconnect();
            string server = Settings.Server, key = Settings.Key;
            // Describes this client to the BridgeClient: mode, add-in and SOLIDWORKS versions,
            // machine and user names, protocol number and assembly path.
            var capability = new Dictionary<string, object>
            {
                ["client"] = Mode,
                ["version"] = Version,
                ["sw_version"] = SafeRevision(App),
                ["machine"] = Environment.MachineName,
                ["user"] = Environment.UserName,
                ["protocol"] = 1,
                ["path"] = SafeLocation()
            };
            client = new Core.BridgeClient(server, key, capability, RunOnSolidWorks, Log.Write, null);
            client.StateChanged += (s, c) => Changed();
            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            // The thread captures its own client and token in locals, so it still has them after
            // Disconnect nulls the fields.
            Core.BridgeClient link = client;
            thread = new Thread(delegate()
            {
                try { link.Run(token); } catch (Exception ex) { Log.Write("link thread ended: " + ex); }
            }) { IsBackground = true, Name = "OpenSketch link" };
            thread.Start();
            Changed();
        }

        public void Disconnect()
        {
            // Repeated calls are harmless, because nothing happens once cts is null.
            if (cts == null) return;
            cts.Cancel();
            cts = null;
            // Returns without waiting for the link thread; the cancelled token is the only stop
            // signal it gets.
            client = null;
            thread = null;
            Changed();
        }

        public void Stop()
        {
            Disconnect();
            try { if (form != null && !form.IsDisposed) form.Close(); } catch { }
            // Clears Current only if it still refers to this host, so a newer host is never
            // dropped.
            if (ReferenceEquals(Current, this)) Current = null;
        }

        void Changed()
        {
            // Subscriber exceptions are swallowed so a failing UI handler can't break Connect or
            // Disconnect.
            try { StateChanged?.Invoke(); } catch { }
        }

        // --------------------------------------------------- marshalling onto the SOLIDWORKS thread

        Core.BridgeClient client;
        Thread thread;
        CancellationTokenSource cts;
        ConnectForm form;

        Dictionary<string, object> RunOnSolidWorks(string op, Dictionary<string, object> args, Core.ICommandIO io)
        {
            // When already on the SOLIDWORKS thread, the command runs directly and skips the
            // semaphore.
            if (!marshal.InvokeRequired) return RunHere(op, args, io);
            // Lets only one link-thread call at a time wait on Invoke.
            One.Wait();
            try { return RunHere(op, args, io); }
            finally { One.Release(); }
        }

        Dictionary<string, object> RunHere(string op, Dictionary<string, object> args, Core.ICommandIO io)
        {
            Dictionary<string, object> result = null;
            Exception error = null;
            var work = (MethodInvoker)(() =>
            {
                try { result = commands.Run(op, args, io); }
                catch (Exception ex) { error = ex; }
            });
            // Invoke blocks until the work has run, so result and error are set before they are
            // read below.
            if (marshal.InvokeRequired) marshal.Invoke(work);
            else work();
            // Rethrows on the calling thread and keeps the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public Form Window { get { return form; } }

        public void ShowWindow()
        {
            // A closed form is disposed, so a new one is built in its place.
            if (form == null || form.IsDisposed) form = new ConnectForm(this);
            form.ShowNear(App);
        }
    }
}
