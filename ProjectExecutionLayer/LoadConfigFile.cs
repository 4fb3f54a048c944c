/*
 * Reads a JSON device configuration file and turns its "ConnectedDevices" entries into connected
 * hardware, and also reads advanced settings and autostage setups from the same file. Each device
 * entry goes through SetFactoryFromJson, which points the shared static _factory at a singleton
 * factory and hands it the entry's ConfiguredProperties. ConnectFromFactory then calls
 * HardwareAbstraction, passing values read from that factory state, such as the camera serial
 * number or COM port and baud. Because of this, SetFactoryFromJson must run for an entry just
 * before that entry is verified or connected. FailedDevices is shared static state that the verify
 * and load passes reset and fill, and GetFailedDevicesMessage formats.
 */
using GeneralServices;
using HardwareAbstractionLayer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;



namespace CalsaLin
{
    /// <summary>
    /// This Class handle creating factories and creating and starting all devices pressent in a json file
    /// </summary>
    public class LoadConfigFile
    {
        /// <summary>
        /// Holds the factory chosen by the most recent SetFactoryFromJson call and is shared by
        /// every method here. It is null when the device type matched no factory. An Autostage
        /// entry returns before this is assigned, so it keeps the previous entry's factory.
        /// </summary>
        private static FactoryBase _factory;

        /// <summary>
        /// The device configuration file; SaveConfigFile writes the same file.
        /// </summary>
        public static string ConfigFile { get; set; } = DeviceConfigSettings.DEVICE_CONFIG_FOLDER_PATH + "AutobenchDeviceConfig.json";


        /// <summary>
        /// Each pair holds the config token that failed and a reason text. VerifyConnection and
        /// LoadCurrentDeviceConfiguration each assign a new collection, so code holding a reference
        /// to an earlier instance does not see the new failures.
        /// </summary>
        public static ObservableCollection<Tuple<JToken, string>> FailedDevices { get; set; } = new ObservableCollection<Tuple<JToken, string>>();

        /// <summary>
        /// Reads the whole file before parsing and reports 0, 50 and 100 percent around the read
        /// and the parse. A missing file throws from StreamReader, and invalid JSON or a root that
        /// is not an object throws from JObject.Parse; every caller catches these.
        /// </summary>
        private static async Task<JObject> ParseConfig(IProgress<StandardProgress>? progress = null)
        {
            progress?.Report(new StandardProgress(0, "Loading Config"));
            using var r = new StreamReader(ConfigFile);
            var json = await r.ReadToEndAsync();
            progress?.Report(new StandardProgress(50, "Config Loaded"));
            var mainConfig = JObject.Parse(json);
            progress?.Report(new StandardProgress(100, "Config Parsed"));
            return mainConfig;
        }

        /// <summary>
        /// Uses the first ConfiguredProperties entry that has a DeviceId, so
        /// [{"Nickname":"A"},{"DeviceId":7}] looks up device 7. It returns null when the array is
        /// null or no entry has an id. A DeviceId that cannot convert to int throws.
        /// </summary>
        public static async Task<Device?> GetDatabaseDevice(JArray deviceConfig)
        {
            if (deviceConfig == null)
                return null;
            int? devId = deviceConfig.FirstOrDefault(x => x["DeviceId"] != null)?["DeviceId"]?.ToObject<int>();
            if (!devId.HasValue)
                return null;
            return await DatabaseContainer.GetDeviceByDeviceId(devId.Value);
        }

        /// <summary>
        /// A dry run over all entries before anything connects. Each entry records at most one
        /// failure, checked in this order: unknown type, no database record, and the factory
        /// reporting that it cannot connect. The database lookup runs before the type check, so
        /// unknown types still query the database.
        /// </summary>
        private static async Task VerifyConnection(List<JToken> configedDevices, IProgress<StandardProgress>? progress = null)
        {
            FailedDevices = new ObservableCollection<Tuple<JToken, string>>();

            var deviceCount = configedDevices.Count;
            var counter = 1.0;

            progress?.Report(new StandardProgress(0, "Verify Connected"));

            foreach (var configDev in configedDevices)
            {
                // The counter starts at 1, so 4 devices report 25, 50, 75 and 100. Skipped entries
                // never reach the counter++ below, so they do not advance the percentage.
                progress?.Report(new StandardProgress((int)(counter / deviceCount * 100), "Verify Connected : " + (configDev["DeviceType"]?.ToObject<string>() ?? "device")));

                if (IsDeviceAlreadyConnected(configDev))
                {
                    continue;
                }

                // This must come before the CanConfigDeviceConnect check, because it swaps
                // _factory and loads this entry's configuration into it.
                var devType = SetFactoryFromJson(configDev);

                var dbDevice = await GetDatabaseDevice(configDev["ConfiguredProperties"]?.ToObject<JArray>());
                if (devType == HardwareDeviceType.UnknownDevice)
                    FailedDevices.Add(new Tuple<JToken, string>(configDev, "Invalid Device Type found in config"));


                else if (dbDevice == null)
                    FailedDevices.Add(new Tuple<JToken, string>(configDev, "Device not found in database"));
                else if (_factory == null || !_factory.CanConfigDeviceConnect())
                    FailedDevices.Add(new Tuple<JToken, string>(configDev, "Config details not connected"));
                counter++;
            }

            // Reports 99 rather than 100, so completion is left to the caller's own progress
            // messages.
            progress?.Report(new StandardProgress(99, "Verification Complete"));
        }

        /// <summary>
        /// Returns false on any exception, for example when the folder cannot be created or
        /// ConfigFile has no directory part, which makes CreateDirectory receive null.
        /// </summary>
        public static bool VerifyFile()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(ConfigFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                // A missing or empty file becomes a configuration without devices, which loads.
                if (!File.Exists(ConfigFile) || new FileInfo(ConfigFile).Length == 0)
                    File.WriteAllText(ConfigFile, new JObject { ["ConnectedDevices"] = new JArray() }.ToString());
                // The file now exists and is non-empty, but its JSON content is not checked here.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// If the section is missing, the current AdvancedSettings are left untouched. Read or
        /// deserialization errors are logged and swallowed, so the caller cannot tell a failure
        /// from an absent section.
        /// </summary>
        public static async Task LoadAdvancedSettingsConfigurations()
        {
            try
            {
                var fullConfigs = await ParseConfig();
                var advancedSettings = fullConfigs["AdvancedSettings"];
                if (advancedSettings == null)
                    return;

                AuditLogger.Notice("Advanced Settings Configurations found!", "GENERAL");
                ProjectExecution.Instance.AdvancedSettings = JsonConvert.DeserializeObject<AdvancedSettings>(advancedSettings.ToString());
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Failed to load advanced setting configuration", e, "SYSTEM", true);
            }
        }

        /// <summary>
        /// Returns the setups newest first by LastUsedDate. Any exception, including one from a
        /// single bad entry, makes the whole result an empty collection.
        /// </summary>
        public static async Task<ObservableCollection<AutostageSetup>> LoadAutostageSetupConfigurations()
        {
            try
            {
                var fullConfigs = await ParseConfig();
                var autoStageConfig = fullConfigs["AutostageConfigurations"]?.Children().ToList();
                var autoStageSetups = new ObservableCollection<AutostageSetup>();

                if (autoStageConfig == null || autoStageConfig.Count == 0)
                {
                    AuditLogger.Notice("No Autostage Configurations found!", "GENERAL");
                    return new ObservableCollection<AutostageSetup>();
                }

                foreach (var autoStage in autoStageConfig)
                {
                    // Entries that deserialize to null are dropped rather than recorded as
                    // failures.
                    var setup = JsonConvert.DeserializeObject<AutostageSetup>(autoStage.ToString());
                    if (setup != null)
                        autoStageSetups.Add(setup);
                }

                return new ObservableCollection<AutostageSetup>(autoStageSetups.OrderByDescending(s => s.LastUsedDate));
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Failed to load autostage setup configuration", e, "SYSTEM", true);
                return new ObservableCollection<AutostageSetup>();
            }
        }




        /// <summary>
        /// This Function if there are any Devices already connected from earlier
        /// It will skip reconnection if they are already active
        /// </summary>
        /// <param name="deviceConfig"></param>
        /// <returns></returns>
        public static bool IsDeviceAlreadyConnected(JToken deviceConfig)
        {
            var deviceTypeString = deviceConfig["DeviceType"]?.ToObject<string>() ?? "";
            var deviceType = (HardwareDeviceType)deviceTypeString.FromDescription(typeof(HardwareDeviceType))!;

            // Each ConfiguredProperties entry is cast to JObject, so an entry that is not an
            // object throws. If no entry holds DeviceId, configWithId is null and devId falls
            // back to 0.
            var configWithId = deviceConfig["ConfiguredProperties"]?
                .FirstOrDefault(x => ((JObject)x).ContainsKey("DeviceId")) as JObject;

            // When no entry holds DeviceId, devId is 0 and the device counts as not connected, so
            // a connection attempt goes ahead.
            var devId = configWithId?.GetValue("DeviceId")?.ToObject<int>() ?? 0;

            if (devId == 0)
                return false;

            var conDevices = DeviceCollectionHelper.GetAllConnectedDevices();
            // For example, DeviceId 12 returns true only if a connected device already reports id
            // 12.
            return conDevices.Any(d => d.DeviceId == devId); // Check if Id is already in the existing connected devices list
        }


        /// <summary>
        /// Several types share one singleton factory; for example, all three temperature controller
        /// types use TemperatureControllerFactory. The returned type is UnknownDevice whenever no
        /// factory matched, and that is the signal both callers test.
        /// </summary>
        public static HardwareDeviceType SetFactoryFromJson(JToken deviceConfig)
        {
            var deviceTypeString = deviceConfig["DeviceType"]?.ToObject<string>() ?? "";
            var deviceType = (HardwareDeviceType)deviceTypeString.FromDescription(typeof(HardwareDeviceType))!;

            // Autostage has no factory, so it returns before _factory is reassigned.
            if (deviceType == HardwareDeviceType.Autostage)
                return HardwareDeviceType.Autostage;


            _factory = deviceType switch
            {
                HardwareDeviceType.LabJack => PressureSensorFactory.Instance,
                HardwareDeviceType.PressureSensor => PressureSensorFactory.Instance,
                HardwareDeviceType.VirtualPressureSensor => VirtualPressureSensorFactory.Instance,
                HardwareDeviceType.Pump => PumpFactory.Instance,
                HardwareDeviceType.SyringeTemperatureController => TemperatureControllerFactory.Instance,
                HardwareDeviceType.ChannelTemperatureController => TemperatureControllerFactory.Instance,
                HardwareDeviceType.SyringeTemperatureJacketController => TemperatureControllerFactory.Instance,
                HardwareDeviceType.Camera => CameraFactory.Instance,
                HardwareDeviceType.ConDiValve => ValveFactory.Instance,
                HardwareDeviceType.SharpValve => ValveFactory.Instance,
                HardwareDeviceType.DensityViscositySensor => DensityViscositySensorFactory.Instance,
                HardwareDeviceType.LightSource => LightSourceFactory.Instance,
                HardwareDeviceType.Microscope => MicroscopeFactory.Instance,
                _ => null
            };

            // This runs before the null check because LabJack always maps to PressureSensorFactory
            // above, so _factory is set here.
            if (deviceType == HardwareDeviceType.LabJack)
                _factory.SetConfigDeviceType(PressureSensorConfig.EnumTypes.LabJackDifferential.ToString()); //set to internal for this step only to avoid getting Port config still

            if (_factory == null)
                return HardwareDeviceType.UnknownDevice;

            // If ConfiguredProperties is not a JArray, the cast gives null to the factory.
            _factory.ParseInJsonConfig(deviceConfig["ConfiguredProperties"] as JArray); //Give this factory the config and let it do its thing
            // Only these three types carry a HostedDevices list that their factory needs.
            if (deviceType == HardwareDeviceType.SyringeTemperatureController || deviceType == HardwareDeviceType.SharpValve || deviceType == HardwareDeviceType.LabJack)
            {
                _factory.SetHostedDeviceConfigs(deviceConfig["HostedDevices"] as JArray);
            }

            return deviceType;
        }



        /// <summary>
        /// Get the Info Configuration list and connect devices that arent already connected
        /// </summary>
        /// <returns></returns>
        public static async Task<IList<DeviceBase>> LoadCurrentDeviceConfiguration(IProgress<StandardProgress>? progress = null)
        {
            // Verifies every entry first and connects nothing if any entry fails. Otherwise it
            // connects entries in DeviceType enum order, handles LabJack hosts and their hosted
            // devices inline, and records every problem in FailedDevices for
            // GetFailedDevicesMessage. Progress ends with a 100 percent report of success or
            // failure.
            List<DeviceBase> loadedDevices = new List<DeviceBase>();
            FailedDevices = new ObservableCollection<Tuple<JToken, string>>();

            try
            {
                var fullConfigs = await ParseConfig(progress);
                // If "ConnectedDevices" is missing, this is null and VerifyConnection throws on
                // Count, which ends in the catch below as a whole-load failure.
                var deviceConfigs = fullConfigs["ConnectedDevices"]?.Children().ToList();
                // Progress is not passed on, so verification does not show in the caller's
                // progress bar.
                await VerifyConnection(deviceConfigs, null);
                if (FailedDevices.Any())
                {
                    progress?.Report(new StandardProgress(100, "Loading Failed"));

                    return loadedDevices;
                }

                var tot = deviceConfigs.Count;
                var counter = 1.0;

                progress?.Report(new StandardProgress(0, "Connecting Devices"));

                // Entries are sorted by the numeric value of their HardwareDeviceType, so the
                // enum's declaration order decides the connection order.
                foreach (var deviceConfig in deviceConfigs.OrderBy(d => (HardwareDeviceType)d["DeviceType"]?.ToObject<string>()?.FromDescription(typeof(HardwareDeviceType))!))
                {
                    if (progress != null)
                        progress.Report(new StandardProgress(Math.Min((int)(counter++ / tot * 100), 99), "Connecting : " + (deviceConfig["DeviceType"]?.ToObject<string>() ?? "device")));

                    if (IsDeviceAlreadyConnected(deviceConfig))
                    {
                        AuditLogger.Info($"Device ({deviceConfig["DeviceType"]?.ToObject<string>() ?? "device"}) already connected. Skipping Connection process");
                        continue;
                    }

                    var devType = SetFactoryFromJson(deviceConfig);
                    var attachedDevices = deviceConfig["AttachedDevices"]?.ToObject<JArray>();
                    // A pump counts as virtual when its whole JSON text contains the
                    // VirtualPressureSensor description anywhere. Such pumps skip SetSubDevices.
                    var virtualPressureSensor = devType == HardwareDeviceType.Pump && deviceConfig.ToString().Contains(HardwareDeviceType.VirtualPressureSensor.Description());

                    //Write config(s)            
                    if (!virtualPressureSensor && attachedDevices != null && !_factory.SetSubDevices(attachedDevices))
                        FailedDevices.Add(new Tuple<JToken, string>(deviceConfig, "Failed to set sub devices"));
                    // This is looked up even after a failure has been recorded, because the
                    // LabJack branch and ConnectFromFactory both use it.
                    var dbDevice = await GetDatabaseDevice(deviceConfig["ConfiguredProperties"]?.ToObject<JArray>());

                    // Special case for labjack return unsorted after factory load
                    if (!FailedDevices.Any() && devType == HardwareDeviceType.LabJack)
                    {
                        // The LabJack list is refreshed before matching, and the host is found by
                        // the serial number of the LabJack's database record.
                        LabJackConnector.RefreshLabJacks();
                        var labjack = LabJackConnector.ConnectedLabJacks.FirstOrDefault(x => x.SerialNumber == dbDevice.SerialNumber);
                        if (labjack == null)
                        {
                            FailedDevices.Add(new Tuple<JToken, string>(deviceConfig, "Failed to find LabJack Host"));
                            // Skipping here also skips the hosted devices and ConnectFromFactory
                            // for this entry.
                            continue;
                        }

                        var hostedDevices = deviceConfig["HostedDevices"]?.ToObject<JArray>();

                        // A LabJack entry without HostedDevices makes this null and throws, which
                        // the outer catch reports as a whole-load failure.
                        foreach (var hostedDeviceConfig in hostedDevices)
                        {
                            // Since labjack sub devices are not in the ConnectedDevices lists we need to connect before generating the load list
                            var hostedDbDevice = await GetDatabaseDevice(hostedDeviceConfig["ConfiguredProperties"]?.ToObject<JArray>());


                            // Each value comes from the first ConfiguredProperties entry that has
                            // that key, and is empty when none has it.
                            var hostedAnalogPort = hostedDeviceConfig["ConfiguredProperties"]?.FirstOrDefault(x => x["LabJackAnalogPort"] != null)?["LabJackAnalogPort"].ToString() ?? "";
                            var hostedAnalogPortReference = hostedDeviceConfig["ConfiguredProperties"]?.FirstOrDefault(x => x["LabJackAnalogPortReference"] != null)?["LabJackAnalogPortReference"].ToString() ?? "";
                            var relayPinAddress = hostedDeviceConfig["ConfiguredProperties"]?.FirstOrDefault(x => x["PinAddress"] != null)?["PinAddress"].ToString() ?? "";

                            // A hosted device needs both analog ports or a relay pin. For example,
                            // a port with no reference and no pin fails, while a relay pin alone
                            // passes.
                            if ((string.IsNullOrEmpty(hostedAnalogPort) || string.IsNullOrEmpty(hostedAnalogPortReference)) && string.IsNullOrEmpty(relayPinAddress))
                            {
                                FailedDevices.Add(new Tuple<JToken, string>(hostedDeviceConfig, "Failed to connect LabJack Sub Devices, missing AnalogPort or Reference Port"));
                                continue;
                            }

                            if (string.IsNullOrEmpty(hostedAnalogPort) && string.IsNullOrEmpty(hostedAnalogPortReference) && string.IsNullOrEmpty(relayPinAddress))
                            {
                                FailedDevices.Add(new Tuple<JToken, string>(hostedDeviceConfig, "Failed to connect LabJack Sub Devices, missing Relay Pin Address"));
                                continue;
                            }

                            // Switches _factory to the hosted device's factory and loads its
                            // configuration. The LabJack-specific fields below are then set on
                            // that singleton before the connect call reads them.
                            var hostedDevice = SetFactoryFromJson(hostedDeviceConfig);


                            if (hostedDevice == HardwareDeviceType.PressureSensor)
                            {
                                PressureSensorFactory.Instance.LabJackSerial = labjack.SerialNumber;
                                PressureSensorFactory.Instance.LabJackAINDiff = (hostedAnalogPort, hostedAnalogPortReference);
                                await HardwareAbstraction.Instance.ConnectPressureSensor(hostedDbDevice);
                            }
                            else if (hostedDevice == HardwareDeviceType.ConDiValve)
                            {
                                ValveFactory.Instance.LabJackSerial = labjack.SerialNumber;
                                // The pin text is turned into a RelayOut through its description.
                                ValveFactory.Instance.RelayPinAddress = (RelayOut?)relayPinAddress.FromDescription(typeof(RelayOut));
                                ValveFactory.Instance.IsValveReverseActing = hostedDeviceConfig["ConfiguredProperties"]?.FirstOrDefault(x => x["IsReverseActing"] != null)?["IsReverseActing"].ToObject<bool>() ?? false;
                                await HardwareAbstraction.Instance.ConnectValve(dbDevice);
                            }
                        }
                        // The hosted entries replaced _factory, so this points it back at the
                        // LabJack's factory with the LabJack's configuration. The following
                        // continue keeps ConnectFromFactory from running for the LabJack itself.
                        SetFactoryFromJson(deviceConfig);
                        continue;
                    }

                    var somethingFailed = FailedDevices.Any();
                    // Once any failure exists, later devices are not connected and are each
                    // recorded as "Failed to connect device". For example, if the second of three
                    // fails, the third is listed too.
                    var connectResult = !somethingFailed && await ConnectFromFactory(devType, dbDevice); //Actually connect devices of this type

                    if (connectResult)
                        AuditLogger.Info("Successfully attempted reconnect of Device" + devType.Description());
                    else
                        FailedDevices.Add(new Tuple<JToken, string>(deviceConfig, $"Failed to connect device"));
                }
                // Only the factory left in _factory by the last processed entry is cleaned here.
                _factory?.CleanFactory();

                if (FailedDevices.Any())
                {
                    progress?.Report(new StandardProgress(100, "Loading Failed"));

                    return loadedDevices;
                }

                progress?.Report(new StandardProgress(100, "Loading Successful"));
                return loadedDevices;
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Failed to load entire device configuration", e);
                progress?.Report(new StandardProgress(100, "Loading Failed"));
                // An empty JObject has no values, so GetFailedDevicesMessage prints it as the
                // general failure line instead of looking up an id.
                FailedDevices.Add(new Tuple<JToken, string>(new JObject(), $"Failed to load entire device configuration: {e.Message}"));
                return loadedDevices;
            }
        }

        /// <summary>
        /// Returns true for every type with a case once its connect call finishes, so a failed
        /// connection shows up only as an exception. Types without a case, such as Autostage and
        /// LabJack, return false.
        /// </summary>
        public static async Task<bool> ConnectFromFactory(HardwareDeviceType deviceType, Device dbDevice)
        {
            switch (deviceType)
            {
                case HardwareDeviceType.PressureSensor:
                    await HardwareAbstraction.Instance.ConnectPressureSensor(dbDevice);
                    return true;
                case HardwareDeviceType.VirtualPressureSensor:
                    await HardwareAbstraction.Instance.CreateVirtualPressureSensor(dbDevice);
                    return true;
                case HardwareDeviceType.Pump:
                    await HardwareAbstraction.Instance.ConnectPump(dbDevice);
                    return true;
                case HardwareDeviceType.SyringeTemperatureController:
                case HardwareDeviceType.ChannelTemperatureController:
                case HardwareDeviceType.SyringeTemperatureJacketController:
                    await HardwareAbstraction.Instance.ConnectTemperatureController(dbDevice);
                    return true;
                case HardwareDeviceType.Camera:
                    // The serial number comes from the camera factory state that
                    // SetFactoryFromJson filled for this entry.
                    await HardwareAbstraction.Instance.ConnectCamera(CameraFactory.Instance.NewSerialNumber, dbDevice);
                    return true;
                case HardwareDeviceType.SharpValve:
                case HardwareDeviceType.ConDiValve:
                    await HardwareAbstraction.Instance.ConnectValve(dbDevice);
                    return true;
                case HardwareDeviceType.DensityViscositySensor:
                    await HardwareAbstraction.Instance.ConnectDensityViscositySensor(dbDevice);
                    return true;
                case HardwareDeviceType.LightSource:
                    await HardwareAbstraction.Instance.ConnectLightSource(LightSourceFactory.Instance.NewCOM, LightSourceFactory.Instance.NewBaud, dbDevice);
                    return true;
                case HardwareDeviceType.Microscope:
                    await HardwareAbstraction.Instance.ConnectMicroscope(MicroscopeFactory.Instance.NewCOM, MicroscopeFactory.Instance.NewBaud, dbDevice);
                    return true;
                case HardwareDeviceType.UnknownDevice:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns an empty string when nothing failed, so callers can test for emptiness.
        /// Otherwise it gives one line per failure in the form "(Id - 7) Nickname : reason",
        /// printing "null" for a missing id or nickname.
        /// </summary>
        public static string GetFailedDevicesMessage()
        {
            var message = "";

            if (!FailedDevices.Any())
                return "";

            message = "Following Devices failed to reconnect:\n";

            foreach (var failedDevice in FailedDevices)
            {
                if (failedDevice?.Item1 == null || !failedDevice.Item1.HasValues)
                {
                    message += "There was a major problem and Connection attempt exited\n";
                }
                else
                {
                    var nickname = failedDevice.Item1["ConfiguredProperties"].FirstOrDefault(c => c["Nickname"] != null)?["Nickname"]?.ToString() ?? "null";
                    var id = failedDevice.Item1["ConfiguredProperties"].FirstOrDefault(c => c["DeviceId"] != null)?["DeviceId"]?.ToString() ?? "null";
                    // Nicknames longer than 20 characters are cut to their first 20 followed by
                    // "...", so a 25-character name prints as 23 characters.
                    nickname = nickname.Length > 20 ? nickname.Substring(0, 20) + "..." : nickname;

                    message += $"(Id - {id}) {nickname} : {failedDevice.Item2}\n";
                }
            }
            return message;
        }
    }
}
