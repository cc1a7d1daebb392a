using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OpenSketch.Sw.App
{
    // Used when SOLIDWORKS cannot load the add-in (for example an IT lockdown):
    // this program drives the SOLIDWORKS that is already open.
    internal static class Attach
    {
        public static SolidWorks.Interop.sldworks.ISldWorks Find()
        {
            try
            {
                // Finds SOLIDWORKS through the running object table; none registered throws
                // COMException, returned as null.
                return Marshal.GetActiveObject("SldWorks.Application") as SolidWorks.Interop.sldworks.ISldWorks;
            }
            catch (COMException)
            {
                return null;
            }
        }


        // Returns true when a running SOLIDWORKS was found and the window shown.
        public static bool Run(bool standalone)
        {
            SolidWorks.Interop.sldworks.ISldWorks sw = Find();
            if (sw == null)
            {
                MessageBox.Show("Open SOLIDWORKS first, then connect.", "OpenSketch for SOLIDWORKS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // Registered before the first call into SOLIDWORKS so busy rejections are retried from
            // the start.
            MessageFilter.Register();
            Host host = Host.Start(sw, "program");
            // Connects at once only when a saved key has the expected prefix; otherwise the window
            // lets the user paste one.
            if (Settings.Key.StartsWith("oss_")) host.Connect();
            host.ShowWindow();

            if (standalone)
            {
                // In standalone mode the window's message loop keeps the process alive; Stop runs
                // once it closes.
                if (host.Window != null) Application.Run(host.Window);
                host.Stop();
            }
            return true;
        }
    }


    // COM calls from other programs can be turned away while SOLIDWORKS is busy.
    // A message filter makes SOLIDWORKS keep listening instead of failing.
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }


    internal sealed class MessageFilter : IOleMessageFilter
    {
        [DllImport("Ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        private static bool done;

        public static void Register()
        {
            // Registered once per process; a second Register is a no-op.
            if (done) return;
            CoRegisterMessageFilter(new MessageFilter(), out _);
            done = true;
        }

        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) => 0;
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // A busy SOLIDWORKS (dialog, rebuild) says no; keep asking for a while.
            if (dwRejectType == 2 && dwTickCount < 600000) return 200;
            return -1;
        }
        /// <summary>
        /// 2 keeps waiting while pumping pending messages, so the window stays responsive during a
        /// long call.
        /// </summary>
        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) => 2;
    }
}
