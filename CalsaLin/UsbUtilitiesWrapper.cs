/*
 * Turns the descriptors returned by DeviceDescriptorQuery into a new list of USBDeviceDescriptor
 * values, one per entry and in the same order, replacing each null string with an empty one so
 * callers can read the fields without null checks; PortNumber is copied as is. GetUSBCount simply
 * forwards the query's own count.
 */
using System.Collections.Generic;

namespace CalsaLin;
public static class UsbUtilitiesWrapper
{
    public static List<USBDeviceDescriptor> GetDevDescriptorList()
    {
        var propertyFileInfolist = new List<USBDeviceDescriptor>();
        foreach (var pFileInfo in DeviceDescriptorQuery.GetDeviceDescriptors())
        {
            var deviceDesc = new USBDeviceDescriptor
            {
                PortNumber = pFileInfo.PortNumber,
                UsbDeviceId = pFileInfo.UsbDeviceId ?? "",
                Manufacturer = pFileInfo.Manufacturer ?? "",
                Product = pFileInfo.Product ?? "",
                SerialNumber = pFileInfo.SerialNumber ?? ""
            };
            propertyFileInfolist.Add(deviceDesc);
        }

        return propertyFileInfolist;
    }

    public static int GetUSBCount()
    {
        return DeviceDescriptorQuery.GetUSBCount();
    }
}

public struct USBDeviceDescriptor
{
    public int PortNumber;
    public string UsbDeviceId;
    public string Manufacturer;
    public string Product;
    public string SerialNumber;
}
