using CalsaLin;

namespace HardwareAbstractionLayer
{
    public static class DeviceCollectionHelper
    {
        /// <summary>
        /// The connected devices as a configuration holds them: each device on its own, except a
        /// device on a host (LabJack, Modbus host), which the host stands for once with its
        /// hosted devices.
        /// </summary>
        public static List<IDeviceBase> GetAllConnectedDevices() => HardwareAbstraction.Instance.AllConnectedDevices()
            .Select(d => d is IHostedDevice { Host: not null } hosted ? hosted.Host : d).Distinct().ToList();
    }
}
