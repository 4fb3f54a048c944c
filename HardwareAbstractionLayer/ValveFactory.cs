/*
 * A singleton factory that gathers the settings for a new valve and builds it in Connect.
 * ResetFromDeviceType copies the chosen type's flags and default baud. The NewCOM and NewBaud
 * setters recompute ConnectEnabled from the port and the baud, while RelayPinAddress sets it from
 * whether a relay pin is chosen. Connect builds a Hanbay host with its sub-devices, a LabJack
 * solenoid on the chosen serial and relay pin, or a rotary valve that is initialized first, and
 * returns null for other types.
 */
using System;using System.Collections;using System.Collections.Generic;using System.ComponentModel;using System.Linq;using System.Threading.Tasks;using System.Management;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;public class ValveFactory:FactoryBase<ValveConfig,IEnumerable<IValve>>,INotifyPropertyChanged{

static readonly Lazy<ValveFactory> instance=new(()=>new());

public static ValveFactory Instance{get=>instance.Value;}
public string LabJackSerial{get;set;}=""; 

public override IList<ValveConfig> DeviceTypeList{get;
set;}=new List<ValveConfig>{
	new(ValveConfig.EnumTypes.HanbayValve,true),
	new(ValveConfig.EnumTypes.LabJackSolenoid,true),
	new(ValveConfig.EnumTypes.KeytoRotaryValve, true)
};

private string newCOM=null;
public override bool NewNeedsSerial{get;set;}=false;

/// <summary>
/// Used until ResetFromDeviceType sets the type's default baud.
/// </summary>
private int newBaud=1000000;
private RelayOut? _relayPinAddress;

public bool DisconnectEnabled{get;set;}=false;
private bool _isValveReverseActing;
private bool newNeedsLabJack=false;

ValveFactory(){}
public override IDictionary<int,string>DeviceTypes{get{Dictionary<int,string>choices=new();
// Every entry is listed whatever its enabled flag.
foreach(var valveType in DeviceTypeList){choices.Add(valveType.GetTypeInt(),valveType.GetLabel());
}
return choices;
}
}
public override bool SetConfigDeviceType(string devType){if(Enum.TryParse(devType,out ValveConfig.EnumTypes dev)){
NewType=(int)dev;
return true;
}
else return false;
}
public override void ResetFromDeviceType(int devType){NewType=devType;
if(NewType<0)return;
var valveType=DeviceTypeList.First(x=>x.GetTypeInt()==NewType);
AuditLogger.Info("New Valve Type: "+ valveType.GetLabel(),"GENERAL");
// This value is replaced soon after, because the NewBaud setter below recomputes ConnectEnabled
// from the baud and the port.
ConnectEnabled=valveType.GetEnabled();
NewNeedsSerial=valveType.GetSerial();
NewNeedsLabJack=valveType.GetLabJack();
NewBaud=valveType.GetDefaultBaud();
}
public override bool CanConfigDeviceConnect(){
switch(NewType){
case(-1):throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection");
case(int)ValveConfig.EnumTypes.HanbayValve:
case(int)ValveConfig.EnumTypes.RobotisValve:
case((int)ValveConfig.EnumTypes.KeytoRotaryValve):
return SerialDevice.IsSerialPortAvailable(NewCOM);
case((int)ValveConfig.EnumTypes.LabJackSolenoid):
// A solenoid can connect only when LabJackSerial is among the connected LabJacks.
return LabJackConnector.ConnectedLabJackSerials.Any(lj=>lj==LabJackSerial.ToString());
default:return false;
}
}
public override IEnumerable<string>GetAcceptableUsbTypes(int deviceType){switch(deviceType){
case(int)ValveConfig.EnumTypes.HanbayValve:return new List<string>(){"USB-RS485"};
case((int)ValveConfig.EnumTypes.KeytoRotaryValve):return new List<string>(){"FTDI"};
default:return base.GetAcceptableUsbTypes(deviceType);
	}
}

public override int GetBAUD()=>NewBaud;
public override async Task<IEnumerable<IValve>>Connect(Device device=null){ValveConfig.EnumTypes type=ValveConfig.GetEnumType(NewType);
List<IValve>valves=new();
switch(type){
case ValveConfig.EnumTypes.HanbayValve:
IValveControllerHost valveHost=new HanbayValveHost(NewCOM,NewBaud,maxAddressTries:1,startingAdress:1);
valveHost.SetType(ValveConfig.EnumTypes.HanbayValve.ToString());
IEnumerable<IModbusSlave>newValves=valveHost.ConnectSubDevices(subDeviceConfig);
// Valves are added only if every sub-device is an IValve; otherwise the list stays empty.
if(newValves.All(v=>v is IValve))
valves.AddRange(newValves.Select(v=>v as IValve));					

NewSerialNumber=null;
ConnectEnabled=false;
// Integrate into Collection
foreach(var devValve in valves){devValve.SetType(ValveConfig.GetEnumType(NewType).ToString());
devValve.DeviceNumber=HardwareAbstraction.Instance.GetNewDeviceNumber();
}
//Have to start streamin a bit lower here because SetLogging is triggered by these devices Property Changed
valveHost.StartStreaming();
// Cast throws if any sub-device is not a HanbayValve.
IEnumerable<HanbayValve>hanbays=newValves.Cast<HanbayValve>();
foreach(var hanbayValve in hanbays){
hanbayValve.StartStreaming();
}
break;
case ValveConfig.EnumTypes.LabJackSolenoid:{
if(!RelayPinAddress.HasValue){
ErrorLogger.Warning("No Relay Pin Address Chosen!",null,"VALVE");
// Without a relay pin, no valve is built and the caller gets null.
return null;
}
IValve newValve=new LabJackSolenoidValve(LabJackSerial,RelayPinAddress.Value){IsReverseActing=IsValveReverseActing};
newValve.SetType(ValveConfig.EnumTypes.LabJackSolenoid.ToString());
valves.Add(newValve);
break;
}
case ValveConfig.EnumTypes.KeytoRotaryValve:
NewNeedsSerial=true;
IValve usbValve=new RotaryValve(NewCOM,NewBaud);
// Initialization is awaited before the valve is typed and returned.
await usbValve.InitializeValve();
usbValve.SetType(ValveConfig.EnumTypes.KeytoRotaryValve.ToString());
valves.Add(usbValve);
break;
default:
return null;
}
return await Task.FromResult(valves.Select(v=>v));
}

#region set from LJconfigs
[UseConfigProperty("PinAddress")]
public override void SetLabJackRLYOUT(string relayPinAddress) 
{
	try{
		// Converts the description text to a RelayOut; any failure clears the pin, which also sets
		// ConnectEnabled false.
		RelayPinAddress=(RelayOut)relayPinAddress.FromDescription(typeof(RelayOut));
	}catch(Exception e){RelayPinAddress=null;}
}
[UseConfigProperty("IsReverseActing")]
public void SetIsReverseActing(bool isReverseActing)
{
	IsValveReverseActing=isReverseActing;
}

public override void SetSerialNumber(string serialNumber)
{base.SetSerialNumber(serialNumber);
	LabJackSerial=serialNumber;
}
public override void SetLabJackSerial(string labJack)
{
	LabJackSerial=labJack;
}
#endregion

#region properties

public override int NewBaud{get{return newBaud;
}
set{newBaud=value;
AuditLogger.Info($"Changing Valve Baud Rate: {value}","GENERAL");
	// Recomputed on every set, so this setter can turn ConnectEnabled off as well as on.
	ConnectEnabled=newBaud>0&&newCOM!=null;
}}

public override string NewCOM{get{return newCOM;
}
set{newCOM=value;
AuditLogger.Info("Changing Valve COM: "+value,"GENERAL");
	ConnectEnabled=newBaud>0&&newCOM!=null;
}}
public override bool NewNeedsLabJack{get=>newNeedsLabJack;
    set
    {
        if (newNeedsLabJack == value) return;
        newNeedsLabJack = value;
        
    }
}
public override bool NewIsDigitalOutLabjack => newNeedsLabJack;
public override bool NewIsNormalLabjack => false;

public override bool ConnectEnabled{get;set;}
public RelayOut? RelayPinAddress{get=>_relayPinAddress;
	set
	{
		SetAndNotify(ref _relayPinAddress,value);
		// ConnectEnabled follows whether a pin is set and overrides any earlier result from the
		// port and baud.
		ConnectEnabled=RelayPinAddress.HasValue;
	}
}
#endregion
public bool IsValveReverseActing{get=>_isValveReverseActing;
	set
	{SetAndNotify(ref _isValveReverseActing,value);
	}
}
}
