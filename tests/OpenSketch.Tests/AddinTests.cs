using System;
using System.Linq;
using Microsoft.Win32;
using OpenSketch.Sw;
using SolidWorks.Interop.sldworks;
using SolidWorks.StandIn;
using Xunit;

// One host, one user's Settings and registration per process: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenSketch.Tests
{
    // The add-in as SOLIDWORKS runs it: loaded by the stand-in program from the per-user registration.
    public class AddinTests
    {
        /// <summary>
        /// AddIn is the braced CLSID that Loader looks up. Startup is the per-user entry
        /// LoadStartup lists. Machine is a machine-wide key that only the regasm-hook test reads.
        /// </summary>
        const string AddIn = "{" + SwAddin.ClassId + "}", Classes = @"Software\Classes\",
            Startup = @"Software\SolidWorks\AddInsStartup\" + AddIn, Machine = @"SOFTWARE\SolidWorks\Addins\" + AddIn;

        // Registers both classes as the setup program's Install does, and the start-up entry through
        // regasm's hook; the undo puts back the Settings and removes the registration.
        static Action Register(string key, bool auto)
        {
            var (server, oldKey, oldAuto) = (Settings.Server, Settings.Key, Settings.AutoConnect);
            // CodeBase and Class are the two values Loader.Create reads under InprocServer32 to
            // load the assembly and make the type.
            foreach (var t in new[] { typeof(SwAddin), typeof(Launcher) })
                using (var k = Registry.CurrentUser.CreateSubKey(Classes + @"CLSID\{" + t.GUID + @"}\InprocServer32"))
                { k.SetValue("CodeBase", t.Assembly.CodeBase); k.SetValue("Class", t.FullName); }
            // The ProgId's default value is the CLSID that Loader.CreateObject follows, which is
            // how the macro's CreateObject(Launcher.ProgIdName) reaches Launcher.
            using (var k = Registry.CurrentUser.CreateSubKey(Classes + Launcher.ProgIdName + @"\CLSID")) k.SetValue(null, "{" + Launcher.ClassId + "}");
            SwAddin.Register(typeof(SwAddin));
            // Nothing listens on port 9: a link started there keeps trying.
            (Settings.Server, Settings.Key, Settings.AutoConnect) = ("http://127.0.0.1:9", key, auto);
            // The host is stopped before the keys go, so a link a test left running ends.
            // DeleteSubKeyTree with false does not throw when a key is already gone.
            return () =>
            {
                Host.Current?.Stop();
                SwAddin.Unregister(typeof(SwAddin));
                foreach (var t in new[] { typeof(SwAddin), typeof(Launcher) }) Registry.CurrentUser.DeleteSubKeyTree(Classes + @"CLSID\{" + t.GUID + "}", false);
                Registry.CurrentUser.DeleteSubKeyTree(Classes + Launcher.ProgIdName, false);
                (Settings.Server, Settings.Key, Settings.AutoConnect) = (server, oldKey, oldAuto);
            };
        }

        [Fact]
        public void StartLoadsTheAddInWhichConnectsOnlyWhenAutoConnectAndAKeyAreSaved()
        {
            var undo = Register("oss_test", false);
            try
            {
                var app = new SldWorks();
                var loader = new Loader(app);
                Assert.EndsWith(" loaded", loader.LoadStartup());
                // Three items for each document type from 0 to 3, in that order, twelve in all.
                // The macro test counts the same twelve.
                Assert.Equal(new[] { 0, 1, 2, 3 }.SelectMany(t => new[] { (t, "Connect to Claude@OpenSketch", "OsConnect"),
                    (t, "Disconnect@OpenSketch", "OsDisconnect"), (t, "OpenSketch window...@OpenSketch", "OsWindow") }),
                    app.MenuItems.Select(i => (i.DocType, i.Text, i.Callback)));
                Assert.Same(app, Host.Current.App);
                // With AutoConnect false the host exists and is bound to this SldWorks, but it
                // does not start the link, even with a key saved.
                Assert.False(Host.Current.Running);

                // DisconnectFromSW: the menus go and the host stops.
                loader.Unload();
                Assert.Empty(app.MenuItems);
                Assert.Null(Host.Current);

                // Loading again works because Unload clears Loader.Loaded, so Connect creates and
                // connects a new add-in instance.
                Settings.AutoConnect = true;
                loader.LoadStartup();
                Assert.True(Host.Current.Running);
                loader.Unload();
                Assert.Null(Host.Current);
            }
            finally { undo(); }
        }

        [Fact]
        public void MenuCallbacks()
        {
            var undo = Register("", false);
            try
            {
                var app = new SldWorks();
                var loader = new Loader(app);
                loader.LoadStartup();
                // Click takes the first item whose text starts with the given words, which is the
                // copy for document type 0. It calls that item's callback by name on the callback
                // object, or its enable method when enable is true.
                object Click(string text, bool enable = false) { var i = app.MenuItems.First(m => m.Text.StartsWith(text)); return loader.Call(enable ? i.Enable : i.Callback); }

                // Without an oss_ key Connect only opens the window, where a key can be entered.
                Click("Connect");
                Assert.True(Host.Current.Window.Visible);
                Assert.False(Host.Current.Running);
                Settings.Key = "oss_test";
                Click("Connect");
                Assert.True(Host.Current.Running);
                Click("Disconnect");
                Assert.False(Host.Current.Running);
                Host.Current.Window.Close();
                Click("OpenSketch window");
                Assert.True(Host.Current.Window.Visible);
                // MainWindow treats any nonzero answer from an enable method as enabled.
                Assert.Equal(1, Click("Disconnect", true));
            }
            finally { undo(); }
        }

        [Fact]
        public void TheMacroLoadsTheAddInReusesItsHostAndReturnsTheState()
        {
            // AutoConnect is on but the key is empty, so the macro loads the add-in and shows the
            // window without connecting.
            var undo = Register("", true);
            try
            {
                var app = new SldWorks();
                var loader = new Loader(app);
                Assert.Equal("Not connected", loader.RunMacro());
                Assert.Equal(12, app.MenuItems.Count);
                var host = Host.Current;
                Assert.Equal("add-in", host.Mode);
                Assert.True(host.Window.Visible);

                Settings.Key = "oss_test";
                // Connect returns at once for an add-in already in Loaded, so this second launcher
                // reuses the loaded add-in's host and Start answers with that host's state.
                dynamic launcher = Loader.CreateObject(Launcher.ProgIdName);
                Assert.Equal(host.State, launcher.Start(app));
                Assert.Same(host, Host.Current);
                Assert.True(host.Running);
                Assert.Equal(host.State, launcher.Status());
                Assert.Equal("1.0.0", launcher.Version());
                loader.Unload();
                Assert.Equal("Not started", launcher.Status());

                // A SOLIDWORKS that cannot load the add-in: the launcher goes on with a host of its own.
                launcher.Start(new SldWorks());
                // No Loader was built around this SldWorks, so its AddInLoader was never set to
                // LoadAddIn. The launcher therefore falls back to a host of its own.
                Assert.Equal("macro", Host.Current.Mode);
                // Another SOLIDWORKS, say after a restart: the host is for it, not the old one.
                var restarted = new SldWorks();
                launcher.Start(restarted);
                Assert.Same(restarted, Host.Current.App);
            }
            finally { undo(); }
        }

        [Fact]
        public void RegasmHooksWriteTheAddInKeysAndUnregisterRemovesThem()
        {
            SwAddin.Register(typeof(SwAddin));
            try
            {
                // Register writes the per-user start-up value 1, which LoadStartup requires, and
                // also this machine-wide entry.
                using (var k = Registry.CurrentUser.OpenSubKey(Startup)) Assert.Equal(1, k.GetValue(null));
                using (var k = Registry.LocalMachine.OpenSubKey(Machine)) Assert.Equal((0, "OpenSketch"), (k.GetValue(null), k.GetValue("Title")));
            }
            finally { SwAddin.Unregister(typeof(SwAddin)); }
            // Unregister runs a second time after the one in finally. The test expects that call
            // not to throw and both keys to stay absent.
            SwAddin.Unregister(typeof(SwAddin));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Startup));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Machine));
        }
    }
}
