/*
 * Holds each valve kind's needs, whether it uses a serial port or a LabJack and its default baud.
 * The constructor sets these once and the getters read them.
 */
using System.ComponentModel;
using GeneralServices;

namespace CalsaLin;public class ValveConfig:DeviceConfigBase{
public enum EnumTypes{[Description("Hanbay Valve")]HanbayValve=0,RobotisValve=1,[Description("LabJack Solenoid")]LabJackSolenoid=2,[Description("Keyto Rotary Valve")]KeytoRotaryValve=3}
private readonly EnumTypes Type;
/// <summary>
/// The cast does no range check, so a number outside the enum, such as 7, gives an unnamed value
/// instead of throwing.
/// </summary>
public static EnumTypes GetEnumType(int type)=>(EnumTypes)type;
bool UsesSerial=false;
bool UsesLabJack=false;
int DefaultBaud=19200;
public ValveConfig(EnumTypes type,bool enable=false):
base(enable){Type=type;
// Hanbay, Robotis and Keyto are serial devices. Keyto's default baud
// is 9600, the others keep 19200.
if(Type==EnumTypes.RobotisValve||Type==EnumTypes.HanbayValve|| Type==EnumTypes.KeytoRotaryValve)
{
	if (Type==EnumTypes.KeytoRotaryValve)
	DefaultBaud=9600;
	SetSerial();
}
if(Type==EnumTypes.LabJackSolenoid)
{
	// A solenoid sets only the LabJack flag, and its serial flag stays false.
	SetLabJack();
}
}
public void SetLabJack()=>UsesLabJack=true;
public void SetSerial()=>UsesSerial=true;
public override int GetTypeInt()=>(int)Type;
public override string GetLabel()=>Type.Description();
public bool GetSerial()=>UsesSerial;
public bool GetLabJack()=>UsesLabJack;
public int GetDefaultBaud()=>DefaultBaud;
}
