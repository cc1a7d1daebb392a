/*
 * Registers the add-in and launcher COM classes for the current Windows user, adds the SOLIDWORKS
 * add-in entries, and writes a launcher macro into Documents\OpenSketch. Install first checks that
 * OpenSketch.Sw.dll sits beside this program and strips download markers from the folder. It then
 * writes the class, ProgId and add-in keys under HKCU, tries the admin-only machine add-in list,
 * and writes the macro files; the text it returns depends on whether the machine list could be
 * written. Uninstall deletes the same keys, and Installed reads the launcher's registration back
 * to see whether it points at this folder's DLL.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OpenSketch.Sw.App
{
    internal static class Installer
    {
        /// <summary>
        /// Written as an empty subkey under Implemented Categories of each registered class.
        /// </summary>
        private const string NetCategory = "{62C8FE65-4EBB-45E7-B440-6E39B2CDBF29}";

        /// <summary>
        /// This GUID names the add-in's CLSID key and all three SOLIDWORKS add-in keys, so Install,
        /// Uninstall and TryMachineAddInKey must agree on it.
        /// </summary>
        private const string AddInGuid = SwAddin.ClassId;
        private const string AddInProgId = SwAddin.ProgIdName;
        private const string LauncherGuid = Launcher.ClassId;
        private const string LauncherProgId = Launcher.ProgIdName;


        // The macro that starts the link inside SOLIDWORKS. If OpenSketch.swb is not
        // next to this program, WriteMacro writes this text instead.
        public const string MacroText =
            "' OpenSketch for SOLIDWORKS: starts the link to Claude inside SOLIDWORKS.\r\n" +
            "' Tools > Macro > Run this file, or give it a button (Tools > Customize > Commands > Macro).\r\n" +
            "' It needs OpenSketchSW.exe > Install for me once (no admin rights).\r\n" +
            "Dim gOpenSketch As Object\r\n" +
            "\r\n" +
            "Sub main()\r\n" +
            "    On Error GoTo failed\r\n" +
            "    Set gOpenSketch = CreateObject(\"OpenSketch.Sw.Launcher\")\r\n" +
            "    gOpenSketch.Start Application.SldWorks\r\n" +
            "    Exit Sub\r\n" +
            "failed:\r\n" +
            "    MsgBox \"OpenSketch is not installed for this Windows user. Run OpenSketchSW.exe and click Install for me.\" & vbCrLf & Err.Description, vbExclamation, \"OpenSketch\"\r\n" +
            "End Sub\r\n";



        /// <summary>
        /// Used by Unblock to remove the Zone.Identifier stream; the result is not read, so a file
        /// without that stream is simply passed over.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool DeleteFile(string name);


        /// <summary>
        /// Directory of the loaded assembly rather than the working directory, so the files beside
        /// the program are found however it was started.
        /// </summary>
        public static string Folder => Path.GetDirectoryName(typeof(Installer).Assembly.Location);

        /// <summary>
        /// Every CodeBase written and the Installed check come from this path, so moving the folder
        /// after installing makes Installed false until Install runs again.
        /// </summary>
        public static string Dll => Path.Combine(Folder, "OpenSketch.Sw.dll");


        /// <summary>
        /// Always opens the 64-bit view whatever the bitness of this process, so Install, Uninstall
        /// and Installed all touch the same keys.
        /// </summary>
        private static RegistryKey Hkcu() =>
            RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);


        // Files downloaded from the internet carry a Zone.Identifier marker.
        // Removing it unblocks them before we register.
        private static void Unblock()
        {
            // Only files directly in the program folder are covered, not subfolders.
            foreach (string file in Directory.GetFiles(Folder))
            {
                DeleteFile(file + ":Zone.Identifier");
            }
        }


        /// <summary>
        /// Writes both directions COM needs for CreateObject: CLSID\{guid} holds the ProgId and the
        /// .NET loading values, and the ProgId key holds the CLSID. Both classes get the same
        /// CodeBase, the URI of Dll, while Class and Assembly come from the given type.
        /// </summary>
        private static void RegisterClass(RegistryKey classes, Type t, string guid, string progId)
        {
            Assembly assembly = t.Assembly;
            string codeBase = new Uri(Dll).AbsoluteUri;
            string version = assembly.GetName().Version.ToString();

            using (RegistryKey clsid = classes.CreateSubKey("CLSID\\{" + guid + "}"))
            {
                clsid.SetValue(null, t.FullName);
                using (RegistryKey inproc = clsid.CreateSubKey("InprocServer32"))
                {
                    // mscoree.dll is the .NET runtime shim; it loads the managed class named by
                    // the Assembly, Class and CodeBase values below.
                    inproc.SetValue(null, "mscoree.dll");
                    inproc.SetValue("ThreadingModel", "Both");
                    inproc.SetValue("Class", t.FullName);
                    inproc.SetValue("Assembly", assembly.FullName);
                    inproc.SetValue("RuntimeVersion", "v4.0.30319");
                    inproc.SetValue("CodeBase", codeBase);
                    // The same four values are repeated under a subkey named after the assembly
                    // version.
                    using (RegistryKey v = inproc.CreateSubKey(version))
                    {
                        v.SetValue("Class", t.FullName);
                        v.SetValue("Assembly", assembly.FullName);
                        v.SetValue("RuntimeVersion", "v4.0.30319");
                        v.SetValue("CodeBase", codeBase);
                    }
                }
                using (RegistryKey progid = clsid.CreateSubKey("ProgId"))
                {
                    progid.SetValue(null, progId);
                }
                // The key only has to exist, so the handle CreateSubKey returns is closed at once.
                clsid.CreateSubKey("Implemented Categories\\" + NetCategory).Dispose();
            }

            using (RegistryKey p = classes.CreateSubKey(progId))
            {
                p.SetValue(null, t.FullName);
                using (RegistryKey c = p.CreateSubKey("CLSID"))
                {
                    c.SetValue(null, "{" + guid + "}");
                }
            }
        }


        // The machine-wide add-in list (SOFTWARE\SolidWorks\Addins) needs admin
        // rights; returns false when it cannot be written.
        private static bool TryMachineAddInKey()
        {
            // Any exception, not only a denied write, returns false and makes Install show the
            // macro instructions.
            try
            {
                using (RegistryKey m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = m.CreateSubKey(
                    "SOFTWARE\\SolidWorks\\Addins\\{" + AddInGuid + "}"))
                {
                    key.SetValue(null, 1, RegistryValueKind.DWord);
                    key.SetValue("Title", SwAddin.Title);
                    key.SetValue("Description", SwAddin.Description);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        // Copies the macro into My Documents\OpenSketch and puts the same text in
        // a text file for anyone who prefers to paste it by hand.
        private static string WriteMacro()
        {
            // Personal is the user's Documents folder; CreateDirectory does nothing when the
            // folder already exists.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "OpenSketch");
            Directory.CreateDirectory(folder);
            string swb = Path.Combine(folder, "OpenSketch.swb");
            string beside = Path.Combine(Folder, "OpenSketch.swb");
            // Overwrites any earlier OpenSketch.swb; the copy beside the program wins and
            // MacroText is the fallback.
            File.WriteAllText(swb, File.Exists(beside) ? File.ReadAllText(beside) : MacroText);
            // The text file always gets MacroText, even when the .swb came from the copy beside
            // the program.
            File.WriteAllText(Path.Combine(folder, "OpenSketch macro (paste into a new macro).txt"), MacroText);
            return swb;
        }


        public static string Install()
        {
            // Checked before any registry write, so a partial unzip leaves the registry untouched.
            if (!File.Exists(Dll))
            {
                throw new FileNotFoundException("OpenSketch.Sw.dll is not next to this program. Unzip the whole folder first.");
            }
            // Done before registering, so the DLL that CodeBase points at no longer carries the
            // download marker.
            Unblock();

            using (RegistryKey hkcu = Hkcu())
            using (RegistryKey classes = hkcu.CreateSubKey("Software\\Classes"))
            {
                RegisterClass(classes, typeof(SwAddin), AddInGuid, AddInProgId);
                RegisterClass(classes, typeof(Launcher), LauncherGuid, LauncherProgId);

                // Per-user counterpart of the machine add-in key; the default DWord 1 marks the
                // add-in as enabled.
                using (RegistryKey addIn = hkcu.CreateSubKey("Software\\SolidWorks\\AddIns\\{" + AddInGuid + "}"))
                {
                    addIn.SetValue(null, 1, RegistryValueKind.DWord);
                    addIn.SetValue("Title", SwAddin.Title);
                    addIn.SetValue("Description", SwAddin.Description);
                }

                using (RegistryKey startup = hkcu.CreateSubKey("Software\\SolidWorks\\AddInsStartup\\{" + AddInGuid + "}"))
                {
                    startup.SetValue(null, 1, RegistryValueKind.DWord); // load at SOLIDWORKS start
                }
            }

            // Runs only after the per-user keys exist, so a refused machine write never undoes the
            // user-level install; the result only chooses the message.
            bool listed = TryMachineAddInKey();
            // Written in both cases, so the log and the fallback text always have a macro path.
            string macro = WriteMacro();
            Log.Write("installed for " + Environment.UserName + " from " + Folder + "; add-in list (needs admin): " + (listed ? "yes" : "no") + "; macro " + macro);

            // With listed false the text points at Tools > Macro > Run and the .swb path from
            // WriteMacro; with listed true it only asks for a SOLIDWORKS restart.
            return "Installed for " + Environment.UserName + "." + Environment.NewLine + Environment.NewLine +
                (listed
                    ? "Restart SOLIDWORKS: OpenSketch is in Tools > Add-Ins and on the OpenSketch menu." + Environment.NewLine
                    : "Without admin rights SOLIDWORKS may not list the add-in. Then use the macro (no admin needed):" + Environment.NewLine +
                      "Tools > Macro > Run > " + macro + Environment.NewLine +
                      "(or Tools > Customize > Commands > Macro to give it a button)." + Environment.NewLine) +
                Environment.NewLine + "The macro starts the same link inside SOLIDWORKS. Paste your key in the window it opens.";
        }


        /// <summary>
        /// Deletes every key Install writes; the macro files in Documents\OpenSketch stay where
        /// they are.
        /// </summary>
        public static string Uninstall()
        {
            using (RegistryKey hkcu = Hkcu())
            {
                foreach ((string guid, string progId) in new[]
                {
                    (AddInGuid, AddInProgId),
                    (LauncherGuid, LauncherProgId)
                })
                {
                    // With false a missing key is skipped instead of throwing, so Uninstall can
                    // run twice or before any install.
                    hkcu.DeleteSubKeyTree("Software\\Classes\\CLSID\\{" + guid + "}", false);
                    hkcu.DeleteSubKeyTree("Software\\Classes\\" + progId, false);
                }
                hkcu.DeleteSubKeyTree("Software\\SolidWorks\\AddIns\\{" + AddInGuid + "}", false);
                hkcu.DeleteSubKeyTree("Software\\SolidWorks\\AddInsStartup\\{" + AddInGuid + "}", false);
            }
            // Removing the machine key needs admin rights; a failure here is swallowed after the
            // per-user keys are already gone.
            try
            {
                using (RegistryKey m = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    m.DeleteSubKeyTree("SOFTWARE\\SolidWorks\\Addins\\{" + AddInGuid + "}", false);
                }
            }
            catch (Exception)
            {
                // Never written, or no rights to remove it: nothing to do.
            }
            return "Removed for " + Environment.UserName + ". Your key stays saved; delete HKEY_CURRENT_USER\\Software\\OpenSketch to forget it.";
        }


        /// <summary>
        /// True only when the launcher's InprocServer32 CodeBase equals this folder's Dll URI,
        /// ignoring case; no registration, or one made from another folder, reads false.
        /// </summary>
        public static bool Installed
        {
            get
            {
                using (RegistryKey hkcu = Hkcu())
                using (RegistryKey inproc = hkcu.OpenSubKey(
                    "Software\\Classes\\CLSID\\{" + LauncherGuid + "}\\InprocServer32"))
                {
                    // OpenSubKey gives null when the class was never registered, and ?. turns that
                    // into a null codeBase.
                    string codeBase = inproc?.GetValue("CodeBase") as string;
                    return codeBase != null && string.Equals(codeBase, new Uri(Dll).AbsoluteUri, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}
