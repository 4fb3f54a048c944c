using System.Runtime.InteropServices;

namespace HAL_FunctionLibrary
{
    /// <summary>
    /// Win32 structures of the host window's messages that the program reads.
    /// </summary>
    public static class ConsoleControl
    {
        /// <summary>
        /// DEV_BROADCAST_DEVICE_INTERFACE (dbt.h): the header of a device-interface notification,
        /// used as the filter of RegisterDeviceNotification and read from WM_DEVICECHANGE's lParam.
        /// Size is the whole block in bytes; Name is the first character of the device path that
        /// follows the header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEV_BROADCAST_DEVICE_INTERFACE
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public char Name;
        }
    }
}
