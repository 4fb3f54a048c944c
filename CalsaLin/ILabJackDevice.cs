/*
 * ConnectSubDevices yields analog sub-devices, while AttachedDevices uses the wider
 * ILabJackSubDevice type, which digital sub-devices also implement.
 */
namespace CalsaLin;

public interface ILabJackDevice : IDeviceBase, IHostDevice<ILabJackAnalogSubDevice>
{
    List<string> AnalogInListAvailable { get; }
    List<(string Name, string Description)> DifferentialListAvailable { get; }
    List<ILabJackSubDevice> AttachedDevices { get; }
}
