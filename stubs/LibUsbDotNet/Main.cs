// Stands in for LibUsbDotNet.Main: the device finder, the registry entry of one device on the
// bus, endpoint IDs and error codes.
namespace LibUsbDotNet.Main;

/// <summary>Matches devices by vendor and product ID.</summary>
public class UsbDeviceFinder
{
    public UsbDeviceFinder(int vid, int pid)
    {
        Vid = vid;
        Pid = pid;
    }

    public int Vid { get; }
    public int Pid { get; }
}

/// <summary>One device seen on the bus when UsbDevice.AllDevices was read, known by bus number and address.</summary>
public class UsbRegistry
{
    internal UsbRegistry(byte busNumber, byte address)
    {
        BusNumber = busNumber;
        Address = address;
    }

    internal byte BusNumber { get; }
    internal byte Address { get; }

    /// <summary>Opens the device; false when it is gone or this process may not open it.</summary>
    public bool Open(out UsbDevice usbDevice)
    {
        usbDevice = UsbDevice.Open(this);
        return usbDevice != null;
    }
}

public enum ReadEndpointID : byte
{
    Ep01 = 0x81,
}

/// <summary>The result of a transfer: None, or the libusb error that ended it.</summary>
public enum ErrorCode
{
    None = 0,
    IoError,
    InvalidParam,
    AccessDenied,
    NoDevice,
    NotFound,
    ResourceBusy,
    IoTimedOut,
    Overflow,
    PipeError,
    Interrupted,
    InsufficientMemory,
    NotSupported,
    DeviceNotOpen,
    UnknownError,
}
