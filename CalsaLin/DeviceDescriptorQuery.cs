using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace CalsaLin;

/// <summary>
/// Reads the descriptors of the USB devices attached to this machine through WMI: the device
/// instance ID (USB\VID_xxxx&amp;PID_yyyy\serial), the manufacturer, the product string the device
/// reports on the bus, its serial number and the hub port it sits on.
/// </summary>
public static class DeviceDescriptorQuery
{
    private const string UsbDeviceQuery = "SELECT * FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\\\VID%'";

    public static List<USBDeviceDescriptor> GetDeviceDescriptors()
    {
        var descriptors = new List<USBDeviceDescriptor>();
        using var searcher = new ManagementObjectSearcher(UsbDeviceQuery);
        foreach (var device in searcher.Get().OfType<ManagementObject>())
        {
            var deviceId = device["PNPDeviceID"] as string ?? "";
            var parms = new object[] { new[] { "DEVPKEY_Device_BusReportedDeviceDesc", "DEVPKEY_Device_Address" }, null };
            device.InvokeMethod("GetDeviceProperties", parms);
            var properties = (parms[1] as ManagementBaseObject[] ?? [])
                .ToDictionary(p => p["KeyName"] as string ?? "", p => p.Properties.OfType<PropertyData>().FirstOrDefault(d => d.Name == "Data")?.Value);

            // The last part of the instance ID is the device's serial number unless Windows made it
            // up, which it marks with '&'.
            var instance = deviceId.Split('\\').Last();
            descriptors.Add(new USBDeviceDescriptor
            {
                PortNumber = properties.GetValueOrDefault("DEVPKEY_Device_Address") is uint port ? (int)port : 0,
                UsbDeviceId = deviceId,
                Manufacturer = device["Manufacturer"] as string,
                Product = properties.GetValueOrDefault("DEVPKEY_Device_BusReportedDeviceDesc") as string ?? device["Description"] as string,
                SerialNumber = instance.Contains('&') ? "" : instance
            });
        }

        return descriptors;
    }

    public static int GetUSBCount() => GetDeviceDescriptors().Count;
}
