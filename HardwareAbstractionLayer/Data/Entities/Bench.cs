#nullable disable
using System.ComponentModel.DataAnnotations.Schema;
using CalsaLin;
using Newtonsoft.Json;

namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// The lab bench this program runs on: its unit choices, system limits and the statistics the
    /// background sync keeps up to date.
    /// </summary>
    public class Bench
    {
        public int BenchId { get; set; }
        public string Name { get; set; }
        public string MachineName { get; set; }
        public bool Online { get; set; } = true;
        public string ConfigUnitsPressure { get; set; }
        public string ConfigUnitsVolume { get; set; }
        public string ConfigUnitsTime { get; set; }
        public string ConfigUnitsTemperature { get; set; }
        public double? SystemMaxFlow { get; set; }
        public double? SystemMaxPressure { get; set; }
        public double? SystemMaxTemperature { get; set; }
        public int? LastOperatorId { get; set; }
        public string LastAutobenchVersion { get; set; }
        public double CurrentHighestFlow { get; set; }
        public double CurrentHighestPressure { get; set; }
        public double CurrentHighestTemperature { get; set; }
        public string CurrentFreeSpace { get; set; }
        public long? DateTimeLastSync { get; set; }
        /// <summary>
        /// Seconds the program has run on this bench, summed over all sessions.
        /// </summary>
        public long OperationTime { get; set; }
        /// <summary>
        /// JSON of the bench's current state, written by SetMetadata.
        /// </summary>
        public string Metadata { get; set; }

        /// <summary>
        /// Unix time of the last operation-time sync in this session; 0 until the first one.
        /// </summary>
        [NotMapped]
        public long LastOperationTimeSync { get; set; }

        /// <summary>
        /// Records the machine and the latest statistics as the bench's metadata.
        /// </summary>
        public void SetMetadata()
        {
            Metadata = JsonConvert.SerializeObject(new
            {
                Environment.MachineName,
                LastAutobenchVersion,
                CurrentHighestFlow,
                CurrentHighestPressure,
                CurrentHighestTemperature,
                CurrentFreeSpace,
            });
        }

        /// <summary>
        /// Adds the seconds since the last call to OperationTime and saves the bench with its
        /// metadata. The first call of a session only starts the count.
        /// </summary>
        public void DB_SynchronizeBenchOperationTime()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (LastOperationTimeSync != 0)
                OperationTime += now - LastOperationTimeSync;
            LastOperationTimeSync = now;
            _ = DatabaseContainer.Instance.UpdateBenchAsync(this);
        }
    }

    public class Brand
    {
        public int BrandId { get; set; }
        public string Name { get; set; }
    }

    public class DeviceType
    {
        public int DeviceTypeId { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// A device as the database knows it; a connected IDeviceBase is matched to it by DeviceId.
    /// </summary>
    public class Device : IScannable
    {
        public int DeviceId { get; set; }
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string SerialNumber { get; set; }
        public string AssetNumber { get; set; }
        public string Model { get; set; }
        public int? BrandId { get; set; }
        public Brand Brand { get; set; }
        public int? DeviceTypeId { get; set; }
        public DeviceType DeviceType { get; set; }
        public int? BenchId { get; set; }
        public int? ControllerId { get; set; }
        /// <summary>
        /// Unix time the device was last connected.
        /// </summary>
        public long? DateLastSeen { get; set; }
        public ICollection<DevicePropertyValue> DevicePropertyValue { get; set; } = new List<DevicePropertyValue>();
    }

    /// <summary>
    /// A saved setting of a device, by property name.
    /// </summary>
    public class DevicePropertyValue
    {
        public int DevicePropertyValueId { get; set; }
        public int DeviceId { get; set; }
        public int PropertyId { get; set; }
        public Property Property { get; set; }
        public string Value { get; set; }
    }

    public class UnitType
    {
        public int UnitTypeId { get; set; }
        public string Type { get; set; }
    }

    public class Unit
    {
        public int UnitId { get; set; }
        public string Symbol { get; set; }
        public int UnitTypeId { get; set; }
        public UnitType UnitType { get; set; }
    }

    /// <summary>
    /// A named property of recipe steps and devices, with the unit its values are stored in.
    /// </summary>
    public class Property
    {
        public int PropertyId { get; set; }
        public string Name { get; set; }
        public int? UnitId { get; set; }
        public Unit Unit { get; set; }
    }

    /// <summary>
    /// A stack of camera frames, or a snapshot, saved on disk under its name.
    /// </summary>
    public class RawImageStack
    {
        public int RawImageStackId { get; set; }
        public int DeviceId { get; set; }
        public int? RunId { get; set; }
        public int? PhaseId { get; set; }
        public string Name { get; set; }
        public bool IsSnapshot { get; set; }
        public long DateTimeStart { get; set; }
        public string MetadataJson { get; set; }
    }
}
