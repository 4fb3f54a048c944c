/*
 * Keeps the serial numbers from the latest TinCanConnector discovery, lets a caller pick a sensor
 * type and serial number, and builds a TinCan sensor from that choice. RefreshSerialNumbers starts
 * a discovery, and the TinCansUpdated handler stores the result and raises SensorListUpdated. A
 * caller sets NewType through SetConfigDeviceType or ResetFromDeviceType, then sets
 * NewSerialNumber, which updates ConnectEnabled. Connect uses the selection and then clears it.
 * The config class maps its one enum value to an int and to the label in its Description
 * attribute.
 */
using System.ComponentModel;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public class DensityViscositySensorConfig : DeviceConfigBase
    {
        public enum EnumTypes
        {
            [Description("XtalX TCSC")]
            TinCan
        }

        private readonly EnumTypes Type;

        public DensityViscositySensorConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;
        }

        /// <summary>
        /// A plain cast, so 0 gives TinCan.
        /// </summary>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;
        public override int GetTypeInt() => (int)Type;
        public override string GetLabel() => EnumHelper.Description(Type);
    }

    /// <summary>
    /// Singleton factory of density/viscosity sensors (XtalX TCSC), found by the xtalx discovery
    /// and connected by serial number.
    /// </summary>
    public class DensityViscositySensorFactory : FactoryBase<DensityViscositySensorConfig, IDensityViscositySensor>
    {
        private static readonly Lazy<DensityViscositySensorFactory> instance = new(() => new DensityViscositySensorFactory());
        private List<string> foundSensors = new();
        private string newSerialNumber;

        private DensityViscositySensorFactory()
        {
            // The handler is attached once, because the Lazy singleton runs this constructor only
            // once. Each discovery replaces the list rather than merging into it, so a sensor
            // missing from the latest discovery drops out.
            TinCanConnector.Instance.TinCansUpdated += (_, e) =>
            {
                foundSensors = e.FoundSerialNumbers;
                SensorListUpdated?.Invoke(this, EventArgs.Empty);
            };
        }

        public static DensityViscositySensorFactory Instance => instance.Value;

        /// <summary>Raised when a discovery has finished and SerialNumberList holds what it found.</summary>
        public event EventHandler SensorListUpdated;

        public override IList<DensityViscositySensorConfig> DeviceTypeList { get; set; } = new List<DensityViscositySensorConfig>
        {
            new(DensityViscositySensorConfig.EnumTypes.TinCan, true)
        };

        public override IDictionary<int, string> DeviceTypes =>
            DeviceTypeList.Where(c => c.GetEnabled()).ToDictionary(c => c.GetTypeInt(), c => c.GetLabel());

        /// <summary>The sensors the last discovery found.</summary>
        public override List<string> SerialNumberList => foundSensors;

        public override string NewSerialNumber
        {
            get => newSerialNumber;
            set
            {
                newSerialNumber = value;
                // Connecting needs a type chosen first, since a negative NewType means none.
                // Setting the serial number to null turns ConnectEnabled off again.
                ConnectEnabled = NewType >= 0 && newSerialNumber != null;
            }
        }

        /// <summary>Starts a discovery; SensorListUpdated tells when it is done.</summary>
        public override void RefreshSerialNumbers() => TinCanConnector.Instance.CheckForTinCans();

        public override bool SetConfigDeviceType(string devType)
        {
            // The type is saved under its label (the sensor's Type), or given by its name.
            var config = DeviceTypeList.FirstOrDefault(c => c.GetLabel() == devType || DensityViscositySensorConfig.GetEnumType(c.GetTypeInt()).ToString() == devType);
            // If neither the label nor the enum name matches, NewType is left unchanged. For
            // example, both "XtalX TCSC" and "TinCan" select type 0.
            if (config == null) return false;
            NewType = config.GetTypeInt();
            return true;
        }

        public override void ResetFromDeviceType(int devType)
        {
            NewType = devType;
            ConnectEnabled = false;
            // A negative type clears only ConnectEnabled and leaves the stored serial number
            // alone.
            if (NewType < 0) return;
            NewHasSerialNumber = true;
            // Writing the field skips the setter, so ConnectEnabled stays false until a serial
            // number is chosen.
            newSerialNumber = null;
        }

        /// <summary>
        /// The TinCan type passes only when the chosen serial number appears in the last
        /// discovery's list.
        /// </summary>
        public override bool CanConfigDeviceConnect() => NewType switch
        {
            -1 => throw new InvalidEnumArgumentException("NewType needs to be set in Factory prior to checking connection"),
            (int)DensityViscositySensorConfig.EnumTypes.TinCan => SerialNumberList.Contains(NewSerialNumber),
            _ => false
        };

        public override async Task<IDensityViscositySensor> Connect(Device device = null)
        {
            // A fresh selection wins over the stored device's serial number. This lets a saved
            // device reconnect when nothing is selected.
            var serialNumber = NewSerialNumber ?? device?.SerialNumber;
            if (serialNumber == null)
            {
                ErrorLogger.Warning("No Serial Number Chosen!", null, "DENSITY_VISCOSITY");
                return null;
            }

            var sensor = new TinCan(serialNumber) { IsSmart = true, IsController = false };
            sensor.SetType(EnumHelper.Description(DensityViscositySensorConfig.EnumTypes.TinCan));
            if (NewNickname != null) sensor.Nickname = NewNickname;
            sensor.GridPosition = NewGridPosition;
            sensor.DeviceNumber = HardwareAbstraction.Instance.GetNewDeviceNumber();
            // Clearing the selection means each Connect uses up the choice, and the next sensor
            // needs a new one.
            NewNickname = null;
            NewSerialNumber = null;
            ConnectEnabled = false;
            await SetLoggingClass(sensor);
            return sensor;
        }
    }
}
