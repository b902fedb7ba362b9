/*
 * Runs a nested dispatcher loop on the calling thread so queued UI work can execute during a
 * synchronous wait, as HttpHelper.Delay does.
 */
using System;
using System.Windows.Threading;

namespace RalviTia.common
{
    public class DispatcherHelper
    {
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // Queued at Background priority, so ExitFrames runs only after higher-priority pending
            // items have run, and then ends the frame pushed below.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);
            try { Dispatcher.PushFrame(frame); }
            catch (InvalidOperationException) { }
        }

        private static object ExitFrames(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;

            return null;
        }
    }
}
