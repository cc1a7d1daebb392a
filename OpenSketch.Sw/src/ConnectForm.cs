/*
 * Builds a fixed-layout dialog over the shared Host that edits the saved server, key and
 * auto-connect settings, starts or stops the link, and mirrors log lines and link state. Settings
 * fill the text boxes once, at construction, and are written back only when Connect is clicked,
 * just before host.Connect reads them. Log lines and state changes can be raised on other threads,
 * so both handlers post onto the form's thread with BeginInvoke, and both subscriptions are
 * removed when the form closes. ShowNear parents the form to the SOLIDWORKS main window when that
 * window's handle can be obtained.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace OpenSketch.Sw
{
    // The window the customer sees.  Same form whether SOLIDWORKS started it or you clicked
    // OpenSketch > Connect.  Connect / Disconnect / status / activity.
    public sealed class ConnectForm : Form
    {
        readonly Host host;
        readonly TextBox server = new TextBox();
        readonly TextBox key = new TextBox();
        readonly CheckBox auto = new CheckBox();
        readonly Label status = new Label();
        readonly Panel dot = new Panel();
        readonly Button connect = new Button();
        readonly Button disconnect = new Button();
        readonly ListBox activity = new ListBox();

        public ConnectForm(Host host)
        {
            this.host = host;
            Text = "OpenSketch for SOLIDWORKS";
            Font = new Font("Segoe UI", 9.0f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            // Only a host whose mode is "program" gives this dialog a taskbar button.
            ShowInTaskbar = host.Mode == "program";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 430);
            BackColor = Color.White;

            Label title = new Label { Text = "Claude builds in this SOLIDWORKS", Font = new Font("Segoe UI Semibold", 12.0f),
                                  AutoSize = true, Location = new Point(16, 14) };

            dot.SetBounds(18, 50, 10, 10);
            status.SetBounds(34, 45, 470, 34);

            Label serverLabel = new Label { Text = "OpenSketch address", AutoSize = true, Location = new Point(16, 88) };
            server.SetBounds(16, 106, 488, 24);
            Label keyLabel = new Label { Text = "SOLIDWORKS key (from the OpenSketch home page)", AutoSize = true, Location = new Point(16, 138) };
            key.SetBounds(16, 156, 400, 24);
            // Masks the key as it is typed or pasted.
            key.UseSystemPasswordChar = true;
            Button paste = new Button { Text = "Paste", Bounds = new Rectangle(424, 155, 80, 26) };
            // Clipboard access can throw, for instance while another process holds the clipboard;
            // the empty catch then leaves the key unchanged. Pasted text is trimmed of surrounding
            // whitespace.
            paste.Click += (s, e) => { try { if (Clipboard.ContainsText()) key.Text = Clipboard.GetText().Trim(); } catch { } };

            auto.Text = "Connect when SOLIDWORKS starts";
            auto.SetBounds(16, 188, 300, 22);

            connect.Text = "Connect"; connect.SetBounds(16, 218, 110, 30);
            connect.Click += (s, e) => DoConnect();
            disconnect.Text = "Disconnect"; disconnect.SetBounds(134, 218, 110, 30);
            disconnect.Click += (s, e) => host.Disconnect();
            Button copy = new Button { Text = "Copy log", Bounds = new Rectangle(310, 218, 94, 30) };
            // Copies the whole log file, or a placeholder when no file exists yet; any read or
            // clipboard failure is ignored.
            copy.Click += (s, e) => { try { Clipboard.SetText(File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : "(no log yet)"); } catch { } };
            Button folder = new Button { Text = "Log folder", Bounds = new Rectangle(410, 218, 94, 30) };
            folder.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", Log.Folder); } catch { } };

            Label activityLabel = new Label { Text = "Activity", AutoSize = true, Location = new Point(16, 258) };
            activity.SetBounds(16, 276, 488, 138);
            activity.Font = new Font("Consolas", 8.25f);
            activity.HorizontalScrollbar = true;

            Controls.AddRange(new Control[] { title, dot, status, serverLabel, server, keyLabel, key, paste,
                                              auto, connect, disconnect, copy, folder, activityLabel, activity });

            server.Text = Settings.Server;
            key.Text = Settings.Key;
            auto.Checked = Settings.AutoConnect;
            // Seeds the list with the last 60 log lines so earlier activity shows on open; later
            // lines arrive through OnLine.
            foreach (string line in Log.Last(60)) activity.Items.Add(line);
            ScrollDown();

            Log.Line += OnLine;
            host.StateChanged += OnState;
            // Log and the host outlive the form, so both handlers are dropped on close to stop
            // them calling into a closed form.
            FormClosed += (s, e) => { Log.Line -= OnLine; host.StateChanged -= OnState; };
            ShowState();
        }

        void DoConnect()
        {
            // Settings are saved first because host.Connect reads the server and key from
            // Settings, not from these text boxes.
            Settings.Server = server.Text.Trim();
            Settings.Key = key.Text.Trim();
            Settings.AutoConnect = auto.Checked;
            host.Connect();
        }

        void OnLine(string line)
        {
            // Runs on whatever thread wrote the log line, so the list is only touched inside
            // BeginInvoke on the form's thread.
            if (IsDisposed) return;
            try
            {
                // Keeps at most 300 items: adding the 301st removes the oldest first.
                BeginInvoke((MethodInvoker)(() => { activity.Items.Add(line);
                    while (activity.Items.Count > 300) activity.Items.RemoveAt(0);
                    ScrollDown(); }));
            }
            catch { }
        }

        void ScrollDown()
        {
            // Scrolls to the newest line; skipped on an empty list, where Count - 1 would be -1.
            if (activity.Items.Count > 0) activity.TopIndex = activity.Items.Count - 1;
        }

        void OnState()
        {
            if (IsDisposed) return;
            // BeginInvoke can throw if the handle goes away between the IsDisposed check and the
            // call; the update is then dropped.
            try { BeginInvoke((MethodInvoker)ShowState); } catch { }
        }

        void ShowState()
        {
            status.Text = host.State;
            // The dot's colour and the button text follow host.Connected. The button reads
            // Reconnect while connected because host.Connect disconnects first.
            dot.BackColor = host.Connected ? Color.FromArgb(0x22, 0xa0, 0x5a) : Color.FromArgb(0xc8, 0xc8, 0xc8);
            connect.Text = host.Connected ? "Reconnect" : "Connect";
        }

        // Owner is the SOLIDWORKS window so it raises.
        public void ShowNear(ISldWorks app)
        {
            // An already visible form is brought to the front instead of being shown again.
            if (Visible) { Activate(); return; }
            IWin32Window owner = null;
            try
            {
                // A null frame or a zero handle leaves owner null, and any COM failure is
                // swallowed, so the form still appears, only unowned.
                long h = ((Frame)app.Frame())?.GetHWndx64() ?? 0;
                if (h != 0) owner = new OwnerWindow(new IntPtr(h));
            }
            catch { }
            if (owner != null) Show(owner); else Show();
        }

        /// <summary>
        /// Wraps a raw window handle so WinForms accepts it as an owner.
        /// </summary>
        sealed class OwnerWindow : IWin32Window { public OwnerWindow(IntPtr h) { Handle = h; } public IntPtr Handle { get; } }
    }
}
