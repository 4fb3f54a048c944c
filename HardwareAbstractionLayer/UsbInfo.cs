/*
 * Builds a static list of attached USB devices from WMI. LookUpUsbDeviceAddresses reads
 * Win32_USBControllerDevice and keeps the device IDs that contain USB. GetUsbDevices looks each of
 * these up in Win32_PnPEntity, and GenerateUsbInfo parses VID, PID and serial from each DeviceID
 * into the shared list.
 */
using System.Management;
using GeneralServices;

namespace CalsaLin;public class UsbInfo{static List<UsbWindowsDeviceInfo>attachedUsbDevices=new List<UsbWindowsDeviceInfo>();public static List<UsbWindowsDeviceInfo>AttachedUsbDevices{get=>attachedUsbDevices;
set=>attachedUsbDevices=value;
}
/// <summary>
/// Clearing first makes each call replace the list rather than append to it.
/// </summary>
public static void GenerateUsbInfo(){AttachedUsbDevices.Clear();
IList<ManagementBaseObject>usbDeviceList=GetUsbDevices();
foreach(var usbDevice in usbDeviceList){UsbWindowsDeviceInfo info=new UsbWindowsDeviceInfo();
foreach(var x in usbDevice.Properties){if(x.Name=="DeviceID")info.DeviceId=(string)x.Value;
}
string properties=(string)usbDevice["DeviceID"];
try{if(properties.Contains("VID_")&&properties.Contains("PID_")){
char separator=(properties.Contains('&'))?'&':'+';
string[]deviceParse=properties.Split('\\');
// For example, "USB\VID_12AB&PID_34CD\SN01" splits into three parts; the middle one splits on '&'
// into "VID_12AB" and "PID_34CD", giving vid "12AB", pid "34CD" and serial "SN01".
string[]parameters=deviceParse[deviceParse.Length-2].Split(separator);
string vid=new string(parameters[0].Split('_').LastOrDefault()?.ToCharArray().Where(c=>char.IsLetterOrDigit(c)).ToArray());
string pid=new string(parameters[1].Split('_').LastOrDefault()?.ToCharArray().Where(c=>char.IsLetterOrDigit(c)).ToArray());
string serial=new string(deviceParse[deviceParse.Length-1]?.ToCharArray().Where(c=>char.IsLetterOrDigit(c)).ToArray());
info.Vid=vid?.ToUpper();
info.Pid=pid?.ToUpper();
info.SerialNumber=serial?.ToUpper();
}
}catch(Exception ex){ErrorLogger.Critical("Error trying to parse USB devices",ex,"SYSTEM",true);
}
// The entry is added even when parsing fails or the ID has no VID or PID, with only DeviceId
// filled.
AttachedUsbDevices.Add(info);
}
}
//Uses System.Management to get currently plugged in devices

static readonly string[]separator={"DeviceID="};
public static IList<ManagementBaseObject>GetUsbDevices(){//Returns list of usb devices
IList<string>devices=LookUpUsbDeviceAddresses();
List<ManagementBaseObject>usbDevices=new List<ManagementBaseObject>();
foreach(var device in devices){ManagementObjectCollection moc=
QueryMi("Select * from Win32_PnPEntity where PNPDeviceID = "+device);
foreach(ManagementBaseObject obj in moc){
usbDevices.Add(obj);
}
}
return usbDevices;
}

//Gets 'Dependent' key value of Querried Modified Infos collection
public static IList<string>LookUpUsbDeviceAddresses(){ManagementObjectCollection moc=QueryMi("Select * from Win32_USBControllerDevice");
List<string>addresses=new List<string>();
foreach(ManagementBaseObject obj in moc){
string address=(string)obj.GetPropertyValue("Dependent");
// Keeps only the text after the first "DeviceID=".
address=address.Split(separator,2,StringSplitOptions.None)[1];
// The match on USB ignores case.
if(address.Contains("USB",StringComparison.InvariantCultureIgnoreCase))addresses.Add(address);
}
return addresses;
}

//Executes an arbitrarry query accorndgly to a string query
public static ManagementObjectCollection QueryMi(string query){using var searcher=new ManagementObjectSearcher(query);
return searcher.Get();
}
}
