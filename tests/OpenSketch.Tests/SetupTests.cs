/*
 * Runs the setup executable under mono as a user would, with --uninstall and --install, and checks
 * its exit code, its report on standard output, the registry values it writes under the current
 * user's 64-bit view, the macro file it writes, and the status line of the app's main window. The
 * library named in LD_PRELOAD comes from the stubs folder of the solution root, which is found by
 * walking up from the test output folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OpenSketch.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// Folder of the test assembly, taken from its code base URI; OpenSketchSW.exe and
        /// OpenSketch.Sw.dll are looked for here.
        /// </summary>
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath);
        static readonly Assembly App = Assembly.Load("OpenSketchSW");

        /// <summary>
        /// Walks up from Bin until a folder holding OpenSketchSw.slnx turns up.
        /// </summary>
        static string Root()
        {
            var d = Bin;
            while (!File.Exists(Path.Combine(d, "OpenSketchSw.slnx"))) d = Path.GetDirectoryName(d);
            return d;
        }

        // Starts the setup program as a user does, with the kernel32 stand-in preloaded (.ci/run builds it).
        static (int, string) Setup(string arg)
        {
            var s = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "OpenSketchSW.exe") + "\" " + arg) { UseShellExecute = false, RedirectStandardOutput = true };
            s.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root(), "stubs", "kernel32", "libkernel32.so");
            using var p = Process.Start(s);
            // Output is read while the process runs, so a full pipe cannot hold the process up and
            // use up the timeout.
            var output = p.StandardOutput.ReadToEndAsync();
            // A failure shows a message box that would wait forever.
            if (!p.WaitForExit(60000)) { p.Kill(); return (-1, "timed out"); }
            return (p.ExitCode, output.Result);
        }

        static string StatusLine()
        {
            // The true argument allows a non-public constructor; the text comes from the private
            // label field named state.
            using var form = (Form)Activator.CreateInstance(App.GetType("OpenSketch.Sw.App.MainForm"), true);
            return ((Label)form.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
        }

        static object Key(string path)
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(path);
            // CodeBase for the class registration key, the default value for the startup key; null
            // when the key is absent.
            return k?.GetValue("CodeBase") ?? k?.GetValue(null);
        }

        const string Clsid = @"Software\Classes\CLSID\{ed25919a-7e4a-4a08-a2db-4c69ae22b1ea}\InprocServer32",
                     Startup = @"Software\SolidWorks\AddInsStartup\{275256ff-b73a-4e4f-9ea8-842b6626d471}";

        [Fact]
        public void InstallAndRemoveAsTheUserRunsThem()
        {
            var macro = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "OpenSketch", "OpenSketch.swb");
            var zone = Path.Combine(Bin, "OpenSketch.Sw.dll:Zone.Identifier");
            // Uninstall first so the test starts from a known state.
            Assert.Equal(0, Setup("--uninstall").Item1);
            Assert.Equal("Not installed yet.", StatusLine());
            // Marks the add-in library as Windows marks a downloaded file; install must remove
            // that mark.
            File.WriteAllText(zone, "[ZoneTransfer]\r\nZoneId=3\r\n");

            var (code, report) = Setup("--install");
            Assert.Equal(0, code);
            Assert.StartsWith("Installed for " + Environment.UserName + ".", report);
            Assert.False(File.Exists(zone));
            // The class registration points at the library in this folder as a file URI.
            Assert.Equal(new Uri(Path.Combine(Bin, "OpenSketch.Sw.dll")).AbsoluteUri, Key(Clsid));
            // The startup key's default value is the number 1.
            Assert.Equal(1, Key(Startup));
            Assert.Equal(App.GetType("OpenSketch.Sw.App.Installer").GetField("MacroText").GetValue(null), File.ReadAllText(macro));
            Assert.Equal("Installed for " + Environment.UserName + " from this folder.", StatusLine());

            (code, report) = Setup("--uninstall");
            Assert.Equal(0, code);
            Assert.StartsWith("Removed for " + Environment.UserName + ".", report);
            Assert.Null(Key(Clsid));
            Assert.Null(Key(Startup));
            Assert.Equal("Not installed yet.", StatusLine());
        }
    }
}
