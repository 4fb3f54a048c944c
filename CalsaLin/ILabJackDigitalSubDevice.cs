/*
 * Declares a hosted digital LabJack sub-device with a RelayOut pin and a reverse-acting flag.
 */
namespace CalsaLin;

public interface ILabJackDigitalSubDevice : ILabJackSubDevice, IHostedDevice
{
    bool IsReverseActing { get; set; }
    RelayOut PinAddress { get; set; }
}
