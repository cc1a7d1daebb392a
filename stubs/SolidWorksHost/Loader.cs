// The SOLIDWORKS stand-in program: how SOLIDWORKS loads its add-ins and how the launcher macro's
// CreateObject finds its class, both through the per-user registration (what the setup program's
// Install writes), not by reference, as COM and mscoree do on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.StandIn
{
    public class Loader
    {
        public readonly SldWorks App;
        public readonly Dictionary<string, ISwAddin> Loaded = new Dictionary<string, ISwAddin>(StringComparer.OrdinalIgnoreCase);
        int cookie;

        public Loader(SldWorks app) { App = app; app.AddInLoader = LoadAddIn; }

        static RegistryKey Open(string path) => Registry.CurrentUser.OpenSubKey(path);

        // A class registered for .NET: mscoree loads Class from the CodeBase file.
        public static object Create(string clsid)
        {
            using var k = Open(@"Software\Classes\CLSID\" + clsid + @"\InprocServer32") ?? throw new COMException("Class not registered: " + clsid);
            var asm = Assembly.LoadFrom(new Uri((string)k.GetValue("CodeBase")).LocalPath);
            return Activator.CreateInstance(asm.GetType((string)k.GetValue("Class"), true));
        }

        // VBA's CreateObject: the ProgId names the CLSID.
        public static object CreateObject(string progId)
        {
            using var k = Open(@"Software\Classes\" + progId + @"\CLSID");
            return Create(k?.GetValue(null) as string ?? throw new COMException("ActiveX component can't create object: " + progId));
        }

        static string[] Listed(string list)
        {
            using var k = Open(@"Software\SolidWorks\" + list);
            return k?.GetSubKeyNames() ?? new string[0];
        }

        // At start: each add-in with 1 under AddInsStartup; a failing one is reported and skipped.
        public string LoadStartup()
        {
            var said = new List<string>();
            foreach (var g in Listed("AddInsStartup"))
                using (var k = Open(@"Software\SolidWorks\AddInsStartup\" + g))
                using (var a = Open(@"Software\SolidWorks\AddIns\" + g))
                    if (k.GetValue(null) as int? == 1)
                    {
                        string name = a?.GetValue("Title") as string ?? g;
                        try { said.Add(name + (Connect(g) ? " loaded" : " did not connect")); }
                        catch (Exception ex) { said.Add(name + ": " + (ex.InnerException ?? ex).Message); }
                    }
            return said.Count == 0 ? "No add-ins to load." : string.Join("; ", said);
        }

        public bool Connect(string clsid)
        {
            if (Loaded.ContainsKey(clsid)) return true;
            var addin = (ISwAddin)Create(clsid);
            if (!addin.ConnectToSW(App, ++cookie)) return false;
            Loaded[clsid] = addin;
            return true;
        }

        // ISldWorks.LoadAddIn: the listed add-in whose CodeBase is this file.
        public int LoadAddIn(string path)
        {
            string CodeBase(string g) { using var k = Open(@"Software\Classes\CLSID\" + g + @"\InprocServer32"); return k?.GetValue("CodeBase") as string; }
            var found = Listed("AddIns").Union(Listed("AddInsStartup")).FirstOrDefault(g => CodeBase(g) is string cb
                && string.Equals(new Uri(cb).LocalPath, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
            try { return found != null && Connect(found) ? (int)swLoadAddinError_e.swAddinLoaded : (int)swLoadAddinError_e.swAddinLoadFailed; }
            catch (Exception) { return (int)swLoadAddinError_e.swAddinLoadFailed; }
        }

        public void Unload()
        {
            foreach (var a in Loaded.Values.ToList()) a.DisconnectFromSW();
            Loaded.Clear();
        }

        // A menu callback or enable method, by name on the object given to SetAddinCallbackInfo2.
        public object Call(string name) => string.IsNullOrEmpty(name) || App.Callbacks == null ? null
            : App.Callbacks.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, App.Callbacks, null);

        // The installed macro: CreateObject("OpenSketch.Sw.Launcher").Start Application.SldWorks, late-bound.
        public string RunMacro()
        {
            dynamic launcher = CreateObject("OpenSketch.Sw.Launcher");
            return launcher.Start(App);
        }
    }
}
