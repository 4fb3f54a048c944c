/*
 * Holds a USB device's port and identity; DisplayName is the COM port plus manufacturer and
 * product, or FriendlyName when Product is empty.
 */
namespace CalsaLin;

public class USBDeviceInfo
{
    public int PortNumber;
    public string SanitizedDeviceId;
    public string ComPort;
    public string FriendlyName;
    public string Manufacturer;
    public string Product;
    public string SerialNumber;

    public string DisplayName => ComPort + " " + (string.IsNullOrEmpty(Product) ? FriendlyName : Manufacturer + " " + Product);
}
