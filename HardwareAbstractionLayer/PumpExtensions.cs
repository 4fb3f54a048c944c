using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// Finds a device's saved row before the device is registered, so a factory can give it its
    /// DeviceId and saved settings (such as the syringe) at connect.
    /// </summary>
    public static class PumpExtensions
    {
        /// <summary>
        /// The row with the device's name on its bench whose saved ComPort is the device's port.
        /// </summary>
        public static Task<(bool isFound, Device resultDevice)> TryGetDeviceByNameBenchAndComPortAsync(this IDeviceBase device)
        {
            var comPort = (device as ISerialDevice)?.ComPort;
            return Find(device, d => d.DevicePropertyValue.Any(v => v.Property.Name == "ComPort" && v.Value == comPort));
        }

        /// <summary>The row with the device's name on its bench.</summary>
        public static Task<(bool isFound, Device resultDevice)> TryGetDeviceByNameBenchAsync(this IDeviceBase device) =>
            Find(device, d => true);

        private static async Task<(bool, Device)> Find(IDeviceBase device, System.Linq.Expressions.Expression<Func<Device, bool>> match)
        {
            string name = device.Name;
            int? benchId = device.BenchId;
            var found = await TaskHandlingLib.Run(() =>
            {
                using var ctx = DatabaseContainer.NewContext();
                return ctx.Device.AsNoTracking().Where(d => d.Name == name && d.BenchId == benchId).Where(match)
                    .OrderByDescending(d => d.DateLastSeen).Select(d => (int?)d.DeviceId).FirstOrDefault();
            });
            var row = found == null ? null : await DatabaseContainer.GetDeviceByDeviceId(found.Value);
            return (row != null, row);
        }
    }
}
