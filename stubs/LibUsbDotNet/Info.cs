// Stands in for LibUsbDotNet.Info: the text forms of a device's and an endpoint's descriptors,
// one "Name:value" line each.
namespace LibUsbDotNet.Info;

public class UsbDeviceInfo
{
    private readonly LibUsb.DeviceDescriptor descriptor;

    internal UsbDeviceInfo(LibUsb.DeviceDescriptor descriptor, string manufacturer, string product, string serial)
    {
        this.descriptor = descriptor;
        ManufacturerString = manufacturer;
        ProductString = product;
        SerialString = serial;
    }

    public string ManufacturerString { get; }
    public string ProductString { get; }
    public string SerialString { get; }

    public override string ToString() => string.Join(Environment.NewLine,
        $"Length:{descriptor.bLength}",
        $"DescriptorType:{descriptor.bDescriptorType}",
        $"BcdUsb:0x{descriptor.bcdUSB:X4}",
        $"Class:0x{descriptor.bDeviceClass:X2}",
        $"SubClass:0x{descriptor.bDeviceSubClass:X2}",
        $"Protocol:0x{descriptor.bDeviceProtocol:X2}",
        $"MaxPacketSize0:{descriptor.bMaxPacketSize0}",
        $"VendorID:0x{descriptor.idVendor:X4}",
        $"ProductID:0x{descriptor.idProduct:X4}",
        $"BcdDevice:0x{descriptor.bcdDevice:X4}",
        $"ManufacturerStringIndex:{descriptor.iManufacturer}",
        $"ProductStringIndex:{descriptor.iProduct}",
        $"SerialStringIndex:{descriptor.iSerialNumber}",
        $"ConfigurationCount:{descriptor.bNumConfigurations}",
        $"ManufacturerString:{ManufacturerString}",
        $"ProductString:{ProductString}",
        $"SerialString:{SerialString}");
}

public class UsbEndpointInfo
{
    private readonly LibUsb.EndpointDescriptor? descriptor;
    private readonly byte address;

    internal UsbEndpointInfo(LibUsb.EndpointDescriptor descriptor)
    {
        this.descriptor = descriptor;
        address = descriptor.bEndpointAddress;
    }

    /// <summary>An endpoint that the active configuration does not describe.</summary>
    internal UsbEndpointInfo(byte address)
    {
        this.address = address;
    }

    /// <summary>
    /// Chooses interrupt transfers when the low two bits of bmAttributes, the USB transfer-type
    /// field, equal 3, and bulk otherwise; LibUsbDotNet's reader takes its transfer type from the
    /// EndpointType given to OpenEndpointReader, which is bulk by default.
    /// </summary>
    internal bool IsInterrupt => descriptor is { } d && (d.bmAttributes & 0x03) == 0x03;

    public override string ToString() => descriptor is not { } d
        ? $"EndpointID:0x{address:X2}{Environment.NewLine}Descriptor:not in the active configuration"
        : string.Join(Environment.NewLine,
            $"Length:{d.bLength}",
            $"DescriptorType:{d.bDescriptorType}",
            $"EndpointID:0x{d.bEndpointAddress:X2}",
            $"Attributes:0x{d.bmAttributes:X2}",
            $"MaxPacketSize:{d.wMaxPacketSize}",
            $"Interval:{d.bInterval}",
            $"Refresh:{d.bRefresh}",
            $"SynchAddress:0x{d.bSynchAddress:X2}");
}
