/*
 * Declares a minimal sensor contract: a settable temperature reading.
 */
namespace CalsaLin;

public interface ITemperatureSensor : IDeviceBase
{
    double Temperature { get; set; }
}
