/*
 * Implements the SOLIDWORKS add-in entry. On load it registers itself for callbacks, adds three
 * OpenSketch menu items for each listed document type and starts the shared host. It connects at
 * once when auto-connect is on and a key with the "oss_" prefix is stored. Menu clicks arrive at
 * the callback methods named in AddMenuItem5, which start a host if none exists. On unload it
 * removes the same items, stops the host and forces a garbage collection, while the static COM
 * register functions write and delete the add-in's registry keys.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace OpenSketch.Sw
{
    // The add-in.  Loads when SOLIDWORKS starts and lives as long as SOLIDWORKS does.
    // Adds an OpenSketch menu with Connect, Disconnect and the OpenSketch window.
    [ComVisible(true)]
    [Guid("275256ff-b73a-4e4f-9ea8-842b6626d471")]
    [ProgId("OpenSketch.Sw.SwAddin")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class SwAddin : ISwAddin
    {
        public const string ClassId = "275256ff-b73a-4e4f-9ea8-842b6626d471";
        public const string ProgIdName = "OpenSketch.Sw.SwAddin";
        public const string Title = "OpenSketch";
        public const string Description = "Claude builds parts and assemblies in SOLIDWORKS (OpenSketch link)";
        /// <summary>
        /// Menu items are added and later removed once for each value in this array.
        /// </summary>
        static readonly int[] DocTypes = { 0, 1, 2, 3 };
        SolidWorks.Interop.sldworks.ISldWorks App;
        int Cookie;

        // ------------------------------------------------------------- ISwAddin

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                App = (SolidWorks.Interop.sldworks.ISldWorks)ThisSW;
                this.Cookie = Cookie;
                // Makes SOLIDWORKS call the methods named as strings in AddMenuItem5 on this
                // object.
                App.SetAddinCallbackInfo2(0, this, Cookie);
                foreach (int type in DocTypes)
                {
                    // These captions must match the RemoveMenu strings in DisconnectFromSW, or the
                    // items remain after unload.
                    App.AddMenuItem5(type, Cookie, "Connect to Claude@OpenSketch", -1,
                        "OsConnect", "OsEnable", "Connect this SOLIDWORKS to Claude through OpenSketch", null);
                    App.AddMenuItem5(type, Cookie, "Disconnect@OpenSketch", -1,
                        "OsDisconnect", "OsEnable", "Stop the link to Claude", null);
                    App.AddMenuItem5(type, Cookie, "OpenSketch window...@OpenSketch", -1,
                        "OsWindow", "OsEnable", "Address, key, status and activity", null);
                }
                Host host = Host.Start(App, "add-in");
                // A link that is already running is left alone rather than restarted.
                if (Settings.AutoConnect && Settings.Key.StartsWith("oss_") && !host.Running)
                    host.Connect();
                return true;
            }
            catch (Exception ex) { Log.Write("add-in start failed: " + ex); return false; }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                foreach (int type in DocTypes)
                {
                    App?.RemoveMenu(type, "Connect to Claude@OpenSketch", "");
                    App?.RemoveMenu(type, "Disconnect@OpenSketch", "");
                    App?.RemoveMenu(type, "OpenSketch window...@OpenSketch", "");
                }
                Host.Current?.Stop();
            }
            catch (Exception ex) { Log.Write("add-in stop: " + ex.Message); }
            App = null;
            // Dropping App and forcing a collection lets finalizers for released COM references
            // run before unloading completes.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // ------------------------------------------------------------ callbacks named in AddMenuItem5

        public void OsConnect()
        {
            Host host = Host.Current ?? Host.Start(App, "add-in");
            // Without a key that has the "oss_" prefix, it only opens the window so the user can
            // enter a key.
            if (!Settings.Key.StartsWith("oss_")) { host.ShowWindow(); return; }
            host.Connect();
            host.ShowWindow();
        }

        public void OsDisconnect()
        {
            Host.Current?.Disconnect();
        }

        public void OsWindow()
        {
            (Host.Current ?? Host.Start(App, "add-in")).ShowWindow();
        }

        public int OsEnable()
        {
            // Returns the same value for every item and document type, so menu availability never
            // depends on state.
            return 1;
        }

        // ------------------------------------------------------ registration for COM

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                // Lists the add-in under its class id with a title and description; a failure here
                // is swallowed.
                using (RegistryKey add = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\SolidWorks\Addins\{" + ClassId + @"}"))
                {
                    add.SetValue(null, 0);
                    add.SetValue("Description", Description);
                    add.SetValue("Title", Title);
                }
            }
            catch (Exception) { }
            try
            {
                // Writes the per-user startup entry in its own try block, so a failure on the
                // first key doesn't skip it.
                using (RegistryKey add = Registry.CurrentUser.CreateSubKey(
                    @"Software\SolidWorks\AddInsStartup\{" + ClassId + @"}"))
                {
                    add.SetValue(null, 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            // With throwOnMissingSubKey false, a key that is already gone is skipped without
            // error.
            try { Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\SolidWorks\Addins\{" + ClassId + @"}", false); }
            catch (Exception) { }
            try { Registry.CurrentUser.DeleteSubKey(@"Software\SolidWorks\AddInsStartup\{" + ClassId + @"}", false); }
            catch (Exception) { }
        }
    }
}
