using System.Runtime.InteropServices;
using static HAL_FunctionLibrary.ConsoleControl;

namespace CalsaLin
{
    /// <summary>
    /// Asks Windows to send a window WM_DEVICECHANGE messages when a USB device arrives or is
    /// removed, until disposed.
    /// </summary>
    public sealed class UsbEventRegistration : IDisposable
    {
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// GUID_DEVINTERFACE_USB_DEVICE: the interface class of every USB device.
        /// </summary>
        private static readonly Guid UsbDeviceInterface = new("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        private readonly IntPtr windowHandle;
        private IntPtr notificationHandle = IntPtr.Zero;

        public UsbEventRegistration(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
        }

        /// <summary>
        /// Registers the window once; a refused registration throws.
        /// </summary>
        public void Register()
        {
            if (notificationHandle != IntPtr.Zero) return;
            var filter = new DEV_BROADCAST_DEVICE_INTERFACE
            {
                Size = Marshal.SizeOf<DEV_BROADCAST_DEVICE_INTERFACE>(),
                DeviceType = DBT_DEVTYP_DEVICEINTERFACE,
                ClassGuid = UsbDeviceInterface
            };
            IntPtr buffer = Marshal.AllocHGlobal(filter.Size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                notificationHandle = NativeMethods.RegisterDeviceNotification(windowHandle, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
            if (notificationHandle == IntPtr.Zero)
                throw new InvalidOperationException("Windows refused the USB device notification registration.");
        }

        public void Dispose()
        {
            if (notificationHandle == IntPtr.Zero) return;
            NativeMethods.UnregisterDeviceNotification(notificationHandle);
            notificationHandle = IntPtr.Zero;
        }
    }
}
