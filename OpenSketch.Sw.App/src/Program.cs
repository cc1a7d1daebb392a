/*
 * Entry point: the first argument picks a command-line install, uninstall or outside connect, and
 * without one the setup window opens. Any exception is shown in a message box and gives exit code
 * 1.
 */
using System;
using System.Windows.Forms;


namespace OpenSketch.Sw.App
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Lower-cased, so --INSTALL matches too; an unknown first argument opens the window.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            try
            {
                if (mode == "--install") { Console.WriteLine(Installer.Install()); return 0; }
                if (mode == "--uninstall") { Console.WriteLine(Installer.Uninstall()); return 0; }
                // Run(true) blocks in its own message loop until the host window closes; 1 means
                // no running SOLIDWORKS was found.
                if (mode == "--attach") { return Attach.Run(true) ? 0 : 1; }
                Application.Run(new MainForm());
                return 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "OpenSketch for SOLIDWORKS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
