using System;
using System.Runtime.InteropServices;

namespace CalsaLin
{
    /// <summary>
    /// Win32 user32 entry points for registering and unregistering device-change notifications. The
    /// flags and filter layout follow the Win32 API.
    /// </summary>
    internal class NativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Auto)]
        internal static extern IntPtr RegisterDeviceNotification(
            IntPtr hRecipient,  //handle to window or service for notification
            IntPtr notificationFilter,  // pointer to notification filter block
            uint flags      // options
        );

        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Auto)]
        internal static extern uint UnregisterDeviceNotification(IntPtr hHandle);
    }
}
