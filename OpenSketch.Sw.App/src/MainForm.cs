/*
 * Shows the setup window with buttons to install or remove the per-user registration, copy the
 * macro text to the clipboard, or connect to an already running SOLIDWORKS from outside. Each
 * button runs its work through Do, which shows any exception in a message box and then refreshes
 * the status label through ShowState. ShowState rewrites that shared label only while it is empty
 * or still shows an install status, so the copy and connect messages stay visible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OpenSketch.Sw.App
{
    internal sealed class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Bottom status line, written by the copy and connect handlers and by ShowState.
        /// </summary>
        private readonly Label state;

        public MainForm()
        {
            this.Text = "OpenSketch for SOLIDWORKS " + Host.Version;
            this.Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(520, 330);
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;

            var title = new Label { Text = "Claude builds in SOLIDWORKS", Font = new Font("Segoe UI Semibold", 12), AutoSize = true, Location = new Point(16, 14) };

            var install = new Label { Text = "1. Install for me: sets up the add-in and the launcher macro for this Windows user (no admin rights).", Location = new Point(16, 50), Size = new Size(488, 34) };
            var installButton = new Button { Text = "Install for me", Bounds = new Rectangle(16, 86, 140, 30) };
            var uninstallButton = new Button { Text = "Remove", Bounds = new Rectangle(164, 86, 90, 30) };

            var use = new Label { Text = "2. In SOLIDWORKS: OpenSketch > Connect to Claude (the add-in), or Tools > Macro > Run > Documents\\OpenSketch\\OpenSketch.swb. Paste your key from the OpenSketch home page.", Location = new Point(16, 128), Size = new Size(488, 50) };
            var copyButton = new Button { Text = "Copy the macro text", Bounds = new Rectangle(16, 180, 160, 30) };

            var external = new Label { Text = "3. If neither shows up (IT locked SOLIDWORKS down), connect from this program instead: it drives the open SOLIDWORKS from outside.", Location = new Point(16, 222), Size = new Size(488, 34) };
            var attachButton = new Button { Text = "Connect to the open SOLIDWORKS", Bounds = new Rectangle(16, 258, 230, 30) };

            state = new Label { Location = new Point(16, 296), Size = new Size(488, 24), ForeColor = Color.DimGray };

            Controls.AddRange(new Control[] { title, install, installButton, uninstallButton, use, copyButton, external, attachButton, state });

            // Installer.Install returns the message text; the box shows only if Install did not
            // throw, otherwise Do reports the exception.
            installButton.Click += (s, e) => Do(() => MessageBox.Show(Installer.Install(), "Installed", MessageBoxButtons.OK, MessageBoxIcon.Information));
            uninstallButton.Click += (s, e) => Do(() => MessageBox.Show(Installer.Uninstall(), "Removed"));
            copyButton.Click += (s, e) => Do(() =>
            {
                Clipboard.SetText(Installer.MacroText);
                state.Text = "Copied. In SOLIDWORKS: Tools > Macro > New, save it, paste over everything, then Run.";
            });
            attachButton.Click += (s, e) => Do(() =>
            {
                // Run(false) leaves the host window on this form's message loop and does not stop
                // the host, so the link lasts while this program stays open. When no SOLIDWORKS is
                // running, Run shows its own message and returns false, and the label is left as
                // it was.
                if (Attach.Run(false)) state.Text = "Connected from outside SOLIDWORKS. Keep this program open while Claude works.";
            });
            // state.Text starts empty, so this sets the first install status.
            ShowState();
        }

        /// <summary>
        /// ShowState runs whether the action succeeded or threw, so the install status follows each
        /// click.
        /// </summary>
        private void Do(Action a)
        {
            try { a(); } catch (Exception exception) { MessageBox.Show(exception.Message, "OpenSketch for SOLIDWORKS", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            ShowState();
        }
        private void ShowState()
        {
            // The copy and connect texts start with neither prefix, so once either is shown it is
            // not replaced.
            if (string.IsNullOrEmpty(state.Text) || state.Text.StartsWith("Installed") || state.Text.StartsWith("Not installed"))
            {
                state.Text = Installer.Installed ? "Installed for " + Environment.UserName + " from this folder." : "Not installed yet.";
            }
        }
    }
}
