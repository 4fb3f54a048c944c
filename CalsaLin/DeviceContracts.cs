namespace CalsaLin;

/// <summary>
/// A device that a LabJack host serves on one of its channels.
/// </summary>
public interface ILabJackSubDevice : IDeviceBase
{
}

/// <summary>
/// Pause in milliseconds after a queued bus command (<see cref="QueuedComRequest"/>'s delay), so
/// that a controller settles after a write before it is asked again. The host caps it at 50 ms.
/// </summary>
public static class Priorities
{
    public const int ConfigureValue = 50;
    public const int Manual_Setting_GetValue = 20;
    public const int ReadValue = 0;
}

/// <summary>
/// One USB device as Windows lists it: its device instance ID and the vendor ID, product ID and
/// serial number read from it.
/// </summary>
public class UsbWindowsDeviceInfo
{
    public string DeviceId { get; set; }
    public string Vid { get; set; }
    public string Pid { get; set; }
    public string SerialNumber { get; set; }
}
