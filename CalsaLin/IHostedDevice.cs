/*
 * Gives a sub-device an identifier and a read-only link to its host.
 */
namespace CalsaLin;

public interface IHostedDevice
{
    string SubDeviceIdentifier { get; set; }
    IHostDevice Host { get; }
}
