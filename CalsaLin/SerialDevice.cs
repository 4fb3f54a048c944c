/*
 * Builds the serial-port device list that GenerateUsbDescriptors caches and CombineUsbInfos fills
 * in. GetUsbDescriptors queries WMI for Plug and Play entities of one device class and keeps those
 * whose name contains "(co". It then asks each entity for a set of device properties. From the
 * friendly-name and bus-reported-description entries it builds one USBDeviceInfo per sanitized
 * device ID, reading the COM port from the registry and keeping only IDs that mention USB or FTDI.
 */
namespace CalsaLin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using GeneralServices;
using Microsoft.Win32;

public partial class SerialDevice
{
	/// <summary>
	/// Queries WMI for serial port devices and collects their sanitized device ID, COM port and friendly name.
	/// </summary>
	/// <returns>List of USBDeviceInfo objects that contain relevant USB info.</returns>
	public static IEnumerable<USBDeviceInfo> GetUsbDescriptors()
	{
		var deviceInfo = new List<USBDeviceInfo>();
		var entityClassQueryString = "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\"";
		var objectCollection = new ManagementObjectSearcher(null, entityClassQueryString).Get();

		foreach (var queryObj in objectCollection)
		{
			if (queryObj is not ManagementObject usbEntityObject)
				continue;

			var caption = usbEntityObject["Caption"];
			var name = usbEntityObject["Name"] as string;

			// A name such as "USB Serial Port (COM3)" passes this case-insensitive check, and
			// entities without it are skipped.
			if (name == null || name.IndexOf("(co", StringComparison.OrdinalIgnoreCase) < 0)
				continue;

			string[] propNameArray = {
				"DEVPKEY_Device_FriendlyName",
				"DEVPKEY_Device_BusReportedDeviceDesc",
				"DEVPKEY_Device_DeviceDesc",
				"DEVPKEY_Device_BusNumber",
				"DEVPKEY_DeviceInterface_FriendlyName",
				"DEVPKEY_DrvPkg_DetailedDescription",
				"DEVPKEY_Device_HardwareIds",
				"DEVPKEY_Device_LocationPaths",
				"DEVPKEY_Device_Manufacturer",
				"DEVPKEY_Device_Driver",
				"DEVPKEY_Device_DriverInfPath",
				"DEVPKEY_Device_DriverDate",
				"DEVPKEY_Device_Class",
				"DEVPKEY_Device_Address",
				"DEVPKEY_Device_EnumeratorName",
			};
			var parms = new object[] { propNameArray, null };

			_ = usbEntityObject.InvokeMethod("GetDeviceProperties", parms);

			// GetDeviceProperties writes its result array into the second slot of parms, which is
			// read back here.
			var usbProps = (ManagementBaseObject[])parms[1];

			if (usbProps.Length == 0) // Error
				continue;

			foreach (var mo in usbProps)           //Currently returns Device instance ID, key and keyname
			{
				var props = mo.Properties;

				var propList = mo.Properties.OfType<PropertyData>().ToList();
				var devIdProp = mo.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "DeviceID");
				var keyProp = mo.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "key");
				var keyNameProp = mo.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "KeyName");
				var keyValProp = mo.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data");

				// Only these two keys go on to build an entry, so one device can yield two
				// candidates with different FriendlyName values.
				if (keyNameProp?.Value.ToString() != "DEVPKEY_Device_BusReportedDeviceDesc" && keyNameProp?.Value.ToString() != "DEVPKEY_Device_FriendlyName")
					continue;

				var castVal = keyValProp?.Value.ToString() ?? string.Empty;
				if (castVal != null && castVal.Contains("System.String[]"))
				{
					castVal = string.Empty;
					foreach (var val in (string[])keyValProp?.Value)
						castVal += val.ToString() + ", ";
				}

				// Registry.GetValue gives null when the key is absent and "" when PortName is
				// missing, so ComPort can be null or empty.
				var p = Registry.GetValue(
					@"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Enum\"
						+ $"{(devIdProp?.Value.ToString())}" + @"\Device Parameters",
					"PortName", "")?.ToString();

				// Removes every character other than letters, digits and hyphens. For example,
				// "USB\VID_0403&PID_6001\A1" becomes "USBVID0403PID6001A1", the form
				// CombineUsbInfos matches against.
				var saniDevId = SanitizeString().Replace((devIdProp?.Value.ToString() ?? ""), "");
				var currentDevice = new USBDeviceInfo
				{
					SanitizedDeviceId = saniDevId,
					ComPort = p,
					FriendlyName = keyValProp?.Value.ToString(),
				};

				if (devIdProp?.Value == null)
					continue;

				var isUsb = devIdProp?.Value.ToString().Contains("USB", StringComparison.CurrentCultureIgnoreCase) == true;
				var isFtdi = devIdProp?.Value.ToString().Contains("FTDI", StringComparison.CurrentCultureIgnoreCase) == true;

				if (!isUsb && !isFtdi)
					continue;

				// The first candidate for a sanitized ID wins, so the order of the returned
				// properties decides which friendly name is kept.
				var isAlreadyInList = deviceInfo.Any(d => d.SanitizedDeviceId == currentDevice.SanitizedDeviceId);

				if (!isAlreadyInList)
					deviceInfo.Add(currentDevice);
			}
		}

		return deviceInfo;
	}

	// Generated via .NET Compilation
	[GeneratedRegex("[^a-zA-Z0-9\\-]")]
	private static partial Regex SanitizeString();
}
