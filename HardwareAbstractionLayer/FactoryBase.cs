using System.Reflection;
using GeneralServices;
using Newtonsoft.Json.Linq;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// A device factory without its device type: the pending settings of the next device it
    /// connects, set one at a time by the device connector or from a saved device configuration.
    /// </summary>
    public abstract class FactoryBase : NotifiableBase
    {
        /// <summary>
        /// Saved configurations of the sub-devices a host connects, handed to the host's
        /// ConnectSubDevices.
        /// </summary>
        protected JArray subDeviceConfig;

        #region Device types

        /// <summary>The types a user can pick, by type number.</summary>
        public abstract IDictionary<int, string> DeviceTypes { get; }

        /// <summary>Picks the type by its name; false when the name is no type of this factory.</summary>
        public abstract bool SetConfigDeviceType(string devType);

        /// <summary>Picks the type by its number and sets the pending settings to the type's defaults; -1 picks none.</summary>
        public abstract void ResetFromDeviceType(int devType);

        /// <summary>Whether the device of the pending settings can be reached now.</summary>
        public abstract bool CanConfigDeviceConnect();

        /// <summary>
        /// Words one of which a serial port's USB description must hold for the type; none lets
        /// every free port through.
        /// </summary>
        public virtual IEnumerable<string> GetAcceptableUsbTypes(int deviceType) => Enumerable.Empty<string>();

        #endregion

        #region Pending settings

        /// <summary>The picked type's number; -1 while none is picked.</summary>
        public virtual int NewType { get; protected set; } = -1;
        public virtual bool ConnectEnabled { get; set; }
        public virtual string NewCOM { get; set; }
        public virtual int NewBaud { get; set; }
        public virtual string NewLetter { get; set; }
        public virtual string NewName { get; set; }
        public virtual int NewUnitNumber { get; set; }
        public virtual string NewSerialNumber { get; set; }
        /// <summary>DeviceId of an existing device group to connect; int.MinValue for none.</summary>
        public virtual int NewDeviceId { get; set; }
        public string NewNickname { get; set; }
        public int NewGridPosition { get; set; }

        // What the picked type needs to connect, for the connector to show.
        public virtual bool NewNeedsSerial { get; set; }
        public virtual bool NewHasName { get; set; }
        public virtual bool NewHasSerialNumber { get; set; }
        public virtual bool NewHasExistingGroup { get; set; }
        public virtual bool NewNeedsLabJack { get; set; }
        public virtual bool NewIsDifferential { get; set; }
        public virtual bool NewIsNormalLabjack => false;
        public virtual bool NewIsDigitalOutLabjack => false;
        public bool NewHasUnit { get; set; }
        public bool HasLetters { get; set; }

        /// <summary>Serial numbers of the devices of the picked type that can be connected.</summary>
        public virtual List<string> SerialNumberList => new();

        /// <summary>Looks for devices again; the base only has the serial number list read again.</summary>
        public virtual void RefreshSerialNumbers() => OnPropertyChanged(nameof(SerialNumberList));

        public virtual int GetBAUD() => NewBaud;
        public void SetCOM(string com) => NewCOM = com;
        public void SetBAUD(int baud) => NewBaud = baud;
        public void SetName(string name) => NewName = name;
        public void SetLetter(string letter) => NewLetter = letter;
        public void SetUnit(int unitNumber) => NewUnitNumber = unitNumber;
        public void SetGroupDeviceId(int deviceId) => NewDeviceId = deviceId;
        public virtual void SetSerialNumber(string serialNumber) => NewSerialNumber = serialNumber;

        // LabJack inputs; factories whose devices sit on a LabJack take them.
        public virtual void SetLabJackSerial(string labJack) => NotTaken("LabJack", labJack);
        public virtual void SetLabJackRLYOUT(string relayPinAddress) => NotTaken("relay pin", relayPinAddress);
        public virtual void SetLabJackAIN(string labJackAIN) => NotTaken("analog input", labJackAIN);
        public virtual void SetLabJackAINReference(string labJackAINReference) => NotTaken("reference input", labJackAINReference);
        public virtual void SetLabJackAINDiffString(string labJackAINDiff) => NotTaken("differential inputs", labJackAINDiff);

        /// <summary>A differential pair, given in the "input, reference" form of SetLabJackAINDiffString.</summary>
        public virtual void SetLabJackAINDiff(string labJackAIN, string labJackAINReference)
        {
            if (labJackAIN == null || labJackAINReference == null) return;
            SetLabJackAINDiffString($"{labJackAIN}, {labJackAINReference}");
        }

        private void NotTaken(string setting, string value) =>
            AuditLogger.Debug($"{GetType().Name} connects no device through a {setting}; {value} is not used", "GENERAL");

        #endregion

        #region Saved configuration

        /// <summary>
        /// Takes a saved device's ConfiguredProperties ([{"Name": value}, …]): the device type
        /// first, as picking it resets the other settings; then each value through the factory's
        /// [UseConfigProperty] method of that name, or the common settings (port, baud, letter,
        /// name, serial number, nickname, grid position).
        /// </summary>
        public virtual void ParseInJsonConfig(JArray configuredProperties)
        {
            if (configuredProperties == null) return;
            var values = configuredProperties.OfType<JObject>().SelectMany(o => o.Properties()).ToList();
            var type = values.FirstOrDefault(v => v.Name == DeviceConfigSettings.DEVICE_ENUM_TYPE_CONFIG_LABEL);
            if (type != null && SetConfigDeviceType(type.Value.ToString()))
                ResetFromDeviceType(NewType);

            foreach (var value in values.Where(v => v != type))
            {
                try
                {
                    var method = ConfigMethod(value.Name);
                    if (method != null && !typeof(IDeviceBase).IsAssignableFrom(method.GetParameters()[0].ParameterType))
                    {
                        method.Invoke(this, [value.Value.ToObject(method.GetParameters()[0].ParameterType)]);
                        continue;
                    }
                    switch (value.Name)
                    {
                        case "ComPort": SetCOM(value.Value.ToString()); break;
                        case "BaudRate": SetBAUD(value.Value.ToObject<int>()); break;
                        case "Letter": SetLetter(value.Value.ToString()); break;
                        case "Name": SetName(value.Value.ToString()); break;
                        case "SerialNumber": SetSerialNumber(value.Value.ToString()); break;
                        case "Nickname": NewNickname = value.Value.ToString(); break;
                        case "GridPosition": NewGridPosition = value.Value.ToObject<int>(); break;
                    }
                }
                catch (Exception e)
                {
                    ErrorLogger.Warning($"{GetType().Name}: saved setting {value.Name} = {value.Value} not taken", e, "SYSTEM");
                }
            }
        }

        /// <summary>The saved configurations of the sub-devices the next host connects.</summary>
        public void SetHostedDeviceConfigs(JArray hostedDevices) => subDeviceConfig = hostedDevices;

        /// <summary>
        /// Takes a saved device's AttachedDevices ([{"Name": deviceId}, …]): each connected device
        /// goes to the factory's [UseConfigProperty] method of that name; one the factory has no
        /// method for is left out. False when an attached device is not connected.
        /// </summary>
        public virtual bool SetSubDevices(JArray attachedDevices)
        {
            var connected = HardwareAbstraction.Instance.AllConnectedDevices().ToList();
            foreach (var attached in attachedDevices.OfType<JObject>().SelectMany(o => o.Properties()))
            {
                var method = ConfigMethod(attached.Name);
                if (method == null)
                {
                    AuditLogger.Warning($"{GetType().Name} does not attach a {attached.Name}; left out", "SYSTEM");
                    continue;
                }
                var deviceId = attached.Value.ToObject<int?>();
                var device = connected.FirstOrDefault(d => d.DeviceId == deviceId);
                if (device == null || !method.GetParameters()[0].ParameterType.IsInstanceOfType(device))
                {
                    ErrorLogger.Warning($"{GetType().Name}: attached {attached.Name} (device {deviceId}) is not connected", null, "SYSTEM");
                    return false;
                }
                method.Invoke(this, [device]);
            }
            return true;
        }

        /// <summary>
        /// Drops what a loaded configuration left: the type, hosted configurations, nickname,
        /// grid position and attached devices.
        /// </summary>
        public virtual void CleanFactory()
        {
            subDeviceConfig = null;
            NewNickname = null;
            NewGridPosition = 0;
            foreach (var method in GetType().GetMethods().Where(m => m.GetCustomAttribute<UseConfigPropertyAttribute>(true) != null
                && m.GetParameters().Length == 1 && typeof(IDeviceBase).IsAssignableFrom(m.GetParameters()[0].ParameterType)))
                method.Invoke(this, [null]);
            ResetFromDeviceType(-1);
        }

        private MethodInfo ConfigMethod(string propertyName) => GetType().GetMethods()
            .FirstOrDefault(m => m.GetCustomAttribute<UseConfigPropertyAttribute>(true)?.PropertyName == propertyName && m.GetParameters().Length == 1);

        #endregion

        /// <summary>
        /// Starts the new device's log file with its first measurements.
        /// </summary>
        protected Task SetLoggingClass(IDeviceBase device) => Task.Run(() =>
        {
            try
            {
                LoggingControl.StartNewLog(device);
                LoggingControl.LogDevice(device);
            }
            catch (Exception e)
            {
                ErrorLogger.Warning($"Could not start the log of {device.Nickname}", e, "SYSTEM");
            }
        });
    }

    /// <summary>
    /// A factory of one device kind: TConfig describes its types, TDevice is what Connect builds.
    /// </summary>
    public abstract class FactoryBase<TConfig, TDevice> : FactoryBase where TConfig : DeviceConfigBase
    {
        /// <summary>Every type of this factory, enabled or not.</summary>
        public abstract IList<TConfig> DeviceTypeList { get; set; }

        /// <summary>
        /// Builds the device of the pending settings (the saved device's row when reconnecting
        /// one); null when it cannot. A factory that builds its devices otherwise connects none.
        /// </summary>
        public virtual Task<TDevice> Connect(Device device = null)
        {
            ErrorLogger.Warning($"{GetType().Name} connects no devices", null, "SYSTEM");
            return Task.FromResult(default(TDevice));
        }
    }
}
