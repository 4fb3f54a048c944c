/*
 * Holds one pending pressure-sensor configuration in a lazily created singleton and turns it into
 * a connected IPressureSensor. ResetFromDeviceType loads the chosen type's flags from
 * DeviceTypeList and clears the per-sensor inputs. The property setters then raise ConnectEnabled
 * once the inputs that type needs are present, and a type change lowers it again.
 * CanConfigDeviceConnect checks the chosen serial against the lists of attached sensors or
 * LabJacks. Connect builds the driver for the current type, clears the pending inputs, and assigns
 * grid position, device number and logging. It returns null when inputs are missing or the sensor
 * cannot be created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary> Factory Class Managing Pressure Sensor Creation </summary>
    public class PressureSensorFactory : FactoryBase<PressureSensorConfig, IPressureSensor>
    {
        #region Private Fields

        public List<LabJackHost> ConnectedLabjacks;
        private string _labJackAIN;
        /// <summary>
        /// Both parts stay null until set; Connect rejects the differential type only when both
        /// parts are null.
        /// </summary>
        private (string aIN, string diffAIN) _labJackAINDiff;
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on the first read of Instance, and its default
        /// mode lets only one thread run the constructor.
        /// </summary>
        private static readonly Lazy<PressureSensorFactory> instance = new(() => new PressureSensorFactory());
        /// <summary>
        /// Only ResetFromDeviceType sets this, from the config's enabled flag; until then no setter
        /// can raise ConnectEnabled.
        /// </summary>
        private bool isEnabled;
        private string newSerialNumber;
        private int newBaud;
        private string newCOM;
        private int newType;
        private bool newNeedsLabJack;

        #endregion

        #region Singleton

        /// <summary> Get the pressure sensor factory </summary>
        public static PressureSensorFactory Instance => instance.Value;

        #endregion

        #region Properties

        /// <summary> Serial of the LabJack the sensor is read through </summary>
        public string LabJackSerial { get; set; }

        /// <summary> Single ended analog input of the LabJack </summary>
        public string LabJackAIN
        {
            get => _labJackAIN;
            set
            {
                // Assigning the same value again returns here without touching ConnectEnabled.
                if (_labJackAIN == value) return;
                _labJackAIN = value;
                // The setter can only raise ConnectEnabled; assigning null clears the input but
                // leaves the flag as it was.
                if (isEnabled && newNeedsLabJack && _labJackAIN != null) ConnectEnabled = true;
            }
        }

        /// <summary> Reference analog input of the LabJack </summary>
        public string LabJackAINReference { get; set; }

        /// <summary> Differential analog inputs as a comma separated string </summary>
        public string LabJackAINDiffString
        {
            // For example, ("AIN0", "AIN1") reads as "AIN0, AIN1", while (null, null) reads as ",
            // ".
            get => $"{LabJackAINDiff.aIN}, {LabJackAINDiff.diffAIN}";
            set
            {
                // The value is compared with the formatted current pair, so an identical string or
                // null changes nothing.
                if (LabJackAINDiffString == value || value == null) return;
                // For example, "AIN0, AIN1" splits and trims to ("AIN0", "AIN1"). A string with no
                // comma has one part, so inputs[1] throws IndexOutOfRangeException; parts after
                // the second are ignored.
                var inputs = value.Split(',');
                LabJackAINDiff = (inputs[0].Trim(), inputs[1].Trim());
            }
        }

        /// <summary> Differential analog inputs of the LabJack </summary>
        public (string aIN, string diffAIN) LabJackAINDiff
        {
            get => _labJackAINDiff;
            set
            {
                // Tuple == compares the two parts element by element.
                if (_labJackAINDiff == value) return;
                _labJackAINDiff = value;
                // This needs a differential type, and one non-null part is enough to raise
                // ConnectEnabled.
                if (isEnabled && newNeedsLabJack && NewIsDifferential &&
                    (_labJackAINDiff.aIN != null || _labJackAINDiff.diffAIN != null))
                    ConnectEnabled = true;
            }
        }

        /// <inheritdoc />
        public override string NewSerialNumber
        {
            get => newSerialNumber;
            set
            {
                newSerialNumber = value;
                // There is no equality guard, so every non-null assignment raises ConnectEnabled
                // again while a serial-number type is enabled.
                if (isEnabled && NewHasSerialNumber && newSerialNumber != null) ConnectEnabled = true;
            }
        }

        /// <summary> Serial numbers of the available Peldenor sensors </summary>
        public List<string> AvailableOmegas
        {
            get
            {
                // The sensor list is queried only for the matching type, so choosing another type
                // never triggers an Peldenor lookup.
                if (NewType == (int)PressureSensorConfig.EnumTypes.Peldenor)
                {
                    AuditLogger.Debug("Trying to get list of omegas");
                    return PeldenorPressureSensor.AvailableOmegas;
                }

                // A fresh empty list is returned for other types, so callers get no entries and
                // nothing is shared.
                return new List<string>();
            }
        }

        /// <summary> Serial numbers of the available XtalX sensors </summary>
        public List<string> AvailableXtalX
        {
            get
            {
                if (NewType == (int)PressureSensorConfig.EnumTypes.XtalX)
                {
                    AuditLogger.Debug("Trying to get list of XtalX");
                    return XtalX.AvailableXtalX;
                }

                return new List<string>();
            }
        }

        /// <inheritdoc />
        public override int NewBaud
        {
            get => newBaud;
            set
            {
                newBaud = value;
                // Baud and COM must both be set, with baud above zero; whichever of the two is
                // assigned last raises ConnectEnabled.
                if (isEnabled && NewNeedsSerial && newCOM != null && newBaud > 0) ConnectEnabled = true;
            }
        }

        /// <inheritdoc />
        public override string NewCOM
        {
            get => newCOM;
            set
            {
                newCOM = value;
                if (isEnabled && NewNeedsSerial && newCOM != null && newBaud > 0) ConnectEnabled = true;
            }
        }

        /// <inheritdoc />
        public override int NewType
        {
            get => newType;
            protected set
            {
                // Only a real change of type lowers ConnectEnabled; setting the same type leaves
                // it alone.
                if (newType != value) ConnectEnabled = false;
                newType = value;
            }
        }

        /// <inheritdoc />
        public override bool NewNeedsLabJack
        {
            get => newNeedsLabJack;
            set
            {
                if (newNeedsLabJack == value) return;
                newNeedsLabJack = value;
            }
        }

        /// <inheritdoc />
        public override bool NewIsNormalLabjack => newNeedsLabJack && !NewIsDifferential;

        /// <inheritdoc />
        public override List<string> SerialNumberList
        {
            get
            {
                // Each Available list already checks NewType, so this switch picks the list that
                // matches the chosen type.
                return NewType switch
                {
                    (int)CalsaLin.PressureSensorConfig.EnumTypes.Peldenor => AvailableOmegas,
                    (int)CalsaLin.PressureSensorConfig.EnumTypes.XtalX => AvailableXtalX,
                    _ => new List<string>()
                };
            }
        }

        #endregion

        #region Base Properties

        /// <inheritdoc />
        public override IList<PressureSensorConfig> DeviceTypeList { get; set; }
            = new List<PressureSensorConfig>
            {
                new(PressureSensorConfig.EnumTypes.Peldenor, true),
                new(PressureSensorConfig.EnumTypes.LabJackSingledEnded, true),
                new(PressureSensorConfig.EnumTypes.LabJackDifferential, true),
                new(PressureSensorConfig.EnumTypes.XtalX, true),
                // Built by VirtualPressureSensorFactory from two connected sensors.
                new(PressureSensorConfig.EnumTypes.VirtualRelativeSensor, true)
            };

        /// <inheritdoc />
        public override IDictionary<int, string> DeviceTypes
        {
            get
            {
                // The dictionary is rebuilt on every read and holds only enabled configs; Add
                // throws if two enabled configs share a type int.
                Dictionary<int, string> list = new();
                foreach (var device in DeviceTypeList)
                {
                    if (device.GetEnabled()) list.Add(device.GetTypeInt(), device.GetLabel());
                }

                return list;
            }
        }

        /// <inheritdoc />
        public override bool SetConfigDeviceType(string devType)
        {
            // Enum.TryParse matches member names and also accepts numeric strings. Only NewType is
            // set here; the type's flags are loaded by ResetFromDeviceType.
            if (Enum.TryParse(devType, out PressureSensorConfig.EnumTypes type))
            {
                NewType = (int)type;
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public override void ResetFromDeviceType(int devType)
        {
            NewType = devType;
            // A negative type means nothing is chosen: it is stored, but the flags and inputs are
            // left as they were.
            if (NewType < 0) return;

            // First throws InvalidOperationException if no config in DeviceTypeList has this type.
            var newConfigType = DeviceTypeList.First(x => x.GetTypeInt() == NewType);
            isEnabled = newConfigType.GetEnabled();
            NewNeedsSerial = newConfigType.GetSerial();
            NewNeedsLabJack = newConfigType.GetLabJack();
            NewIsDifferential = newConfigType.GetDifferential();
            NewHasSerialNumber = newConfigType.GetSerialNumber();
            // Baud goes through its setter, which tests newCOM before the next lines clear it.
            // Serial number, COM and AIN are cleared through their fields, so clearing them never
            // raises ConnectEnabled.
            NewBaud = newConfigType.GetDefaultBaud();
            newSerialNumber = null;
            newCOM = null;
            // Only the single-ended input is cleared; the differential pair, reference and
            // LabJackSerial are kept.
            _labJackAIN = null;
        }

        /// <inheritdoc />
        public override bool CanConfigDeviceConnect()
        {
            // -1 throws, and any other unlisted value gives false. Serial-number types need the
            // chosen serial in the matching available list. LabJack types only check that
            // LabJackSerial is among the connected LabJacks, not the analog inputs.
            return NewType switch
            {
                -1 => throw new InvalidEnumArgumentException(
                    "NewType needs to be set in Factory prior to checking connection"),
                (int)CalsaLin.PressureSensorConfig.EnumTypes.Peldenor =>
                    AvailableOmegas.Contains(NewSerialNumber),
                (int)CalsaLin.PressureSensorConfig.EnumTypes.XtalX =>
                    AvailableXtalX.Contains(NewSerialNumber),
                (int)CalsaLin.PressureSensorConfig.EnumTypes.LabJackDifferential or
                    (int)CalsaLin.PressureSensorConfig.EnumTypes.LabJackSingledEnded =>
                    LabJackSerial != null &&
                    LabJackConnector.ConnectedLabJackSerials.Any(lj => lj == LabJackSerial.ToString()),
                _ => false
            };
        }

        #endregion

        #region Singleton Properties

        /// <summary> Detect pressure sensors </summary>
        public static void DetectPressureSensors()
        {
        }

        #endregion

        #region Mutators

        /// <inheritdoc />
        public override void SetSerialNumber(string serialNumber)
        {
            base.SetSerialNumber(serialNumber);
            // The same serial is copied to LabJackSerial, so LabJack types can take their LabJack
            // serial from the general serial setter.
            LabJackSerial = serialNumber;
        }

        /// <inheritdoc />
        public override void SetLabJackSerial(string labJack)
        {
            LabJackSerial = labJack;
        }

        /// <inheritdoc />
        [UseConfigProperty("LabJackAnalogPort")]
        public override void SetLabJackAIN(string labJackAIN)
        {
            LabJackAIN = labJackAIN;
            // LabJackAIN is assigned first, so the pair uses the new input; it forms only once the
            // reference is also set.
            SetLabJackAINDiff(LabJackAIN, LabJackAINReference);
        }

        /// <inheritdoc />
        [UseConfigProperty("LabJackAnalogPortReference")]
        public override void SetLabJackAINReference(string labJackAINReference)
        {
            LabJackAINReference = labJackAINReference;
            SetLabJackAINDiff(LabJackAIN, LabJackAINReference);
        }

        /// <inheritdoc />
        public override void SetLabJackAINDiffString(string labJackAINDiff)
        {
            // This goes through the string property, so the "a, b" parsing and its null guard
            // apply.
            LabJackAINDiffString = labJackAINDiff;
        }

        /// <inheritdoc />
        public override void SetLabJackAINDiff(string labJackAIN, string labJackAINReference)
        {
            // Both inputs are required; if either is null the current pair is kept unchanged.
            if (labJackAIN == null || labJackAINReference == null) return;
            LabJackAINDiff = (labJackAIN, labJackAINReference);
        }

        #endregion

        #region Singleton Command

        /// <inheritdoc />
        public override async Task<IPressureSensor> Connect(Device device = null)
        {
            IPressureSensor pressureSensor;
            // The type is read from the field, so Connect builds whatever ResetFromDeviceType or
            // SetConfigDeviceType last stored.
            var type = PressureSensorConfig.GetEnumType(newType);
            // connect to device
            switch (type)
            {
                case PressureSensorConfig.EnumTypes.Peldenor:
                    if (NewSerialNumber == null)
                    {
                        ErrorLogger.Warning("No Serial Number Chosen!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    pressureSensor = new PeldenorPressureSensor(NewSerialNumber);
                    // A missing sensor is reported through HaveSensor; when it is false the new
                    // object is dropped and null returned.
                    if (!((PeldenorPressureSensor)pressureSensor).HaveSensor)
                    {
                        ErrorLogger.Warning($"Peldenor {NewSerialNumber} not found!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    pressureSensor.SerialNumber = NewSerialNumber;
                    pressureSensor.IsSmart = true;
                    pressureSensor.IsController = false;
                    AuditLogger.Debug("Connected to Peldenor");
                    break;
                case PressureSensorConfig.EnumTypes.LabJackDifferential:
                    var ainDiff = LabJackAINDiff;
                    // Only a fully empty pair is rejected here; a pair with one null part goes on
                    // to the constructor.
                    if (ainDiff.aIN == null && ainDiff.diffAIN == null)
                    {
                        ErrorLogger.Warning("Needs Differential Inputs!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    try
                    {
                        // The value tuple is converted to a System.Tuple. Any exception from
                        // construction is logged and turned into a null result.
                        pressureSensor = new LabjackPressureSensor(LabJackSerial, LabJackAINDiff.ToTuple());
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.Warning($"Error connecting to LabJack Differential Pressure Sensor: {ex}",
                            ex, category: "PRESSURE_SENSOR");
                        return null;
                    }

                    AuditLogger.Debug("Connected to LabJack Differential Pressure Sensor");
                    break;
                case PressureSensorConfig.EnumTypes.LabJackSingledEnded:
                    if (LabJackAIN == null)
                    {
                        ErrorLogger.Warning("Needs Analog Input!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    try
                    {
                        // LabJackSerial is passed as it is; a failure while building the sensor is
                        // logged and yields null, like the differential case.
                        pressureSensor = new LabjackPressureSensor(LabJackSerial, LabJackAIN);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.Warning($"Error connecting to LabJack Single Ended Pressure Sensor: {ex}",
                            ex, category: "PRESSURE_SENSOR");
                        return null;
                    }

                    AuditLogger.Debug("Connected to LabJack Single Ended Pressure Sensor");
                    break;
                case PressureSensorConfig.EnumTypes.XtalX:
                    if (NewSerialNumber == null)
                    {
                        ErrorLogger.Warning("No Serial Number Chosen!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    pressureSensor = new XtalX(NewSerialNumber);
                    if (!((XtalX)pressureSensor).HaveSensor)
                    {
                        ErrorLogger.Warning($"XtalX {NewSerialNumber} not found!", category: "PRESSURE_SENSOR");
                        return null;
                    }

                    pressureSensor.SerialNumber = NewSerialNumber;
                    pressureSensor.IsSmart = true;
                    pressureSensor.IsController = false;
                    AuditLogger.Debug("Connected to XtalX");
                    break;
                default:
                    return null;
            }

            // set miscellaneous properties
            if (NewNickname != null) pressureSensor.Nickname = NewNickname;
            NewNickname = null;
            // Pending inputs are cleared so the next configuration starts empty. Assigning null
            // through these setters never raises ConnectEnabled, and COM, baud, reference and
            // LabJackSerial are kept.
            NewSerialNumber = null;
            LabJackAIN = null;
            LabJackAINDiff = (null, null);
            // The flag is lowered explicitly, because the setters above can only raise it.
            ConnectEnabled = false;
            // The type is stored as the enum member name, for example "XtalX".
            pressureSensor.SetType(PressureSensorConfig.GetEnumType(newType).ToString());
            pressureSensor.GridPosition = NewGridPosition;
            pressureSensor.DeviceNumber = HardwareAbstraction.Instance.GetNewDeviceNumber();
            // The sensor is returned only after its logging class has been set up.
            await SetLoggingClass(pressureSensor);
            return pressureSensor;
        }

        #endregion
    }
}
