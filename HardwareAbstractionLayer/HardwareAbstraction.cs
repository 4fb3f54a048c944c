/*
 * Keeps one shared registry of connected lab hardware, one collection per device kind, and moves
 * each device from detection to use. Each ConnectX method asks that kind's factory singleton for a
 * device, then its SetXDetails method fills in the bench, finds the matching database record and
 * calls RegisterCommonDeviceProperties. The device is then added to its collection, the UI is
 * notified and the device's index in the collection is returned. Registration also subscribes
 * Overwatch to the device's property changes, which drives emergency stops, alerts and saving
 * properties to the database. CurrentBench, Units, the system limits and the static UI dispatcher
 * are shared by all these paths and should be set before devices connect.
 */
using GeneralServices;
using LabJack;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CalsaLin
{
    /// <summary>
    /// Singleton holding the connected device collections and system limits; get it through
    /// Instance, since the constructor is private.
    /// </summary>
    public class HardwareAbstraction : NotifiableBase
    {
        #region Public Properties

        /// <summary>
        /// Delay between image polls, in milliseconds, given to every connected camera;
        /// SetCameraPollRate derives it from a frame rate.
        /// </summary>
        public int CameraPollTimeMs { get; set; } = 70;

        /// <summary>
        /// Counter behind GetNewDeviceNumber; it starts at 1, so the first number handed out is 1.
        /// </summary>
        private uint deviceNumIndex = 1;
        /// Load Sensors
        public PressureSensorManagedEventCollection ConnectedPressureSensors { get; set; } = new PressureSensorManagedEventCollection();
        public CameraManagedEventCollection ConnectedCameras { get; set; } = new CameraManagedEventCollection();
        public ValveManagedEventCollection ConnectedValves { get; set; } = new ValveManagedEventCollection();

        #region Public Properties
        public PressureSensorFactory PressureSensorFactory => PressureSensorFactory.Instance;
        public CameraFactory CameraFactory => CameraFactory.Instance;
        public PumpFactory PumpFactory => PumpFactory.Instance;
        /// <summary>
        /// Before returning the shared factory, points its Sensors at the live
        /// ConnectedPressureSensors collection, so any virtual sensor it builds can see the sensors
        /// connected at that moment.
        /// </summary>
        public VirtualPressureSensorFactory VirtualPressureSensorFactory
        {
            get
            {
                VirtualPressureSensorFactory.Instance.Sensors = ConnectedPressureSensors;
                return VirtualPressureSensorFactory.Instance;
            }
        }
        public ValveFactory ValveFactory => ValveFactory.Instance;
        public LoggingControl LoggingControl => LoggingControl.Instance;
        public TemperatureControllerFactory TemperatureSensorFactory => TemperatureControllerFactory.Instance;
        public LightSourceFactory LightSourceFactory => LightSourceFactory.Instance;
        public DensityViscositySensorFactory DensityViscositySensorFactory => DensityViscositySensorFactory.Instance;
        /// <summary>
        /// Builds a new collection on every read, holding only the density/viscosity sensors that
        /// also implement ITemperatureSensor; changes to the result do not reach
        /// ConnectedDensityViscositySensors.
        /// </summary>
        public ObservableCollection<ITemperatureSensor> AvailableTemperatureSensors
        {
            get
            {
                var availableSensors = ConnectedDensityViscositySensors
                    .Where(dv => dv is ITemperatureSensor)
                    .Select(dv => dv as ITemperatureSensor);
                return new ObservableCollection<ITemperatureSensor>(availableSensors);
            }
        }
        public static DatabaseContainer DB => DatabaseContainer.Instance;
        #endregion
        #endregion

        #region Private Properties
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the single instance once, on the first read of
        /// Instance, even if several threads read it at the same time.
        /// </summary>
        private static readonly Lazy<HardwareAbstraction> instance = new Lazy<HardwareAbstraction>(() => new HardwareAbstraction());

        /// <summary>
        /// When set, every device that goes through RegisterCommonDeviceProperties or a SetXDetails
        /// method gets this bench's BenchId.
        /// </summary>
        public PortalWebServer.Api.Data.Entities.Bench CurrentBench;

        /// <summary>
        /// UI thread dispatcher, handed to every registered device; TryRemoveDevice and
        /// ConnectCamera call Invoke on it, so it must be assigned before either runs.
        /// </summary>
        public static Dispatcher _uidispatcher;

        private Units units;
        /// <summary>
        /// Base-unit limits pushed to devices as they connect; the setters below pass later changes
        /// on to devices already connected.
        /// </summary>
        private double maxSystemPressure = 38500;
        private double maxSystemFlow = 0;
        private double maxSystemTemperature = 250;

        public static object logLock = new object();
        #endregion

        #region Public Delegates / Events
        /// <summary>
        /// isAdded is true when the device has been added and false when it has been removed.
        /// </summary>
        public delegate void DeviceConnectionEventHandler<T>(T device, bool isAdded) where T : IDeviceBase;
        public event DeviceConnectionEventHandler<IDeviceBase> DeviceConnectionChanged;
        public event EventHandler LightSourceConnectionChanged;
        public void TriggerDeviceAddedEvent(IDeviceBase device)
        {
            DeviceConnectionChanged?.Invoke(device, true);
        }
        public void TriggerDeviceRemovedEvent(IDeviceBase device)
        {
            DeviceConnectionChanged?.Invoke(device, false);
        }
        /// <summary>
        /// Matches the interface type exactly, so a concrete device class or any interface not
        /// listed here gives null rather than a collection.
        /// </summary>
        public ManagedEventCollection GetSubDeviceList(Type deviceType)
        {
            switch (deviceType)
            {
                case var t when t == typeof(IPressureSensor): return ConnectedPressureSensors;
                case var t when t == typeof(IPump): return ConnectedPumps;
                case var t when t == typeof(ITemperatureController): return ConnectedTemperatureControllers;
                case var t when t == typeof(IValve): return ConnectedValves;
                case var t when t == typeof(IDensityViscositySensor): return ConnectedDensityViscositySensors;
                case var t when t == typeof(ILightSource): return ConnectedLightSources;
                case var t when t == typeof(ICamera): return ConnectedCameras;
                case var t when t == typeof(IMicroscope): return ConnectedMicroscopes;
                default: return null;
            }
        }

        public PumpManagedEventCollection ConnectedPumps { get; set; } = new PumpManagedEventCollection();
        public LabJackManagedEventCollection ConnectedLabjacks { get; set; } = new LabJackManagedEventCollection();
        public TemperatureControllerManagedEventCollection ConnectedTemperatureControllers { get; set; } = new TemperatureControllerManagedEventCollection();
        public DensityViscositySensorManagedEventCollection ConnectedDensityViscositySensors { get; set; } = new DensityViscositySensorManagedEventCollection();
        public LightSourceManagedEventCollection ConnectedLightSources { get; set; } = new LightSourceManagedEventCollection();
        public MicroscopeManagedEventCollection ConnectedMicroscopes { get; set; } = new MicroscopeManagedEventCollection();

        /// <summary>
        /// Picks a collection by comparing the requested type name with the DeviceType of that
        /// collection's first item. An empty collection can never match, and the first match in
        /// this order wins. The result is a copy, so editing it leaves the live collection
        /// unchanged.
        /// </summary>
        public ObservableCollection<IDeviceBase> GetDeviceListCopyByDeviceType(DeviceType deviceType)
        {
            if (ConnectedPressureSensors.Any() && deviceType.Type == ConnectedPressureSensors.First().DeviceType) return ConnectedPressureSensors.GetCollectionCopy();
            else if (ConnectedPumps.Any() && deviceType.Type == ConnectedPumps.First().DeviceType) return ConnectedPumps.GetCollectionCopy();
            else if (ConnectedTemperatureControllers.Any() && deviceType.Type == ConnectedTemperatureControllers.First().DeviceType) return ConnectedTemperatureControllers.GetCollectionCopy();
            else if (ConnectedValves.Any() && deviceType.Type == ConnectedValves.First().DeviceType) return ConnectedValves.GetCollectionCopy();
            else if (ConnectedDensityViscositySensors.Any() && deviceType.Type == ConnectedDensityViscositySensors.First().DeviceType) return ConnectedDensityViscositySensors.GetCollectionCopy();
            else if (ConnectedLightSources.Any() && deviceType.Type == ConnectedLightSources.First().DeviceType) return ConnectedLightSources.GetCollectionCopy();
            else if (ConnectedCameras.Any() && deviceType.Type == ConnectedCameras.First().DeviceType) return ConnectedCameras.GetCollectionCopy();
            else if (ConnectedMicroscopes.Any() && deviceType.Type == ConnectedMicroscopes.First().DeviceType) return ConnectedMicroscopes.GetCollectionCopy();
            else return null;
        }
        /// <summary>
        /// Removes a device from whichever collection holds it and returns whether anything was
        /// removed; exceptions are logged and give false.
        /// </summary>
        public async Task<bool> TryRemoveDevice(INotifyPropertyChanged device)
        {
            try
            {
                // Manually handle removal that causes UI updates
                if (device is ICamera camera)
                {
                    // A camera is disconnected and given one second to settle before its
                    // collection changes, because those changes update the UI.
                    await camera.DisconnectCamera();
                    await Task.Delay(1000);
                }
                // The collection changes run on the UI thread through Invoke, which returns the
                // lambda's bool as the method's result.
                return _uidispatcher.Invoke(() =>
                {
                    // A LabJack sub-device is detached from its host first, whatever kind of
                    // device it is.
                    if (device is ILabJackSubDevice subdevice)
                    {
                        ((IHostedDevice)subdevice).Host.RemoveSubDevice(subdevice);
                    }
                    // Manually handle device removals
                    switch (device)
                    {
                        // The switch takes the first case the device matches, so a device that
                        // implements more than one of these interfaces is removed only from the
                        // first matching collection.
                        case IPressureSensor sensor:
                            {
                                // Before the sensor goes, every pump pointing at a sensor with the
                                // same DeviceId has its PressureSensor cleared, so no pump keeps
                                // reading a removed sensor.
                                foreach (var pump in ConnectedPumps)
                                {
                                    if (pump.PressureSensor?.DeviceId == sensor.DeviceId)
                                        pump.PressureSensor = null;
                                }
                                var removed = ConnectedPressureSensors.Remove(sensor);
                                OnPropertyChanged(nameof(ConnectedPressureSensors));
                                return removed;
                            }
                        case IPump pump:
                            {
                                var removed = ConnectedPumps.Remove(pump);
                                // A pump's built-in pressure sensor was added to
                                // ConnectedPressureSensors when the pump connected, so it is
                                // removed along with the pump.
                                var sensor = pump.GetInternalPressureSensor();
                                if (sensor != null)
                                {
                                    TryRemoveDevice(sensor);
                                }
                                OnPropertyChanged(nameof(ConnectedPumps));
                                return removed;
                            }
                        case ITemperatureController temperatureController:
                            {
                                var removed = ConnectedTemperatureControllers.Remove(temperatureController);
                                OnPropertyChanged(nameof(ConnectedTemperatureControllers));
                                return removed;
                            }
                        case IValve valve:
                            {
                                var removed = ConnectedValves.Remove(valve);
                                OnPropertyChanged(nameof(ConnectedValves));
                                return removed;
                            }
                        case IDensityViscositySensor densityViscositySensor:
                            {
                                var removed = ConnectedDensityViscositySensors.Remove(densityViscositySensor);
                                OnPropertyChanged(nameof(ConnectedDensityViscositySensors));
                                return removed;
                            }

                        case ILightSource lightSource:
                            {
                                var removed = ConnectedLightSources.Remove(lightSource);
                                OnPropertyChanged(nameof(ConnectedLightSources));
                                return removed;
                            }

                        case ICamera cameraToRemove:
                            {
                                AuditLogger.Notice("Removing Camera");
                                var removed = ConnectedCameras.Remove(cameraToRemove);
                                OnPropertyChanged(nameof(ConnectedCameras));
                                return removed;
                            }
                        case IMicroscope microscope:
                            {
                                var removed = ConnectedMicroscopes.Remove(microscope);
                                OnPropertyChanged(nameof(ConnectedMicroscopes));
                                return removed;
                            }
                        default:
                            return false;
                    }
                });
            }
            catch (Exception e)
            {
                // Also reached when _uidispatcher is null or a camera disconnect throws; the
                // caller only sees false.
                ErrorLogger.Critical($"Error trying to remove device {device.GetType()} from Collection", e);
                return false;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Units is set through its property so the change is announced; UnitsChanged is attached
        /// to that first Units instance so the display limits refresh when its settings change.
        /// </summary>
        private HardwareAbstraction()
        {
            Units = new Units();
            NotifiableBase.StaticPropertyChanged += PressureSensorTypeChanged;
            units.PropertyChanged += UnitsChanged;
        }
        #endregion

        #region Getters
        public static HardwareAbstraction Instance => instance.Value;
        private void PressureSensorTypeChanged(object sender, PropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Events
        #endregion

        #region Tasks
        /// <summary>
        /// Returns -1 when the factory gives no sensor; otherwise returns the index given by
        /// SetPressureSensorDetails.
        /// </summary>
        public async Task<int> ConnectPressureSensor(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Debug("Connect Pressure Sensor...");

            var pressureSensor = await PressureSensorFactory.Connect(device);
            if (pressureSensor == null) return -1;
            pressureSensor.DeviceType = EnumHelper.Description(HardwareDeviceType.Sensor);
            pressureSensor.PopulateUSBInfo();
            return await SetPressureSensorDetails(pressureSensor, device);
        }

        /// <summary>
        /// Same flow as ConnectPressureSensor but through the virtual factory, whose getter first
        /// hands it the current sensor list; no USB info is read for a virtual sensor.
        /// </summary>
        public async Task<int> CreateVirtualPressureSensor(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Debug("Create Virtual Pressure Sensor...");

            var pressureSensor = await VirtualPressureSensorFactory.Connect(device);
            if (pressureSensor == null) return -1;
            pressureSensor.DeviceType = EnumHelper.Description(HardwareDeviceType.VirtualSensor);

            return await SetPressureSensorDetails(pressureSensor, device);
        }

        /// <summary>
        /// Finishes setting up a pressure sensor and returns its index in ConnectedPressureSensors.
        /// Real, virtual and pump-internal sensors all end up here.
        /// </summary>
        public async Task<int> SetPressureSensorDetails(IPressureSensor pressureSensor, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            // A LabJack-hosted sensor registers its host first, so the host has a DeviceId to copy
            // into ControllerId; if the host is still without an id, reading DeviceId.Value
            // throws.
            if (pressureSensor is ILabJackAnalogSubDevice hostedPressure)
            {
                var host = hostedPressure.Host;
                await RegisterCommonDeviceProperties(host, null);
                pressureSensor.ControllerId = host.DeviceId.Value;
            }

            // With no database record passed in, the bench is stamped first and the record is then
            // looked up from the device itself.
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    pressureSensor.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(pressureSensor);
            }

            await RegisterCommonDeviceProperties(pressureSensor, device);
            pressureSensor.SystemMaxPressure = MaxSystemPressure;

            // For a virtual relative sensor that has a record, the ids of its two source sensors
            // are saved so the pair can be rebuilt.
            if (device != null && pressureSensor.IsVirtual && pressureSensor is VirtualRelativePressureSensor vrPressure)
            {
                await DB.UpdateDevicePropertyValue(vrPressure, "SensorA", vrPressure.SensorA.DeviceId.ToString());
                await DB.UpdateDevicePropertyValue(vrPressure, "SensorB", vrPressure.SensorB.DeviceId.ToString());
            }

            // The sensor is added before streaming starts, and its LabJack host joins
            // ConnectedLabjacks here.
            ConnectedPressureSensors.Add(pressureSensor);
            if (pressureSensor is ILabJackAnalogSubDevice hostedPressure2) CheckAddLabJack(hostedPressure2);

            AuditLogger.Debug("Start Streaming Pressure Sensor...");
            pressureSensor.StartStreaming();
            OnPropertyChanged(nameof(ConnectedPressureSensors));
            return ConnectedPressureSensors.IndexOf(pressureSensor);
        }

        /// <summary>
        /// Returns -1 if the factory finds no pump; otherwise returns the pump's index in
        /// ConnectedPumps.
        /// </summary>
        public async Task<int> ConnectPump(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            var pump = await PumpFactory.Connect(device);
            if (pump == null)
            {
                return -1;
            }
            pump.DeviceType = EnumHelper.Description(HardwareDeviceType.Pump);

            // The pump's built-in pressure sensor is set up first, through the same path as a
            // standalone sensor, so it is in ConnectedPressureSensors and streaming before the
            // pump itself is registered.
            if (pump.HasPressureSensor)
            {
                var pressureSensor = pump.GetInternalPressureSensor();
                if (pressureSensor != null)
                {
                    await SetPressureSensorDetails(pressureSensor, null);
                }
            }

            if (device == null)
            {
                if (CurrentBench != null)
                {
                    pump.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(pump);
            }

            // These handlers are attached before registration, which may start property
            // configuration on another thread.
            pump.RequestPressureSensor += ReconnectPressureSensorToPump;
            pump.RequestPID += AssignPIDToPump;
            await RegisterCommonDeviceProperties(pump, device);
            pump.SystemMaxFlow = MaxSystemFlow;
            pump.SystemMaxPressure = MaxSystemPressure;
            pump.PopulateUSBInfo();
            ConnectedPumps.Add(pump);
            OnPropertyChanged(nameof(ConnectedPumps));
            // Raising change notices for the syringe dimensions makes anything bound to them read
            // the values again after setup.
            pump.CurrentSyringe.OnPropertyChanged("InnerDiameter");
            pump.CurrentSyringe.OnPropertyChanged("PistonStroke");
            pump.Status = PumpStatus.READY;
            return ConnectedPumps.IndexOf(pump);
        }

        /// <summary>
        /// Handles a pump's request to be linked to a pressure sensor by database id. Being async
        /// void, its failures are reported only through the log.
        /// </summary>
        private async void ReconnectPressureSensorToPump(object sender, DeviceRequestEventArgs e)
        {
            if (e == null)
            {
                ErrorLogger.Warning("ReconnectPressureSensorToPump: Cannot reconnect device with null deviceId", null, "PRESSURE_SENSOR");
                return;
            }

            var requestedDevice = await DatabaseContainer.GetDeviceByDeviceId(e.DeviceId);
            if (requestedDevice == null)
            {
                ErrorLogger.Warning($"ReconnectPressureSensorToPump: Requested deviceId {e.DeviceId} not found.", null, "PRESSURE_SENSOR");
                return;
            }

            if (sender is IPump pump)
            {
                // Refuses a requested device whose type is "Pump" or whose name contains "ISCO",
                // so a pump is never used as another pump's pressure source.
                if (requestedDevice.DeviceType.Type == "Pump" || requestedDevice.Name.Contains("ISCO"))
                {
                    ErrorLogger.Warning("Do not reattach pumps to pumps!!", null, "PUMP");
                    return;
                }

                if (!CheckIfDeviceConnected(requestedDevice))
                {
                    ErrorLogger.Error("Pressure sensor cannot be found, please connect it, and manually reattach!", null, "PUMP");
                    return;
                }

                if (CheckIfDeviceConnected(requestedDevice))
                {
                    // Takes the first connected sensor with the requested DeviceId; if the id
                    // belongs to some other connected kind, the result is null.
                    pump.PressureSensor = ConnectedPressureSensors.Where(x => x.DeviceId == requestedDevice.DeviceId).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Handles a pump's request for a PID controller: an existing PID is kept, otherwise a new
        /// PidController is made from the pump's brand name. A null request still works, with no
        /// database record.
        /// </summary>
        private async void AssignPIDToPump(object sender, DeviceRequestEventArgs e)
        {
            PortalWebServer.Api.Data.Entities.Device pidDevice = null;
            if (e != null)
                pidDevice = await DatabaseContainer.GetDeviceByDeviceId(e.DeviceId);

            if (sender is IPump pump)
            {
                IPid pid = pump.PID ?? new PidController(pump.BrandName);
                pid.Units = Units;
                pump.PID = pid;
                // Registration is started here without waiting for it, and output limits are
                // applied right away.
                RegisterCommonDeviceProperties(pump.PID, pidDevice);
                pump.SetPIDOutputLimits();
            }
        }

        /// <summary>
        /// Runs each pump's StopCommand with a null parameter; pumps that are not running still get
        /// the command.
        /// </summary>
        public void StopAllPumps()
        {
            foreach (var pump in ConnectedPumps)
            {
                pump.StopCommand.Execute(null);
            }
        }

        public void RemovePump(IPump pump)
        {
            ConnectedPumps.Remove(pump);
        }

        /// <summary>
        /// Returns the collection indices of the controllers added, or null when the factory finds
        /// none.
        /// </summary>
        public async Task<IEnumerable<int>> ConnectTemperatureController(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Debug("Connect Temperature Sensor...");

            // A record with BrandId 31 or DeviceId 0 goes to the group path instead of the normal
            // one.
            if (device?.BrandId == 31 || device?.DeviceId == 0)
                return await ConnectTemperatureGroup(device);

            var temps = await TemperatureControllerFactory.Instance.Connect(device);
            if (temps == null || !temps.Any())
                return null;

            IDeviceBase host = null;
            var configuredHosts = new List<IDeviceBase>();
            // Several controllers can share one host, so configuredHosts makes sure each host is
            // configured once. A host that fails is not recorded, so the next controller on that
            // host tries it again.
            foreach (var hostedDevice in temps.OfType<IHostedDevice>())
            {
                host = hostedDevice.Host;
                if (host != null && !configuredHosts.Contains(host))
                {
                    host.PopulateUSBInfo();
                    AuditLogger.Info("Temperature Sensor Host: " + host.Nickname);
                    var success = await SetTemperatureControllerHostDetails(host, device);
                    if (success)
                        configuredHosts.Add(host);
                    else
                        ErrorLogger.Error("Failed to configure Temperature Sensor Host: " + host.Nickname, null, "TEMPERATURE");
                }
            }

            var indices = new List<int>();
            // Each controller is matched to its own database record by its DeviceId, not to the
            // device argument, which was used only for the hosts.
            foreach (var temperatureController in temps)
            {
                temperatureController.DeviceType = EnumHelper.Description(HardwareDeviceType.TemperatureController);
                PortalWebServer.Api.Data.Entities.Device dbTemp = null;
                if (temperatureController.DeviceId != null)
                    dbTemp = await DatabaseContainer.GetDeviceByDeviceId(temperatureController.DeviceId.Value);
                AuditLogger.Info("Add " + temperatureController.Nickname + " to Managed Collection");
                await SetTemperatureControllerDetails(temperatureController, dbTemp);
            }

            // Controllers are added only after all of them are configured, so the indices reflect
            // their order in temps.
            foreach (var temp in temps)
            {
                ConnectedTemperatureControllers.Add(temp);
                indices.Add(ConnectedTemperatureControllers.IndexOf(temp));
            }

            // Every group, not only new ones, rebuilds its list of controllers it could take,
            // because new controllers are now available.
            foreach (var temp in ConnectedTemperatureControllers)
            {
                if (temp is TemperatureControlGroup group)
                    UpdateAvailableTempControllers(group);
            }

            OnPropertyChanged(nameof(ConnectedTemperatureControllers));
            return indices;
        }

        /// <summary>
        /// Rebuilds a group's AvailableControllers from the shared instance, leaving out other
        /// groups, the group itself and its current members. For example, with controllers 4 and 5
        /// connected and 4 already in group 9, only 5 is offered.
        /// </summary>
        public static void UpdateAvailableTempControllers(TemperatureControlGroup group)
        {
            group.AvailableControllers.Clear();
            foreach (var controller in Instance.ConnectedTemperatureControllers)
            {
                if (controller is TemperatureControlGroup) continue;
                if (controller.DeviceId == group.DeviceId) continue;
                if (group.ControlGroup.Any(tc => tc.DeviceId == controller.DeviceId)) continue;
                group.AvailableControllers.Add(controller);
            }
            group.OnPropertyChanged("AvailableControllers");
        }

        /// <summary>
        /// Connects temperature control groups. With a record, each group's members are taken from
        /// its stored id list; without one, the results are set up like ordinary controllers.
        /// </summary>
        public async Task<List<int>> ConnectTemperatureGroup(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            var temps = await TemperatureControllerFactory.Instance.Connect(device);
            if (temps == null || !temps.Any())
                return null;

            if (device != null)
            {
                var indices = new List<int>();
                // Every result is cast to TemperatureControlGroup here; a result of any other type
                // throws InvalidCastException.
                foreach (TemperatureControlGroup group in temps)
                {
                    // A record with DeviceId 0 is registered as if there were no record, so no id
                    // or asset number is copied from it.
                    if (device.DeviceId == 0)
                        await SetTempGroupDetails(group, null);
                    else
                        await SetTempGroupDetails(group, device);

                    if (string.IsNullOrEmpty(group.ControlGroupIdList))
                        continue;

                    IEnumerable<int> deviceIds;
                    try
                    {
                        // ControlGroupIdList is parsed into ints, for example "3,7" into 3 and 7.
                        // If parsing fails the group is skipped but is still added to the
                        // collection below.
                        deviceIds = StringHelper.GetListFromString<int>(group.ControlGroupIdList);
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Error parsing ControlGroupIdList cannot group the devices", e, "TEMPERATURE");
                        continue;
                    }

                    bool groupHadDevices = false;
                    // Ids are matched only against controllers that are already connected; a
                    // missing id is logged and the rest still join the group. The |= sets
                    // groupHadDevices once any AddController returns true.
                    foreach (var item in deviceIds)
                    {
                        if (ConnectedTemperatureControllers.Any(x => x.DeviceId == item))
                            groupHadDevices |= group.AddController(ConnectedTemperatureControllers.First(x => x.DeviceId == item));
                        else
                            ErrorLogger.Critical($"Device with ID {item} not found in connected devices", null, "TEMPERATURE");
                    }

                    // A group is refreshed and starts streaming only if at least one member was
                    // added.
                    if (groupHadDevices)
                    {
                        group.UpdateControlGroupList(false);
                        group.StartStreaming();
                    }
                }

                // The groups are added only after their members are resolved, so one group in this
                // batch cannot pick up another group from the same batch as a member.
                foreach (var temp in temps)
                {
                    ConnectedTemperatureControllers.Add(temp);
                    indices.Add(ConnectedTemperatureControllers.IndexOf(temp));
                }

                foreach (var temp in ConnectedTemperatureControllers)
                {
                    if (temp is TemperatureControlGroup group)
                        UpdateAvailableTempControllers(group);
                }

                OnPropertyChanged(nameof(ConnectedTemperatureControllers));
                return indices;
            }
            else
            {
                var indices = new List<int>();
                foreach (var temperatureSensor in temps)
                {
                    temperatureSensor.DeviceType = EnumHelper.Description(HardwareDeviceType.TemperatureController);
                    PortalWebServer.Api.Data.Entities.Device dbTemp = null;
                    if (temperatureSensor.DeviceId != null)
                        dbTemp = await DatabaseContainer.GetDeviceByDeviceId(temperatureSensor.DeviceId.Value);
                    AuditLogger.Info("Add " + temperatureSensor.Nickname + " to Managed Collection");
                    await SetTemperatureControllerDetails(temperatureSensor, dbTemp);
                }

                foreach (var temp in temps)
                {
                    ConnectedTemperatureControllers.Add(temp);
                    indices.Add(ConnectedTemperatureControllers.IndexOf(temp));
                }

                OnPropertyChanged(nameof(ConnectedTemperatureControllers));
                return indices;
            }
        }

        /// <summary>
        /// Unlike the other SetXDetails methods, makes no database lookup when the record is null;
        /// it only stamps the bench before registering.
        /// </summary>
        public async Task SetTempGroupDetails(ITemperatureController tempGroup, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    tempGroup.BenchId = CurrentBench.BenchId;
                }
            }

            await RegisterCommonDeviceProperties(tempGroup, device);
        }

        /// <summary>
        /// Registers a temperature controller, applies the system temperature limit and, for Modbus
        /// devices, saves SlaveId. A hosted controller takes its host's DeviceId as ControllerId,
        /// or null when there is no host.
        /// </summary>
        public async Task SetTemperatureControllerDetails(ITemperatureController temperatureController, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    temperatureController.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(temperatureController);
            }

            await RegisterCommonDeviceProperties(temperatureController, device);
            temperatureController.SystemMaxTemperature = MaxSystemTemperature;
            if (temperatureController is IModbusSlave tempC)
                await DB.UpdateDevicePropertyValue(temperatureController, "SlaveId", tempC.SlaveId.ToString());

            if (temperatureController is IHostedDevice hostedDev)
                temperatureController.ControllerId = hostedDev.Host?.DeviceId;
        }

        /// <summary>
        /// The only return is true, so a failure shows up as an exception from the lookup or
        /// registration, not as false.
        /// </summary>
        public async Task<bool> SetTemperatureControllerHostDetails(IDeviceBase tempControllerHost, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    tempControllerHost.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(tempControllerHost);
            }

            await RegisterCommonDeviceProperties(tempControllerHost, device);
            return true;
        }

        /// <summary>
        /// Returns -1 if no sensor is found, otherwise its index in
        /// ConnectedDensityViscositySensors.
        /// </summary>
        public async Task<int> ConnectDensityViscositySensor(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Debug("Connect Density Viscosity...");

            var densityViscositySensor = await DensityViscositySensorFactory.Connect(device);
            if (densityViscositySensor == null)
            {
                return -1;
            }
            densityViscositySensor.DeviceType = EnumHelper.Description(HardwareDeviceType.DensityViscositySensor);
            densityViscositySensor.PopulateUSBInfo();
            return await SetDensityViscositySensorDetails(densityViscositySensor, device);
        }

        /// <summary>
        /// Registers the sensor and adds it to its collection, then starts its temperature
        /// monitoring; these sensors can also appear in AvailableTemperatureSensors.
        /// </summary>
        public async Task<int> SetDensityViscositySensorDetails(IDensityViscositySensor densityViscositySensor, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    densityViscositySensor.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(densityViscositySensor);
            }

            await RegisterCommonDeviceProperties(densityViscositySensor, device);
            ConnectedDensityViscositySensors.Add(densityViscositySensor);

            AuditLogger.Debug("Start Streaming Temperature from Density Viscosity Sensor...");
            densityViscositySensor.StartTemperatureMonitoring();
            OnPropertyChanged(nameof(ConnectedDensityViscositySensors));
            return ConnectedDensityViscositySensors.IndexOf(densityViscositySensor);
        }

        /// <summary>
        /// Only disposes each sensor; unlike DisconnectLightSources, it leaves the collection as it
        /// is.
        /// </summary>
        public void DisconnectAllDensityViscositySensors()
        {
            foreach (var densityViscositySensor in ConnectedDensityViscositySensors)
            {
                densityViscositySensor.Dispose();
            }
        }

        /// <summary>
        /// The port and baud rate are stored on the shared factory instance before Connect is
        /// called; -1 means no light source was made.
        /// </summary>
        public async Task<int> ConnectLightSource(string com, int baud, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Info("Connect Light Source...");

            LightSourceFactory.NewCOM = com;
            LightSourceFactory.NewBaud = baud;
            var lightSource = await LightSourceFactory.Connect(device);
            if (lightSource == null)
            {
                return -1;
            }
            lightSource.DeviceType = EnumHelper.Description(HardwareDeviceType.LightSource);
            lightSource.PopulateUSBInfo();
            return await SetLightSourceDetails(lightSource, device);
        }

        public async Task<int> SetLightSourceDetails(ILightSource lightSource, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    lightSource.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(lightSource);
            }

            await RegisterCommonDeviceProperties(lightSource, device);
            ConnectedLightSources.Add(lightSource);

            AuditLogger.Info("Start Streaming Light Source...");
            OnPropertyChanged(nameof(ConnectedLightSources));
            // Listeners get the new light source as sender and null event arguments.
            LightSourceConnectionChanged?.Invoke(lightSource, null);
            return ConnectedLightSources.IndexOf(lightSource);
        }

        /// <summary>
        /// Disposes every light source, empties the collection and sets ConnectEnabled on the
        /// factory again; with no light sources it does nothing.
        /// </summary>
        public void DisconnectLightSources()
        {
            if (ConnectedLightSources.Any())
            {
                foreach (var lightSource in ConnectedLightSources) lightSource.Dispose();
                ConnectedLightSources.Clear();
                LightSourceFactory.ConnectEnabled = true;
            }
        }

        /// <summary>
        /// Passes an empty component list, so every microscope component is registered with no
        /// database record.
        /// </summary>
        public async Task<int> ConnectMicroscope(string com, int baud, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            AuditLogger.Info("Connect Microscope...");

            MicroscopeFactory.Instance.NewCOM = com;
            MicroscopeFactory.Instance.NewBaud = baud;
            var microscope = await MicroscopeFactory.Instance.Connect(device);
            if(microscope == null) return -1;
            microscope.DeviceType = EnumHelper.Description(HardwareDeviceType.Microscope);
            microscope.PopulateUSBInfo();
            return await SetMicroscopeDetails(microscope, new List<PortalWebServer.Api.Data.Entities.Device>(), device);
        }

        /// <summary>
        /// After the microscope is registered, each verified component is registered too, with the
        /// record from componentDevices whose DeviceId matches, or null when none does.
        /// </summary>
        public async Task<int> SetMicroscopeDetails(IMicroscope microscope, ICollection<PortalWebServer.Api.Data.Entities.Device> componentDevices, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    microscope.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(microscope);
            }

            await RegisterCommonDeviceProperties(microscope, device);

            foreach (var component in microscope.GetVerifiedComponents())
            {
                var compDevice = componentDevices.FirstOrDefault(cd => cd.DeviceId == component.DeviceId);
                await RegisterCommonDeviceProperties(component, compDevice);
            }

            ConnectedMicroscopes.Add(microscope);

            AuditLogger.Info("Start Streaming Microscope...");
            OnPropertyChanged("ConnectedMicroscopes");
            return ConnectedMicroscopes.IndexOf(microscope);
        }

        /// <summary>
        /// Integer division: 15 fps gives 1000 / 15 = 66 ms and 30 fps gives 33 ms; an fps of 0
        /// throws DivideByZeroException. The new time is applied to every connected camera.
        /// </summary>
        public void SetCameraPollRate(int fps)
        {
            CameraPollTimeMs = 1000 / fps;
            foreach (var camera in ConnectedCameras)
                camera.ImagePollTime = CameraPollTimeMs;
        }

        /// <summary>
        /// Returns the camera's index, or -1 after logging when the factory or registration throws,
        /// for example when no camera matches the serial number.
        /// </summary>
        public async Task<int> ConnectCamera(string serialNumber, PortalWebServer.Api.Data.Entities.Device device = null)
        {
            try
            {
                // The serial number is set on the shared factory first, and Connect uses it to
                // pick the camera.
                CameraFactory.SetSerialNumber(serialNumber);
                var camera = await CameraFactory.Connect(device);
                camera.CameraForcedDisconnected += Camera_CameraForcedDisconnected;
                camera.DeviceType = EnumHelper.Description(HardwareDeviceType.Camera);

                if (device == null)
                {
                    if (CurrentBench != null)
                    {
                        camera.BenchId = CurrentBench.BenchId;
                    }
                    device = await DatabaseContainer.GetDeviceFromIDevice(camera);
                }

                await RegisterCommonDeviceProperties(camera, device);
                camera.PopulateUSBInfo();
                // The camera is added on the UI thread through Invoke, so the collection changes
                // where the UI is bound to it.
                _uidispatcher.Invoke(() => ConnectedCameras.Add(camera));
                OnPropertyChanged(nameof(ConnectedCameras));
                return ConnectedCameras.IndexOf(camera);
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Camera Connection Failed: " + e.Message, e, "CAMERA");
                return -1;
            }
        }

        /// <summary>
        /// Handles a camera's forced disconnect: it is removed from logging, its serial port is
        /// released if it has one, and removal from the collection is started without being
        /// awaited.
        /// </summary>
        private void Camera_CameraForcedDisconnected(object sender, CameraDisconnectedEventArgs e)
        {
            var camera = sender as ICamera;
            if(camera == null)
                return;
            ErrorLogger.Warning($"Camera {camera.Nickname} was forced to disconnect. Removing Device", null, "CAMERA");
            LoggingControl.RemoveDevice(camera);
            HardwareAbstraction.Instance.RelinquishSerialPort(camera);
            HardwareAbstraction.Instance.TryRemoveDevice(camera);
        }

        /// <summary>
        /// Only removes the camera from the collection; it is neither disposed nor unsubscribed.
        /// </summary>
        public void DisconnectCamera(ICamera camera)
        {
            ConnectedCameras.Remove(camera);
        }

        /// <summary>
        /// Unsubscribes the forced-disconnect handler before disposing, so a camera's own
        /// disconnect during disposal does not start TryRemoveDevice; cameras stay in the
        /// collection.
        /// </summary>
        public void DisconnectAllCameras()
        {
            foreach (var camera in ConnectedCameras)
            {
                camera.CameraForcedDisconnected -= Camera_CameraForcedDisconnected;
                camera.Dispose();
            }
        }

        /// <summary>
        /// The factory is called with null, and the device record is used only for the valve host.
        /// Returns null when no valves are found, otherwise the collection indices.
        /// </summary>
        public async Task<List<int>> ConnectValve(PortalWebServer.Api.Data.Entities.Device device = null)
        {
            var valves = await ValveFactory.Connect(null);
            var indices = new List<int>();
            if (valves == null || !valves.Any())
                return null;
            IDeviceBase host = null;
            // The host is read from the first valve only, and every valve then gets that host's
            // DeviceId as ControllerId.
            var firstValve = valves.FirstOrDefault();
            if (firstValve is IHostedDevice hostedValve)
                host = hostedValve.Host;
            if (host != null)
            {
                host.PopulateUSBInfo();
                AuditLogger.Info("Valve Host: " + host.Nickname);
                var success = await SetValveHostDetails(host, device);
            }
            foreach (var valve in valves)
            {
                valve.DeviceType = EnumHelper.Description(HardwareDeviceType.Valve);
                if (host?.DeviceId != null)
                    valve.ControllerId = host.DeviceId.Value;

                Device dbValve = null;
                if (valve.DeviceId != null)
                    dbValve = await DatabaseContainer.GetDeviceByDeviceId(valve.DeviceId.Value);
                AuditLogger.Info("Add " + valve.Nickname + " to Managed Collection");
                // SetValveDetails adds the valve to ConnectedValves, so its index can be read
                // right after.
                var index = await SetValveDetails(valve, dbValve);
                indices.Add(ConnectedValves.IndexOf(valve));
                dbValve = null;
            }
            OnPropertyChanged(nameof(ConnectedValves));
            return indices;
        }

        /// <summary>
        /// Registers a valve, saves SlaveId for Modbus valves and, if the valve is hosted, sets
        /// ControllerId from its own host again, or to null when Host is null.
        /// </summary>
        public async Task<int> SetValveDetails(IValve valve, Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    valve.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(valve);
            }

            await RegisterCommonDeviceProperties(valve, device);
            if (valve is IModbusSlave tempC)
                await DB.UpdateDevicePropertyValue(valve, "SlaveId", tempC.SlaveId.ToString());

            if (valve is IHostedDevice hostedDev)
                valve.ControllerId = hostedDev.Host?.DeviceId;
            ConnectedValves.Add(valve);
            OnPropertyChanged(nameof(ConnectedValves));
            return ConnectedValves.IndexOf(valve);
        }

        /// <summary>
        /// Like SetTemperatureControllerHostDetails, the only return is true.
        /// </summary>
        public async Task<bool> SetValveHostDetails(IDeviceBase valveHost, Device device = null)
        {
            if (device == null)
            {
                if (CurrentBench != null)
                {
                    valveHost.BenchId = CurrentBench.BenchId;
                }
                device = await DatabaseContainer.GetDeviceFromIDevice(valveHost);
            }

            await RegisterCommonDeviceProperties(valveHost, device);
            return true;
        }

        /// <summary>
        /// Acts only on LabJack analog sub-devices whose host is an ILabJackDevice, and adds the
        /// host only if no LabJack with the same SerialNumber is already listed.
        /// </summary>
        private void CheckAddLabJack(IDeviceBase device)
        {
            if (!(device is ILabJackAnalogSubDevice pressureHardware)) return;
            if (!(device is IHostedDevice hostedDevice)) return;
            if (!(hostedDevice.Host is ILabJackDevice ljHost)) return;
            ljHost.PopulateUSBInfo();
            if (!ConnectedLabjacks.Any(lj => lj.SerialNumber == ljHost.SerialNumber)) ConnectedLabjacks.Add(ljHost);
        }

        private async Task CheckHost(IHostDevice hostDevice, Device device)
        {
            Device hostDBDevice = null;
            await RegisterCommonDeviceProperties(hostDevice, hostDBDevice);
        }
        #endregion

        #region Hardware Callback

        #endregion
        #region UnitsAndSystemVars
        public Units Units
        {
            get => units;
            set
            {
                SetAndNotify(ref units, value);
            }
        }
        #region ConsoleWatch
        /// <summary>
        /// Unless Interbase.TenantId is 1, a value above 103500 is refused. For example, 110000
        /// logs a warning and leaves the limit unchanged, and the display property is notified
        /// again so bound views show the old value.
        /// </summary>
        public double MaxSystemPressure
        {
            get => maxSystemPressure;
            set
            {
                if (Interbase.TenantId != 1 && value > 103500)
                {
                    ErrorLogger.Warning($"System Pressure is desired to change to {value}, but this number cannot go higher than 103500 kPa.");
                    this.OnPropertyChanged(nameof(DisplayMaxSystemPressure));
                }
                else
                {
                    SetAndNotify(ref maxSystemPressure, value);
                    OnPropertyChanged("DisplayMaxSystemPressure");
                    // An accepted limit is pushed to every connected pump and pressure sensor;
                    // devices connected later get it during setup.
                    foreach (var device in ConnectedPumps)
                    {
                        device.SystemMaxPressure = value;
                    }

                    foreach (var device in ConnectedPressureSensors)
                    {
                        device.SystemMaxPressure = value;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the base-unit limit in the user's current pressure unit and converts entered
        /// values back to base units, which then go through the MaxSystemPressure check.
        /// </summary>
        public double DisplayMaxSystemPressure
        {
            get => Units.PressureConversionFromBase(MaxSystemPressure);
            set => MaxSystemPressure = Units.PressureConversionToBase(value);
        }

        /// <summary>
        /// Has no cap and is pushed only to connected pumps.
        /// </summary>
        public double MaxSystemFlow
        {
            get => maxSystemFlow;
            set
            {
                SetAndNotify(ref maxSystemFlow, value);
                OnPropertyChanged("DisplayMaxSystemFlow");

                foreach (var device in ConnectedPumps)
                {
                    device.SystemMaxFlow = value;
                }
            }
        }

        public double DisplayMaxSystemFlow
        {
            get => Units.FlowConversionFromBase(MaxSystemFlow);
            set => MaxSystemFlow = Units.FlowConversionToBase(value);
        }

        /// <summary>
        /// Has no cap and is pushed to every connected temperature controller, groups included.
        /// </summary>
        public double MaxSystemTemperature
        {
            get => maxSystemTemperature;
            set
            {
                SetAndNotify(ref maxSystemTemperature, value);
                OnPropertyChanged("DisplayMaxSystemTemperature");
                foreach (var device in ConnectedTemperatureControllers)
                {
                    device.SystemMaxTemperature = value;
                }
            }
        }

        public double DisplayMaxSystemTemperature
        {
            get => Units.TemperatureConversionFromBase(MaxSystemTemperature);
            set => MaxSystemTemperature = Units.TemperatureConversionToBase(value);
        }
        #endregion
        /// <summary>
        /// Raised when the Units instance changes its settings, so views bound to the display
        /// limits read them again in the new units.
        /// </summary>
        protected void UnitsChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(DisplayMaxSystemPressure));
            OnPropertyChanged(nameof(DisplayMaxSystemFlow));
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Looks for the record's serial number in the pressure factory's SerialNumberList and logs
        /// a warning when it is missing.
        /// </summary>
        private bool CheckSerialNumber(PortalWebServer.Api.Data.Entities.Device device)
        {
            if (PressureSensorFactory.SerialNumberList.Contains(device.SerialNumber))
            {
                return true;
            }
            else
            {
                ErrorLogger.Warning($"PADCheck: {device.DeviceType.Type} {device.Brand.Name} {device.SerialNumber} Serial Number not found.");
                return false;
            }
        }
        /// <summary>
        /// Writes a table of previously attached devices to the console, skipping records of type
        /// "Syringe". The message starts as null, and += treats null as an empty string.
        /// </summary>
        private void PADFoundMessage(List<PortalWebServer.Api.Data.Entities.Device> deviceList)
        {
            string message = null;
            string header = $"\n==== ==== ==== ==== ==== ==== ==== ==== Previously Attached Devices ==== ==== ==== ==== ==== ==== ==== ====";
            header += "\n   Device Type   |      Brand      |  Device ID  |      Device Nickname      |          Device Name        ";
            string footer = "\n==== ==== ==== ==== ==== ==== ==== ==== ==== == == == == ==== ===== ==== ==== ==== ==== ==== ==== ==== ====\n";

            message += header;

            foreach(var value in deviceList)
            {
                if (value.DeviceType.Type == "Syringe")
                {
                    continue;
                }
                else
                {
                    message += $"\n  {value?.DeviceType?.Type.PadLeft(15)}|  {value.DeviceId.ToString().PadLeft(9)}  |{value?.Nickname.PadLeft(27)}|  {value?.Name.PadLeft(32)}|  {value?.Brand?.Name.PadLeft(15)}";
                }
            }
           
            message += footer;
            Console.WriteLine(message);
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Post-increment: returns the current number and then advances it, so the calls give 1, 2,
        /// 3 and so on.
        /// </summary>
        public uint GetNewDeviceNumber()
        {
            return deviceNumIndex++;
        }

        /// <summary>
        /// Setup shared by every device kind. It copies the record's id, asset number and nickname,
        /// stamps the bench, units and dispatcher, and saves the device through
        /// DB.RegisterUpdateDevice. It then applies stored properties and subscribes Overwatch.
        /// </summary>
        public async Task RegisterCommonDeviceProperties(IDeviceBase device, PortalWebServer.Api.Data.Entities.Device dbDevice = null)
        {
            // With no record the device keeps its current DeviceId and AssetNumber; only a
            // non-null record nickname replaces the device's nickname.
            if (dbDevice != null)
            {
                device.DeviceId = dbDevice.DeviceId;
                device.AssetNumber = dbDevice.AssetNumber;
            }

            if (CurrentBench != null)
            {
                device.BenchId = CurrentBench.BenchId;
            }
            device.Units = Units;
            device.SetUidispatcher(_uidispatcher);
            AuditLogger.Debug($"Adding device #{device.DeviceNumber}, of type {device.DeviceType}");

            if (dbDevice?.Nickname != null) device.Nickname = dbDevice.Nickname;
            await DB.RegisterUpdateDevice(device);
            AuditLogger.Debug($"Autoconfigure device of type '{device.Type}'...");
            var deviceProperties = await DB.GetDeviceProperties(device);
            if (deviceProperties != null && deviceProperties.Count != 0)
            {
                // Stored properties are applied on a new thread that is not waited for, so the
                // method can return before configuration finishes.
                Thread t2 = new(() => device.ConfigureProperties(deviceProperties));
                t2.Start();
            }

            // Removing before adding leaves exactly one Overwatch subscription even when a device,
            // such as a shared host, is registered more than once.
            device.PropertyChanged -= Overwatch;
            device.PropertyChanged += Overwatch;

            AuditLogger.Debug($"Configuration spawned for '{device.Nickname}', continuing...");
            var unitId = StorageAbstractionLayer.GetUnitIdFromUnitsType(Units.Type.Pressure);
        }

        /// <summary>
        /// Logs whether the device is connected and returns the expression unchanged, for example
        /// true when a match was found.
        /// </summary>
        public bool DeviceConnectedMessage(bool expression, PortalWebServer.Api.Data.Entities.Device device)
        {
            if (expression)
            {
                AuditLogger.Debug($"PADCheck: deviceId ({device.DeviceId}) is connected!");
                return true;
            }
            else
            {
                ErrorLogger.Warning($"PADCheck: deviceId ({device.DeviceId}) is not connected!");
                return false;
            }
        }

        /// <summary>
        /// A null record or one with no DeviceType gives false. The types "Pressure Sensor",
        /// "Pump", "Camera" and "Valve" are checked only in their own collection, found by
        /// DeviceId.
        /// </summary>
        public bool CheckIfDeviceConnected(PortalWebServer.Api.Data.Entities.Device device)
        {

            if (device?.DeviceType != null) { 
                if (device.DeviceType.Type == "Pressure Sensor")
                {
                    return DeviceConnectedMessage(ConnectedPressureSensors.Any(x => x.DeviceId == device.DeviceId), device);
                }
                else if (device.DeviceType.Type == "Pump")
                {
                    var devs = ConnectedPumps.Where(x => x.DeviceId == device.DeviceId).ToList();
                    return DeviceConnectedMessage(devs.Count > 0, device);
                }
                else if (device.DeviceType.Type == "Camera")
                {
                    return DeviceConnectedMessage(ConnectedCameras.Any(x => x.DeviceId == device.DeviceId), device);
                }
                else if (device.DeviceType.Type == "Valve")
                {
                    return DeviceConnectedMessage(ConnectedValves.Any(x => x.DeviceId == device.DeviceId), device);
                }
            }
            else
            {
                return false;
            }
            
            // Any other type is looked for by DeviceId in the pressure sensor, pump, camera and
            // valve collections, in that order.
            if (ConnectedPressureSensors.Any(x => x.DeviceId == device.DeviceId))
            {
                AuditLogger.Debug($"PADCheck: deviceId ({device.DeviceId}) is connected!");
                return true;
            }
            else
            if (ConnectedPumps.Any(x => x.DeviceId == device.DeviceId))
            {
                AuditLogger.Debug($"PADCheck: deviceId ({device.DeviceId}) is connected!");
                return true;
            }
            else
            if (ConnectedCameras.Any(x => x.DeviceId == device.DeviceId))
            {
                AuditLogger.Debug($"PADCheck: deviceId ({device.DeviceId}) is connected!");
                return true;
            }
            else if (ConnectedValves.Any(x => x.DeviceId == device.DeviceId))
            {
                AuditLogger.Debug($"PADCheck: deviceId ({device.DeviceId}) is connected!");
                return true;
            }
            else
            {
                ErrorLogger.Warning($"PADCheck: deviceId ({device.DeviceId}) is not connected!");
                return false;
            }
        }

        /// <summary>
        /// Only serial devices hold a port; anything else is ignored.
        /// </summary>
        public void RelinquishSerialPort(IDeviceBase serialDevice)
        {
            if (serialDevice is ISerialDevice sd)
                SerialDevice.RelinquishSerialPort(sd.ComPort);
        }

        /// <summary>
        /// Returns a new list taken at this moment, in a fixed kind order; valves come last.
        /// </summary>
        public IEnumerable<IDeviceBase> AllConnectedDevices()
        {
            var list = new List<IDeviceBase>();
            list.AddRange(ConnectedPressureSensors);
            list.AddRange(ConnectedDensityViscositySensors);
            list.AddRange(ConnectedPumps);
            list.AddRange(ConnectedTemperatureControllers);
            list.AddRange(ConnectedCameras);
            list.AddRange(ConnectedLightSources);
            list.AddRange(ConnectedMicroscopes);
            list.AddRange(ConnectedValves);
            return list.AsEnumerable();
        }
        #endregion

        #region Estop Methods and Props

        public delegate void RaiseEstopCallback(int deviceId, int deviceTypeId, string message);
        public event EventHandler<EStopArgs> EStopEvent;
        /// <summary>
        /// Puts the device id, type id and message into EStopArgs and raises EStopEvent; with no
        /// subscribers nothing happens.
        /// </summary>
        public void RaiseEstopEvent(int deviceId, int deviceTypeId, string message)
        {
            EStopArgs args = new()
            {
                DeviceId = deviceId,
                DeviceTypeId = deviceTypeId,
                Message = message
            };
            EStopEvent?.Invoke(this, args);
        }

        #endregion
        #region File Methods
        /// <summary>
        /// Runs for every property change of every registered device, in this order: failure check,
        /// over-pressure check for pressure sensors, over-temperature check for temperature
        /// controllers, pump alerts on the thread pool, then saving.
        /// </summary>
        private void Overwatch(object sender, PropertyChangedEventArgs e)
        {
            WatchDeviceFailure(sender, e);

            if (sender is IPressureSensor)
            {
                WatchSystemPressure(sender, e);
            }

            if (sender is ITemperatureController)
            {
                WatchSystemTemperature(sender, e);
            }

            if (sender is PumpBase) Task.Run(() => ((PumpBase)sender).CheckAlerts());

            SaveDeviceProperties(sender, e);
        }

        /// <summary>
        /// Saves the changed property and keeps the logs and PID registration up to date.
        /// </summary>
        private void SaveDeviceProperties(object Sender, PropertyChangedEventArgs e)
        {
            var device = (IDeviceBase)Sender;
            var propertyName = e.PropertyName;

            switch (propertyName)
            {
                // A change of nickname or of DeviceId both update the device's last-seen time and
                // log the nickname under the current id.
                case nameof(device.Nickname):
                    LoggingControl.UpdateDeviceLastSeen(device);
                    LoggingControl.LogNicknameChange(device);
                    break;
                case nameof(device.DeviceId):
                    LoggingControl.UpdateDeviceLastSeen(device);
                    LoggingControl.LogNicknameChange(device);
                    break;
            }

            // A pump that gets a PID controller without a DeviceId has that PID found or
            // registered for the current bench.
            if (device is IPump pump)
            {
                if (propertyName == nameof(pump.PID))
                {
                    if (pump.PID != null && pump.PID.DeviceId == null)
                    {
                        FindOrRegisterPID(pump.PID);
                    }
                }
            }

            if (device is IPid pid == true)
            {
                if (device.DeviceId == null && pid != null)
                {
                    FindOrRegisterPID(pid);
                }
            }

            // Only properties for which the device returns a saveable value are written. The write
            // runs on a new thread, so this handler does not wait for the database.
            var value = device.GetSaveableValue(propertyName);

            if (value == null) return;
            var t1 = new Thread(async () => await DB.UpdateDevicePropertyValue(device, propertyName, value));
            t1.Start();
        }

        /// <summary>
        /// Set while a PID lookup is in progress; calls that arrive meanwhile are dropped, not
        /// queued.
        /// </summary>
        private bool currentlyRegisteringPID = false;
        /// <summary>
        /// Does nothing without a bench id; otherwise looks up the bench's PID record and registers
        /// the PID with it.
        /// </summary>
        private async void FindOrRegisterPID(IPid currentPID)
        {
            if (!currentlyRegisteringPID && currentPID != null && CurrentBench?.BenchId != null)
            {
                currentlyRegisteringPID = true;
                var pidDevice = await HardwareAbstraction.DB.GetPIDForBench(CurrentBench, currentPID);
                RegisterCommonDeviceProperties(currentPID, pidDevice);
                currentlyRegisteringPID = false;
            }
        }

        /// <summary>
        /// Acts only when the SystemOverPressure property changes and the sensor reports true.
        /// </summary>
        private void WatchSystemPressure(object Sender, PropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.PropertyName == "SystemOverPressure")
            {
                if (Sender is IPressureSensor ER && ER != null)
                    if (Sender is IPressureSensor E && ER != null)
                        if (((IPressureSensor)Sender).SystemOverPressure)
                        {
                            // Every connected pump is stopped and marked STOPPED, with a warning
                            // logged for each pump; then every temperature controller is stopped.
                            foreach (var device in ConnectedPumps)
                            {
                                device.Stop();
                                device.Status = PumpStatus.STOPPED;
                                AuditLogger.Warning("!!!STOPPING SYSTEM OVER PRESSURE!!!." +
                                               $" Pressure Sensor {((IPressureSensor)Sender)?.Nickname} " +
                                               $"Pressure {((IPressureSensor)Sender)?.Pressure}; " +
                                               $"System Max {((IPressureSensor)Sender)?.SystemMaxPressure}. Stopping Temps too");
                            }

                            foreach (var device in ConnectedTemperatureControllers)
                            {
                                device.Stop();
                            }

                            var name = ((IPressureSensor)Sender)?.Nickname;
                            // The emergency-stop event carries the sensor's DeviceId, or -1 when
                            // it has none.
                            RaiseEstopEvent(((IPressureSensor)Sender).DeviceId ?? -1, ((IPressureSensor)Sender).DeviceTypeId,
                                "System Over Pressure detected by " + name + "; ALL PUMPS & TEMPERATURE CONTROLLERS HAVE BEEN TOLD TO STOP");
                        }
            }
        }

        /// <summary>
        /// Starts the controller's alert check on the thread pool for every property change, not
        /// only over-temperature ones.
        /// </summary>
        private void WatchSystemTemperature(object Sender, PropertyChangedEventArgs eventArgs)
        {
            if (Sender is IDeviceBase devBase) Task.Run(() => devBase.CheckAlerts());
            if (eventArgs.PropertyName == "SystemOverTemperature")
            {
                // Only the controller reporting over-temperature is stopped and given a status
                // text; pumps and other controllers keep running.
                if (Sender is ITemperatureController ER && ER != null)
                    if (Sender is ITemperatureController E && ER != null)
                        if (((ITemperatureController)Sender).SystemOverTemperature)
                        {
                            ((ITemperatureController)Sender).Stop();
                            ((ITemperatureController)Sender).Status = "SYSTEM OVER TEMPERATURE";
                            AuditLogger.Warning("!!!STOPPING TEMPERATURE CONTROLLER! OVER TEMPERATURE!!!");
                            var name = ((ITemperatureController)Sender)?.Nickname;
                            RaiseEstopEvent(((ITemperatureController)Sender).DeviceId ?? -1,
                                ((ITemperatureController)Sender).DeviceTypeId,
                                "System Over Temperature detected by " + name +
                                "; TEMPERATURE CONTROLLER HAS BEEN TOLD TO STOP");
                        }
            }
        }

        /// <summary>
        /// When any device reports DeviceFailure as true, every connected pump is stopped and
        /// marked PUMP_FAILURE; temperature controllers are not stopped here.
        /// </summary>
        private void WatchDeviceFailure(object Sender, PropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.PropertyName == "DeviceFailure")
            {
                if (((IDeviceBase)Sender).DeviceFailure)
                {
                    foreach (var device in ConnectedPumps)
                    {
                        device.Stop();
                        device.Status = PumpStatus.PUMP_FAILURE;
                        AuditLogger.Warning("!!!STOPPING DEVICE FAILURE!!!");
                    }
                }
            }
        }
        #endregion
    }
}
