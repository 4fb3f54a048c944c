/*
 * Declares an analog LabJack sub-device whose port and reference port are marked
 * ConfigurableProperty.
 */
namespace CalsaLin;

public interface ILabJackAnalogSubDevice : ILabJackSubDevice, IHostedDevice
{
    [ConfigurableProperty]
    int LabJackAnalogPort { get; }

    [ConfigurableProperty]
    int LabJackAnalogPortReference { get; }
}
