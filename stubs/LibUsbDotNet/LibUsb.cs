// Stands in for LibUsbDotNet's libusb-1.0 backend: the calls into the machine's libusb-1.0
// (libusb-1.0.so.0 on Linux, libusb-1.0.dll on Windows) and the one library context they share.
using System.Reflection;
using LibUsbDotNet.Main;
using System.Runtime.InteropServices;

namespace LibUsbDotNet;

internal static class LibUsb
{
    private const string Lib = "libusb-1.0";
    private static readonly object contextLock = new();
    private static IntPtr context;

    static LibUsb()
    {
        NativeLibrary.SetDllImportResolver(typeof(LibUsb).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Linux installs the runtime library only under its versioned name.
        if (name == Lib && OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libusb-1.0.so.0", assembly, searchPath, out IntPtr handle))
        {
            return handle;
        }
        return IntPtr.Zero;
    }

    /// <summary>The library context, set up on first use and again after Exit.</summary>
    internal static IntPtr Context
    {
        get
        {
            lock (contextLock)
            {
                if (context == IntPtr.Zero)
                {
                    int rc = libusb_init(out context);
                    if (rc < 0)
                    {
                        context = IntPtr.Zero;
                        throw new IOException($"libusb_init failed: {rc}");
                    }
                }
                return context;
            }
        }
    }

    internal static void Exit()
    {
        lock (contextLock)
        {
            if (context != IntPtr.Zero)
            {
                libusb_exit(context);
                context = IntPtr.Zero;
            }
        }
    }

    /// <summary>Runs action on each device of the bus list; the list is freed afterwards.</summary>
    internal static void ForEachDevice(Func<IntPtr, bool> action)
    {
        IntPtr ctx = Context;
        nint count = libusb_get_device_list(ctx, out IntPtr list);
        if (count < 0)
        {
            throw new IOException($"libusb_get_device_list failed: {count}");
        }
        try
        {
            for (int i = 0; i < count; i++)
            {
                if (!action(Marshal.ReadIntPtr(list, i * IntPtr.Size)))
                {
                    break;
                }
            }
        }
        finally
        {
            libusb_free_device_list(list, 1);
        }
    }

    internal static ErrorCode ToErrorCode(int rc) => rc switch
    {
        >= 0 => ErrorCode.None,
        -1 => ErrorCode.IoError,
        -2 => ErrorCode.InvalidParam,
        -3 => ErrorCode.AccessDenied,
        -4 => ErrorCode.NoDevice,
        -5 => ErrorCode.NotFound,
        -6 => ErrorCode.ResourceBusy,
        -7 => ErrorCode.IoTimedOut,
        -8 => ErrorCode.Overflow,
        -9 => ErrorCode.PipeError,
        -10 => ErrorCode.Interrupted,
        -11 => ErrorCode.InsufficientMemory,
        -12 => ErrorCode.NotSupported,
        _ => ErrorCode.UnknownError,
    };

    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ConfigDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort wTotalLength;
        public byte bNumInterfaces;
        public byte bConfigurationValue;
        public byte iConfiguration;
        public byte bmAttributes;
        public byte MaxPower;
        public IntPtr interfaces;
        public IntPtr extra;
        public int extra_length;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Interface
    {
        public IntPtr altsetting;
        public int num_altsetting;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct InterfaceDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bInterfaceNumber;
        public byte bAlternateSetting;
        public byte bNumEndpoints;
        public byte bInterfaceClass;
        public byte bInterfaceSubClass;
        public byte bInterfaceProtocol;
        public byte iInterface;
        public IntPtr endpoint;
        public IntPtr extra;
        public int extra_length;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct EndpointDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public byte bEndpointAddress;
        public byte bmAttributes;
        public ushort wMaxPacketSize;
        public byte bInterval;
        public byte bRefresh;
        public byte bSynchAddress;
        public IntPtr extra;
        public int extra_length;
    }

    [DllImport(Lib)] internal static extern int libusb_init(out IntPtr ctx);
    [DllImport(Lib)] internal static extern void libusb_exit(IntPtr ctx);
    [DllImport(Lib)] internal static extern nint libusb_get_device_list(IntPtr ctx, out IntPtr list);
    [DllImport(Lib)] internal static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
    [DllImport(Lib)] internal static extern int libusb_get_device_descriptor(IntPtr dev, out DeviceDescriptor desc);
    [DllImport(Lib)] internal static extern byte libusb_get_bus_number(IntPtr dev);
    [DllImport(Lib)] internal static extern byte libusb_get_device_address(IntPtr dev);
    [DllImport(Lib)] internal static extern int libusb_open(IntPtr dev, out IntPtr handle);
    [DllImport(Lib)] internal static extern void libusb_close(IntPtr handle);
    [DllImport(Lib)] internal static extern IntPtr libusb_get_device(IntPtr handle);
    [DllImport(Lib)] internal static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
    [DllImport(Lib)] internal static extern int libusb_get_active_config_descriptor(IntPtr dev, out IntPtr config);
    [DllImport(Lib)] internal static extern void libusb_free_config_descriptor(IntPtr config);
    [DllImport(Lib)] internal static extern int libusb_set_configuration(IntPtr handle, int configuration);
    [DllImport(Lib)] internal static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
    [DllImport(Lib)] internal static extern int libusb_release_interface(IntPtr handle, int interfaceNumber);
    [DllImport(Lib)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
    [DllImport(Lib)] internal static extern int libusb_interrupt_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
}
