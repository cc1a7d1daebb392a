/*
 * Exposes a COM-creatable entry that outside callers use to start the same host the add-in uses
 * and to open its window. Start first asks SOLIDWORKS to load this assembly as an add-in when no
 * host exists. It then starts or reuses a host and connects it when the saved key has the expected
 * prefix. Failures come back as text rather than as exceptions.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OpenSketch.Sw
{
    // What the plugin calls on SOLIDWORKS.  Starts the same link the add-in uses.
    [ComVisible(true)]
    [Guid("ed25919a-7e4a-4a08-a2db-4c69ae22b1ea")]
    [ProgId("OpenSketch.Sw.Launcher")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Launcher
    {
        public const string ClassId = "ed25919a-7e4a-4a08-a2db-4c69ae22b1ea";
        public const string ProgIdName = "OpenSketch.Sw.Launcher";

        public string Start(object sldWorks)
        {
            try
            {
                SolidWorks.Interop.sldworks.ISldWorks app = (SolidWorks.Interop.sldworks.ISldWorks)sldWorks;
                if (Host.Current == null)
                {
                    try
                    {
                        string dll = typeof(Launcher).Assembly.Location;
                        // Logs the load result by its swLoadAddinError_e name, or as the raw
                        // number when no name matches.
                        int result = app.LoadAddIn(dll);
                        Log.Write("LoadAddIn(" + dll + ") = " +
                                  (Enum.GetName(typeof(swLoadAddinError_e), result) ?? result.ToString()));
                    }
                    catch (Exception ex) { Log.Write("LoadAddIn failed: " + ex.Message); }
                }
                // Reuses the existing host's mode; a host already started by the add-in for this
                // SOLIDWORKS is returned rather than replaced.
                Host host = Host.Start(app, Host.Current?.Mode ?? "macro");
                // Connects only when no link is running and the key starts with "oss_"; otherwise
                // the window just opens.
                if (!host.Running && Settings.Key.StartsWith("oss_")) host.Connect();
                host.ShowWindow();
                // The caller gets a state string, and on failure an error message, in place of a
                // thrown exception.
                return host.State;
            }
            catch (Exception ex) { Log.Write("launcher: " + ex); return "OpenSketch could not start: " + ex.Message; }
        }

        public string Status() { return Host.Current?.State ?? "Not started"; }
        public string Version() { return Host.Version; }
    }
}
