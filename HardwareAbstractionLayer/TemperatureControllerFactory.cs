/*
 * A singleton factory that collects the settings for a new temperature controller through setters,
 * then builds the controller objects in Connect. ResetFromDeviceType picks an entry from
 * DeviceTypeList and copies what that type needs into flags: a serial port, a LabJack input, a
 * differential pair, a serial number or an existing group. Each input setter turns ConnectEnabled
 * on once the input its type needs is present, and changing the type turns it off, so callers set
 * the type first, then the inputs, then call Connect. Connect builds the controllers for the
 * stored type, clears the per-device inputs, numbers each controller, attaches logging and starts
 * streaming.
 */
using System;using System.Collections.Generic;using System.ComponentModel;using System.Linq;using System.Threading.Tasks;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;public class TemperatureControllerFactory:FactoryBase<TemperatureControllerConfig,IEnumerable<ITemperatureController>>,INotifyPropertyChanged{

/// <summary>
/// Created on first read of Instance; the private constructor leaves this as the only instance.
/// </summary>
static readonly Lazy<TemperatureControllerFactory> instance=new(()=>new());

public static TemperatureControllerFactory Instance{get=>instance.Value;}

public override IList<TemperatureControllerConfig> DeviceTypeList{get;
// Every entry is created with its enabled flag true, so DeviceTypes offers all seven types.
set;}=new List<TemperatureControllerConfig>{
	new(TemperatureControllerConfig.EnumTypes.Peldenor,true),
	new(TemperatureControllerConfig.EnumTypes.PeldenorPT,true),
	new(TemperatureControllerConfig.EnumTypes.PeldenorHybrid,true),
	new(TemperatureControllerConfig.EnumTypes.LinearLabJack,true),
	new(TemperatureControllerConfig.EnumTypes.DifferentialLabJack,true),
	new(TemperatureControllerConfig.EnumTypes.TempGroup,true),
	new(TemperatureControllerConfig.EnumTypes.JulaboME,true),
};

/// <summary>
/// NewLabJack is an index into this list, so the list must be the one it was looked up in.
/// </summary>
public List<LabJackHost> ConnectedLabjacks=new();

private string newCOM=null;
public override bool NewNeedsSerial{get;set;}=false;

public override bool NewHasSerialNumber{get;set;}=false;

public override bool NewHasExistingGroup{get;set;}=false;

private string newSerialNumber=null;
private int newBaud=9600;
private int newDeviceId=0;
/// <summary>
/// -1 means no type chosen yet; CanConfigDeviceConnect throws on it.
/// </summary>
private int newType=-1;
public override bool NewNeedsLabJack{get;set;}=false;
public override bool NewIsDifferential{get;set;}=false;
public int NewLabJack{get;set;}=-1;

private string newLabJackAIN=null;
private (string p,string n)newLabJackAINDiff=(null,null);
public override bool ConnectEnabled{get;set;}=false;
bool isEnabled=false;

/// <summary>
/// Only enabled entries are offered, keyed by type integer; two entries with the same type integer
/// would make Dictionary.Add throw.
/// </summary>
TemperatureControllerFactory(){}public override IDictionary<int,string>DeviceTypes{get{Dictionary<int,string>choices=new();
foreach(var tempType in DeviceTypeList){if(tempType.GetEnabled())choices.Add(tempType.GetTypeInt(),tempType.GetLabel());
}
return choices;
}
}
public override bool SetConfigDeviceType(string devType){if(Enum.TryParse(devType,out TemperatureControllerConfig.EnumTypes dev)){
NewType=(int)dev;
return true;
}
else return false;
}
/// <summary>
/// NewType is set first, and its setter clears ConnectEnabled when the type changes. The default
/// baud is stored in its backing field, so the previous type's port cannot turn ConnectEnabled back
/// on. A negative type stops after the type is stored.
/// </summary>
public override void ResetFromDeviceType(int devType){NewType=devType;
if(NewType<0)return;
// For a non-negative type with no matching entry, First throws InvalidOperationException.
var tempType=DeviceTypeList.First(x=>x.GetTypeInt()==NewType);
isEnabled=tempType.GetEnabled();
NewNeedsSerial=tempType.GetSerial();
NewNeedsLabJack=tempType.GetLabJack();
NewIsDifferential=tempType.GetDifferential();
NewHasSerialNumber=tempType.GetSerialNumber();
NewHasExistingGroup=tempType.GetGroups();
newBaud=tempType.GetDefaultBaud();
// A group needs no port or input, so it can connect as soon as its type is chosen.
if(NewType==(int)TemperatureControllerConfig.EnumTypes.TempGroup){
ConnectEnabled=true;
}
// Writing the backing fields rather than the properties clears the previous type's inputs without
// running setters that could enable Connect.
newSerialNumber=null;
newCOM=null;
newLabJackAIN=null;
}
public override bool CanConfigDeviceConnect(){
switch(NewType){
case(-1):throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection");
case(int)TemperatureControllerConfig.EnumTypes.Peldenor:
case(int)TemperatureControllerConfig.EnumTypes.PeldenorPT:
case(int)TemperatureControllerConfig.EnumTypes.PeldenorHybrid:
// Serial types can connect only when the port in NewCOM is available.
case(int)TemperatureControllerConfig.EnumTypes.JulaboME:return SerialDevice.IsSerialPortAvailable(NewCOM);
case(int)TemperatureControllerConfig.EnumTypes.TempGroup:return true;
default:return false;
}
}public override IEnumerable<string>GetAcceptableUsbTypes(int deviceType){switch(deviceType){
// The default label comes first, but C# picks the case by value, so the listed types still get
// their own USB names.
default:return base.GetAcceptableUsbTypes(deviceType);
case(int)TemperatureControllerConfig.EnumTypes.Peldenor:
case(int)TemperatureControllerConfig.EnumTypes.PeldenorPT:
case(int)(TemperatureControllerConfig.EnumTypes.PeldenorHybrid):
return new List<string>(){"USB-RS485"};
case(int)(TemperatureControllerConfig.EnumTypes.JulaboME):return new List<string>(){"Chipi-X"};
}
}

public void SetLabJacks(List<LabJackHost> incomingLabjacks){ConnectedLabjacks=incomingLabjacks;}
/// <summary>
/// The list is refreshed from LabJackConnector before the search so the index matches it; FindIndex
/// gives -1 when no serial matches.
/// </summary>
public override void SetLabJackSerial(string labJack){SetLabJacks(LabJackConnector.ConnectedLabJacks);NewLabJack=ConnectedLabjacks.FindIndex(lj=>lj.SerialNumber==labJack);}
public override void SetLabJackAIN(string labJackAIN){NewLabJackAIN=labJackAIN;}
public override void SetLabJackAINDiffString(string labJackAINDiff){NewLabJackAINDiffString=labJackAINDiff;}

public override async Task<IEnumerable<ITemperatureController>> Connect(Device device=null){List<ITemperatureController>temperatureControllers=new();
IPeldenorTemperatureControllerHost newTemperatureHost=null;
var type=TemperatureControllerConfig.GetEnumType(newType);switch(type){
case(TemperatureControllerConfig.EnumTypes.Peldenor):
newTemperatureHost=new PeldenorTemperatureControllerHost(NewCOM,NewBaud,true,101,5);
IEnumerable<ITemperatureController>regControllers=
newTemperatureHost.ConnectSubDevices(subDeviceConfig).Select(t=>t as ITemperatureController);
temperatureControllers.AddRange(regControllers);
break;
case(TemperatureControllerConfig.EnumTypes.PeldenorPT):
newTemperatureHost=new PeldenorPlatinumTemperatureControllerHost(NewCOM,NewBaud,true,1,5);
IEnumerable<ITemperatureController>platControllers=
newTemperatureHost.ConnectSubDevices(subDeviceConfig).Select(t=>t as ITemperatureController);
temperatureControllers.AddRange(platControllers);
break;
case(TemperatureControllerConfig.EnumTypes.PeldenorHybrid):
newTemperatureHost=new PeldenorHybridTemperatureControllerHost(NewCOM,NewBaud,true,1,5);
IEnumerable<ITemperatureController>hybridControllers=
newTemperatureHost.ConnectSubDevices(subDeviceConfig).Select(t=>t as ITemperatureController);
temperatureControllers.AddRange(hybridControllers);
break;
case(TemperatureControllerConfig.EnumTypes.LinearLabJack):
case(TemperatureControllerConfig.EnumTypes.DifferentialLabJack):
var labJack=ConnectedLabjacks[NewLabJack];
// A linear sensor reads the single AIN input, while a differential one gets the positive and
// negative pair as a Tuple.
temperatureControllers.Add(type==TemperatureControllerConfig.EnumTypes.LinearLabJack?new TemperatureSensorLabJack(labJack,NewLabJackAIN):new TemperatureSensorLabJack(labJack,NewLabJackAINDiff.ToTuple()));
labJack.ContinuousCheckForValues();
break;
case(TemperatureControllerConfig.EnumTypes.TempGroup):
// A group returns early, skipping the input reset and the streaming loop. For a device with
// DeviceId 0, the group gets the default nickname, a null id, the current bench and a name with
// the Unix time appended. Any other device supplies its own values.
var group=new TemperatureControlGroup();if(device!=null){
group.Nickname=device.DeviceId==0?"New Temp Group":device.Nickname;
group.DeviceId=device.DeviceId==0?null:device.DeviceId;
group.BenchId=device.DeviceId==0?HardwareAbstraction.Instance.CurrentBench?.BenchId:device.BenchId;
group.Name=device.DeviceId==0?$"{group.Name}_{HALib.UnixTime()}":device.Name;
}
group.SetType(TemperatureControllerConfig.GetEnumType(newType).ToString());
return new List<ITemperatureController>(){group};
case(TemperatureControllerConfig.EnumTypes.JulaboME):
var newJulabo=new JulaboSerialWaterBath(NewCOM,NewBaud);
temperatureControllers.Add(newJulabo);
break;
default:
return null;
}
// The setters ignore null for enabling, so this reset leaves ConnectEnabled false until new input
// arrives.
NewSerialNumber=null;
NewLabJackAIN=null;
NewLabJackAINDiff=(null,null);
ConnectEnabled=false;

// Integrate into Collection
foreach(var temperatureController in temperatureControllers){
temperatureController.SetType(TemperatureControllerConfig.GetEnumType(newType).ToString());
temperatureController.DeviceNumber=HardwareAbstraction.Instance.GetNewDeviceNumber();
SetLoggingClass(temperatureController);
AuditLogger.Info("Start Streaming Temperature Sensor "+temperatureController.Nickname+"...","GENERAL");
(temperatureController as IModbusSlave)?.StartStreaming();
}
// The host starts streaming only after its sub-devices are numbered and logged. It is null for
// Julabo baths.
// The host carries the type too, so a saved host is connected again by the same type.
newTemperatureHost?.SetType(TemperatureControllerConfig.GetEnumType(newType).ToString());
newTemperatureHost?.StartStreaming();
// The list is already complete; Task.FromResult only wraps it for the async signature.
return await Task.FromResult(temperatureControllers);
}

#region properties

public override int NewBaud{get{return newBaud;
}
set{newBaud=value;
// Turns ConnectEnabled on only for an enabled serial type with a port and a positive baud; these
// setters never turn it off.
if(isEnabled&&NewNeedsSerial&&newCOM!=null&&newBaud>0){ConnectEnabled=true;
	}
}
}

public override string NewCOM{get{return newCOM;
}
set{newCOM=value;
if(isEnabled&&NewNeedsSerial&&newCOM!=null&&newBaud>0)ConnectEnabled=true;
}
}

public override string NewSerialNumber{get{return newSerialNumber;
}
set{newSerialNumber=value;
if(isEnabled&&NewHasSerialNumber&&newSerialNumber!=null)ConnectEnabled=true;
}
}override public int NewDeviceId{get=>newDeviceId;
set{newDeviceId=value;
// int.MinValue counts as no device id chosen.
if(isEnabled&&NewHasExistingGroup&&newDeviceId!=int.MinValue)ConnectEnabled=true;
}
}
public override int NewType{get{return newType;
}
// Setting the same type keeps ConnectEnabled; a different type clears it.
protected set{if(newType!=value)ConnectEnabled=false;
newType=value;
}
}
/// <summary>
/// Every type falls to the default, so this always returns an empty list.
/// </summary>
public override List<string>SerialNumberList{get{switch(NewType){
default:return new List<string>();
}
}
}
public override bool NewIsNormalLabjack=>NewNeedsLabJack&&!NewIsDifferential;
public string NewLabJackAIN{get{return newLabJackAIN;
}
// An unchanged value returns early and cannot re-enable Connect.
set{if(newLabJackAIN==value)return;
newLabJackAIN=value;
if(isEnabled&&NewNeedsLabJack&&newLabJackAIN!=null)
{ConnectEnabled=true;
}}}
/// <summary>
/// Formats the pair as "p, n"; with both parts null it reads ", ".
/// </summary>
public string NewLabJackAINDiffString{get=>$"{newLabJackAINDiff.p}, {newLabJackAINDiff.n}";
set{if(NewLabJackAINDiffString==value)return;
if(value==null)return;
// For example, "AIN0, AIN1" becomes ("AIN0","AIN1") after trimming; a value with no comma makes
// parsed[1] throw IndexOutOfRangeException.
var parsed=value.Split(',');
NewLabJackAINDiff=(parsed[0].Trim(),parsed[1].Trim());
}}
public(string p,string n)NewLabJackAINDiff{get=>newLabJackAINDiff;
set{if(newLabJackAINDiff.p==value.p&&newLabJackAINDiff.n==value.n)return;
newLabJackAINDiff=value;
// Either side being set is enough to enable Connect.
if(isEnabled&&NewNeedsLabJack&&NewIsDifferential&&
(newLabJackAINDiff.p!=null||newLabJackAINDiff.n!=null))
{ConnectEnabled=true;
}}}
#endregion
}
