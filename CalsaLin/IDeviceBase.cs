using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using GeneralServices;

namespace CalsaLin;

/// <summary>
/// Connect Types
/// </summary>
public enum DeviceConnectType
{
    /// <summary> Use SerialNumber to connect </summary>
    SerialNumber,

    /// <summary> Use name to connect </summary>
    Name,

    /// <summary> Use Serial to connect </summary>
    Serial,

    /// <summary> Use Letter to connect </summary>
    Letter,

    /// <summary> Use Modbus to connect </summary>
    Modbus,

    /// <summary> Connect through host device </summary>
    HostDevice,

    /// <summary> Virtual connection </summary>
    Virtual,

    /// <summary> Connect through LabJack </summary>
    LabJack,

    /// <summary> Connect through database </summary>
    Database,

    /// <summary> Manual connection </summary>
    Manual,

    /// <summary> Serial port over USB </summary>
    USB,

    /// <summary> Direct connection through the vendor driver </summary>
    Direct,

    /// <summary> Connection of the device's own kind </summary>
    Custom,

    /// <summary> Through an adapter chosen by hand </summary>
    MANUAL_ADAPTER,

    /// <summary> Through named pipes </summary>
    NamedPipes,

    /// <summary> The user picks the connection </summary>
    USER_PICKS,

    // Other names callers use for the members above.
    SERIAL = Serial,
    COM = Serial,
    MODBUS = Modbus,
    ModbusRTU = Modbus,
    MODBUS_SERIAL = Modbus,
    ModbusRTUSlave = HostDevice,
    Host = HostDevice,
    OVERRIDE_TO_HOST = HostDevice,
    PseudoDevice = Virtual
}

/// <summary>
/// Which Hardware Device
/// </summary>
public enum HardwareDeviceType
{
    /// <summary>
    /// To make default value not valid
    /// </summary>
    Invalid,

    /// <summary>
    /// LabJack Type
    /// </summary>
    LabJack,

    /// <summary>
    /// Pressure Sensor Type
    /// </summary>
    [Description("Pressure Sensor")] PressureSensor,

    /// <summary>
    /// Virtual Pressure Sensor Type
    /// </summary>
    [Description("Virtual Pressure Sensor")]
    VirtualPressureSensor,

    /// <summary>
    /// PID Type
    /// </summary>
    PID,

    /// <summary>
    /// Pump Type
    /// </summary>
    Pump,

    /// <summary>
    /// ModbusHost Type
    /// </summary>
    [Description("Modbus Host")] ModbusHost,

    /// <summary>
    /// LampController Type
    /// </summary>
    [Description("Light Source")] LightSource,

    /// <summary>
    /// ValveControllerHost Type
    /// </summary>
    [Description("Valve Host")] ValveHost,

    /// <summary>
    /// ValveController Type
    /// </summary>
    Valve,

    /// <summary>
    /// TempSensor Type
    /// </summary>
    [Description("Temperature Sensor")] TemperatureSensor,

    /// <summary>
    /// The device type for a density viscosity sensor.
    /// </summary>
    [Description("Density Viscosity Sensor")]
    DensityViscositySensor,

    /// <summary>
    /// TempControllerHost Type
    /// </summary>
    [Description("Temperature Controller Host")]
    TemperatureControllerHost,

    /// <summary>
    /// TempController Type
    /// </summary>
    [Description("Temperature Controller")]
    TemperatureController,

    /// <summary>
    /// Microscope
    /// </summary>
    Microscope,

    /// <summary>
    /// Camera
    /// </summary>
    Camera,

    /// <summary>
    /// Device type for a temperature control group.
    /// </summary>
    [Description("Temperature Control Group")]
    TemperatureControlGroup,

    /// <summary>
    /// Auto-stage setup of a microscope
    /// </summary>
    Autostage,

    /// <summary>
    /// Temperature controller of a syringe: the device configuration's name for a saved Temperature Controller
    /// </summary>
    [Description("Temperature Controller")] SyringeTemperatureController = TemperatureController,

    /// <summary>
    /// Temperature controller of one channel: the device configuration's name for a saved Temperature Control Group
    /// </summary>
    [Description("Temperature Control Group")] ChannelTemperatureController = TemperatureControlGroup,

    /// <summary>
    /// Temperature controller of a syringe jacket: the device configuration's name for a saved Temperature Controller Host
    /// </summary>
    [Description("Temperature Controller Host")] SyringeTemperatureJacketController = TemperatureControllerHost,

    /// <summary>
    /// ConDi valve: the device configuration's name for a saved Valve
    /// </summary>
    [Description("Valve")] ConDiValve = Valve,

    /// <summary>
    /// Sharp valve: the device configuration's name for a saved Valve Host
    /// </summary>
    [Description("Valve Host")] SharpValve = ValveHost,

    // Other names callers use for the members above; each carries its member's description.
    [Description("Invalid")] None = Invalid,
    [Description("Invalid")] NONE = Invalid,
    [Description("Invalid")] Unknown = Invalid,
    [Description("Invalid")] UnknownDevice = Invalid,
    [Description("Invalid")] Unspecified = Invalid,
    [Description("Pressure Sensor")] Pressure = PressureSensor,
    [Description("Pressure Sensor")] Sensor = PressureSensor,
    [Description("Virtual Pressure Sensor")] VirtualSensor = VirtualPressureSensor,
    [Description("PID")] Other = PID,
    [Description("PID")] PidControllerAlgorithm = PID,
    [Description("Modbus Host")] MODBUS_HOST = ModbusHost,
    [Description("Valve Host")] HANBAY_2RM_301_03 = ValveHost,
    [Description("LabJack")] Controller = LabJack,
    [Description("Density Viscosity Sensor")] DensityViscosity = DensityViscositySensor,
    [Description("Temperature Controller")] TempController = TemperatureController,
    [Description("Temperature Controller")] TEMPCONTROLLER = TemperatureController,
    [Description("Temperature Controller")] TEMPERATURECONTROLLER = TemperatureController
}

/// <summary>
/// Base Interface for All Devices
/// </summary>
public interface IDeviceBase : INotifyPropertyChanged
{
    /// <summary>
    /// Sets the UI dispatcher
    /// </summary>
    void SetUidispatcher(System.Windows.Threading.Dispatcher UIDispatcher);

    //Basic Properties
    /// <summary>
    /// Device Number
    /// </summary>
    uint DeviceNumber { get; set; }

    /// <summary>
    /// Device Name
    /// </summary>
    string Nickname { get; set; }

    /// <summary>
    /// Device ID
    /// </summary>
    int? DeviceId { get; set; }

    /// <summary>
    /// Device Type ID
    /// </summary>
    int DeviceTypeId { get; set; }

    /// <summary>
    /// Brand ID
    /// </summary>
    int BrandId { get; set; }

    /// <summary>
    /// Controller ID
    /// </summary>
    int? ControllerId { get; set; }

    /// <summary>
    /// Bench ID
    /// </summary>
    int? BenchId { get; set; }

    /// <summary>
    /// Device Name
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// Serial Number
    /// </summary>
    string SerialNumber { get; set; }

    /// <summary>
    /// Asset Number
    /// </summary>
    string AssetNumber { get; set; }

    /// <summary>
    /// Device Model
    /// </summary>
    string Model { get; set; }

    /// <summary>
    /// Is Smart
    /// </summary>
    bool IsSmart { get; set; }

    /// <summary>
    /// Is Controller
    /// </summary>
    bool IsController { get; set; }

    /// <summary>
    /// Device Brand Name
    /// </summary>
    string BrandName { get; set; }

    /// <summary>
    /// Device Type string
    /// </summary>
    string DeviceType { get; set; } //From sql database

    /// <summary>
    /// Device enum
    /// </summary>
    string DeviceEnumType { get; set; } //For use in app, eventually to replace DeviceType above

    /// <summary>
    /// True when the device has reported a failure.
    /// </summary>
    bool DeviceFailure { get; set; }

    /// <summary>
    /// True once a connection to the device has succeeded.
    /// </summary>
    bool IsSuccessfullyConnected { get; set; }

    #region Other

    /// <summary>
    /// Current Measurement Units
    /// </summary>
    Units Units { get; set; }

    /// <summary>
    /// Display Units
    /// </summary>
    string DisplayUnits { get; }

    /// <summary>
    /// Grid Display Position
    /// </summary>
    int GridPosition { get; set; }

    #endregion



    #region Types and Families

    /// <summary>
    /// Type of device as a string
    /// </summary>
    string Type { get; }

    /// <summary>
    /// Sets the value returned by Type.
    /// </summary>
    void SetType(string type);

    #endregion

    #region Alerts

    /// <summary>
    /// True when the device has active alerts.
    /// </summary>
    bool HasAlerts { get; }

    /// <summary>
    /// List of Properties that can have Alerts
    /// </summary>
    ObservableCollection<AlertedProperty> AlertableProperties { get; }

    /// <summary>
    /// List of device alerts (this will always be polled)
    /// </summary>
    ObservableCollection<ISystemAlert> DeviceAlerts { get; set; }

    #endregion

    #region ComRelated Stuff

    /// <summary>
    /// Bounded queue of recent communication times, fed by UpdateLastComTime and read for the com
    /// statistics.
    /// </summary>
    FixedSizeConcurrentQueue<double> LastComTimes { get; }

    /// <summary>
    /// Records one communication time difference in LastComTimes.
    /// </summary>
    void UpdateLastComTime(double difTime);

    /// <summary>
    /// Recomputes the average, standard deviation, max and min from LastComTimes.
    /// </summary>
    Task CalculateComStats();

    /// <summary>
    /// Mean of the recorded communication times.
    /// </summary>
    double ComTimeAverage { get; }

    /// <summary>
    /// Standard deviation of the recorded communication times.
    /// </summary>
    double ComTimeStdDev { get; }

    /// <summary>
    /// Largest recorded communication time.
    /// </summary>
    double ComTimeMax { get; }

    /// <summary>
    /// Smallest recorded communication time.
    /// </summary>
    double ComTimeMin { get; }

    #endregion

    #region UI for logging

    /// <summary>
    /// Raised when a new log is requested for this device.
    /// </summary>
    event EventHandler TriggerNewLog;

    /// <summary>
    /// Command that starts a new log.
    /// </summary>
    ICommand NewLog { get; }

    /// <summary>
    /// Command that clears the graph
    /// </summary>
    ICommand ClearGraphCommand { get; }

    /// <summary>
    /// Title used for this device's log.
    /// </summary>
    string GetLogTitle();

    /// <summary>
    /// Adds one value for the named property to the log.
    /// </summary>
    void AddLog(string property, double value);

    /// <summary>
    /// Names of the properties that can be logged.
    /// </summary>
    List<string> GetLogPropertiesList();

    #endregion

    /// <summary>
    /// Device profiler
    /// </summary>
    DeviceProfiler Profiler { get; }

    #region Configuration

    /// <summary>
    /// Per property: whether it is logged by default, its unit type, the name shown after the key
    /// (the part it is read from) and whether it comes from a particular instrument.
    /// </summary>
    Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)>
        GetDetailedPropertiesList();

    /// <summary>
    /// Applies configuration values given as strings, keyed by property name.
    /// </summary>
    void ConfigureProperties(Dictionary<string, string> propertyValues);

    /// <summary>
    /// Returns the named property's value in the string form used when saving.
    /// </summary>
    string GetSaveableValue(string propertyName);

    /// <summary>
    /// Populates the USB information of the device
    /// </summary>
    void PopulateUSBInfo();

    #endregion

    #region Configuration Related Stuff

    /// <summary>
    /// Unit type of the named property.
    /// </summary>
    Units.Type GetPropertyUnits(string propertyName);

    #endregion

    /// <summary>
    /// Releases the device's resources.
    /// </summary>
    void Dispose();

    /// <summary>
    /// Current value of the named property for logging.
    /// </summary>
    double GetLogMeasurement(string propertyName);

    /// <summary>
    /// Evaluates the alertable properties and updates DeviceAlerts.
    /// </summary>
    void CheckAlerts();

    /// <summary>
    /// Adds an alert to the device.
    /// </summary>
    void AddAlert(ISystemAlert alert);

    /// <summary>
    /// Removes an alert, returning whether it was present.
    /// </summary>
    bool RemoveAlert(ISystemAlert alert);

    /// <summary>
    /// All loggable measurements, keyed by property name, with their unit types.
    /// </summary>
    Dictionary<string, (double Value, Units.Type Units)> GetLogMeasurements();
}
