// Stands in for LibUsbDotNet's UsbDevice and IUsbDevice: listing the devices on the bus, one open
// device (its descriptor, configuration, interfaces and endpoint readers) and closing the library.
using System.Runtime.InteropServices;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet;

/// <summary>A whole device: configuration and interfaces can be set.</summary>
public interface IUsbDevice
{
    bool SetConfiguration(byte config);
    bool ClaimInterface(int interfaceID);
    bool ReleaseInterface(int interfaceID);
}

public class UsbDevice : IUsbDevice
{
    private static readonly List<UsbDevice> openDevices = new();
    // Held by a transfer while it runs, so the handle is not closed under it.
    internal readonly object TransferLock = new();
    private IntPtr handle;

    private UsbDevice(IntPtr handle, UsbDeviceInfo info)
    {
        this.handle = handle;
        Info = info;
    }

    /// <summary>Every device on the bus now.</summary>
    public static IReadOnlyList<UsbRegistry> AllDevices
    {
        get
        {
            var devices = new List<UsbRegistry>();
            LibUsb.ForEachDevice(dev =>
            {
                devices.Add(new UsbRegistry(LibUsb.libusb_get_bus_number(dev), LibUsb.libusb_get_device_address(dev)));
                return true;
            });
            return devices;
        }
    }

    /// <summary>The device descriptor and its strings, read when the device was opened.</summary>
    public UsbDeviceInfo Info { get; }

    public bool IsOpen => handle != IntPtr.Zero;

    internal IntPtr Handle => handle;

    /// <summary>Closes every open device and the library; the next use starts it again.</summary>
    public static void Exit()
    {
        UsbDevice[] devices;
        lock (openDevices)
        {
            devices = openDevices.ToArray();
        }
        foreach (var device in devices)
        {
            device.Close();
        }
        LibUsb.Exit();
    }

    public bool SetConfiguration(byte config) => IsOpen && LibUsb.libusb_set_configuration(handle, config) == 0;

    public bool ClaimInterface(int interfaceID) => IsOpen && LibUsb.libusb_claim_interface(handle, interfaceID) == 0;

    public bool ReleaseInterface(int interfaceID) => IsOpen && LibUsb.libusb_release_interface(handle, interfaceID) == 0;

    public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        => new UsbEndpointReader(this, (byte)readEndpointID, FindEndpoint((byte)readEndpointID));

    /// <summary>Waits for a running transfer to end, then closes the device.</summary>
    public bool Close()
    {
        lock (TransferLock)
        {
            if (handle == IntPtr.Zero)
            {
                return false;
            }
            LibUsb.libusb_close(handle);
            handle = IntPtr.Zero;
        }
        lock (openDevices)
        {
            openDevices.Remove(this);
        }
        return true;
    }

    internal static UsbDevice Open(UsbRegistry registry)
    {
        UsbDevice opened = null;
        LibUsb.ForEachDevice(dev =>
        {
            if (LibUsb.libusb_get_bus_number(dev) != registry.BusNumber || LibUsb.libusb_get_device_address(dev) != registry.Address)
            {
                return true;
            }
            if (LibUsb.libusb_get_device_descriptor(dev, out var descriptor) == 0 && LibUsb.libusb_open(dev, out IntPtr h) == 0)
            {
                opened = new UsbDevice(h, new UsbDeviceInfo(descriptor,
                    ReadString(h, descriptor.iManufacturer), ReadString(h, descriptor.iProduct), ReadString(h, descriptor.iSerialNumber)));
            }
            return false;
        });
        if (opened != null)
        {
            lock (openDevices)
            {
                openDevices.Add(opened);
            }
        }
        return opened;
    }

    private static string ReadString(IntPtr h, byte index)
    {
        if (index == 0)
        {
            return string.Empty;
        }
        var buffer = new byte[256];
        int length = LibUsb.libusb_get_string_descriptor_ascii(h, index, buffer, buffer.Length);
        return length > 0 ? System.Text.Encoding.ASCII.GetString(buffer, 0, length) : string.Empty;
    }

    /// <summary>The endpoint's descriptor in the active configuration, or null when it has none.</summary>
    private UsbEndpointInfo FindEndpoint(byte address)
    {
        if (!IsOpen || LibUsb.libusb_get_active_config_descriptor(LibUsb.libusb_get_device(handle), out IntPtr config) != 0)
        {
            return null;
        }
        try
        {
            var c = Marshal.PtrToStructure<LibUsb.ConfigDescriptor>(config);
            for (int i = 0; i < c.bNumInterfaces; i++)
            {
                var iface = Marshal.PtrToStructure<LibUsb.Interface>(c.interfaces + i * Marshal.SizeOf<LibUsb.Interface>());
                for (int a = 0; a < iface.num_altsetting; a++)
                {
                    var alt = Marshal.PtrToStructure<LibUsb.InterfaceDescriptor>(iface.altsetting + a * Marshal.SizeOf<LibUsb.InterfaceDescriptor>());
                    for (int e = 0; e < alt.bNumEndpoints; e++)
                    {
                        var ep = Marshal.PtrToStructure<LibUsb.EndpointDescriptor>(alt.endpoint + e * Marshal.SizeOf<LibUsb.EndpointDescriptor>());
                        if (ep.bEndpointAddress == address)
                        {
                            return new UsbEndpointInfo(ep);
                        }
                    }
                }
            }
            return null;
        }
        finally
        {
            LibUsb.libusb_free_config_descriptor(config);
        }
    }
}

/// <summary>Reads from one IN endpoint of an open device.</summary>
public class UsbEndpointReader
{
    private readonly UsbDevice device;
    private readonly byte endpoint;

    internal UsbEndpointReader(UsbDevice device, byte endpoint, UsbEndpointInfo info)
    {
        this.device = device;
        this.endpoint = endpoint;
        EndpointInfo = info ?? new UsbEndpointInfo(endpoint);
    }

    public UsbEndpointInfo EndpointInfo { get; }

    /// <summary>Reads up to buffer.Length bytes, waiting up to timeout ms; transferLength gets the bytes read.</summary>
    public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
    {
        lock (device.TransferLock)
        {
            if (!device.IsOpen)
            {
                transferLength = 0;
                return ErrorCode.DeviceNotOpen;
            }
            int rc = EndpointInfo.IsInterrupt
                ? LibUsb.libusb_interrupt_transfer(device.Handle, endpoint, buffer, buffer.Length, out transferLength, (uint)timeout)
                : LibUsb.libusb_bulk_transfer(device.Handle, endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
            return LibUsb.ToErrorCode(rc);
        }
    }
}
