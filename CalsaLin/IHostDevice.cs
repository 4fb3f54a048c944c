/*
 * Declares devices that host sub-devices. They can list and remove sub-devices, and in the generic
 * form connect typed sub-devices from an optional JSON array config that defaults to null.
 */
using Newtonsoft.Json.Linq;

namespace CalsaLin
{
    public interface IHostDevice : IDeviceBase
    {
        bool IsCommunicationGood { get; }

        IEnumerable<IDeviceBase> GetDevices();
        bool RemoveSubDevice(IDeviceBase device);
    }

    public interface IHostDevice<T> : IHostDevice where T : IDeviceBase
    {
        IEnumerable<T> ConnectSubDevices(JArray? subDeviceConfig = null);
    }
}
