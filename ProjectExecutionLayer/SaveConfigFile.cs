/*
 * Builds a JSON snapshot of the connected devices, autostage setups and advanced settings, and
 * writes it to the path held by LoadConfigFile.ConfigFile. SaveCurrentConfiguration drives the
 * process. It first asks GenerateDeviceConfiguration for the device array, which rejects the whole
 * save if any device has a null or negative id. Each device is then serialized by
 * SerializeConfigDeviceToJson, which uses reflection over the ConfigurableDevice and
 * ConfigurableProperty attributes and recurses into devices hosted by an IHostDevice. Failures are
 * logged, and the result is false instead of an exception.
 */
using GeneralServices;
using HardwareAbstractionLayer;
using HardwareInterfaces;
using LoggingClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;


namespace CalsaLin
{
    public class SaveConfigFile
    {
        /// <summary>
        /// Top-level key that holds the application version. It is added before every other
        /// section.
        /// </summary>
        public const string CONFIG_VERSION_LABEL = "CreatedForVersion";
        public static async Task<bool> SaveCurrentConfiguration()
        {
            try
            {
                AuditLogger.Info("Saving Device Configuration...", "GENERAL");
                var fullConfig = new JObject();
                var deviceConfig = await GenerateDeviceConfiguration();
                // A null result means an invalid device id was found, so the method returns before
                // File.WriteAllText and the file on disk is left as it was.
                if (deviceConfig == null) return false;
                fullConfig.Add(CONFIG_VERSION_LABEL, LoggingControl.Version);
                if (deviceConfig != null)
                {
                    fullConfig.Add("ConnectedDevices", deviceConfig);
                }

                // If autostage serialization fails, it is logged inside the helper and the save
                // continues without the AutostageConfigurations section.
                var stagingConfig = GenerateAutostageConfiguraion(ProjectExecution.Instance.AvailableAutostageSetups);
                if (stagingConfig != null)
                {
                    fullConfig.Add("AutostageConfigurations", stagingConfig);
                }
                if (ProjectExecution.Instance.AdvancedSettings != null)
                    fullConfig.Add("AdvancedSettings", JObject.FromObject(ProjectExecution.Instance.AdvancedSettings));

                // Replaces the whole file with the indented JSON produced by JObject.ToString.
                File.WriteAllText(LoadConfigFile.ConfigFile, fullConfig.ToString());
                AuditLogger.Info("Succesfully saved Device Configuration!", "GENERAL");
                return true;
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Failed to save device configuration", e, "SYSTEM", true);
                return false;
            }
        }

        private static async Task<JArray?> GenerateDeviceConfiguration()
        {
            // get all of the IDeviceBase devices
            var devices = HardwareAbstractionLayer.DeviceCollectionHelper.GetAllConnectedDevices();
            // if any device doesn't have a deviceid, we fail the save
            if(devices.Any(d => d.DeviceId == null || d.DeviceId < 0))
            {
                // Each bad device is listed as (type:nickname:id); a null id interpolates as
                // empty, so a device "Pump" named "Main" appears as (Pump:Main:).
                var erroredDevices = devices.Where(d => d.DeviceId == null || d.DeviceId < 0).Select(d => $"({d.DeviceType}:{d.Nickname}:{d.DeviceId})");
                GeneralServices.ErrorLogger.Error("Failed to save device configuration, a device Id is not valid:[" + String.Join(',', erroredDevices) + "]", null, "SYSTEM", true);
                // Returning null makes the caller abort the save without writing the file.
                return null;
            }
            // for each device, call its serialization function
            JArray deviceJson = new JArray();

            foreach (var device in devices)
            {

                var devJson = await SerializeConfigDeviceToJson(device);
                // Devices whose type lacks ConfigurableDeviceAttribute come back null and are
                // silently left out of the array.
                if (devJson == null) continue;

                deviceJson.Add(devJson);
            }
            return deviceJson;
        }

        private static JArray? GenerateAutostageConfiguraion(ObservableCollection<AutostageSetup> setups)
        {
            try
            {

                // Round-tripping through a string produces a JArray. A null collection serializes
                // to "null", which JArray.Parse rejects, so that case ends in the catch.
                var setupsStr = JsonConvert.SerializeObject(setups);
                return JArray.Parse(setupsStr);
            }
            catch(Exception e)
            {
                ErrorLogger.Error("Failed to save autostage configuration for config file", e, "SYSTEM", true);
                return null;
            }
        }

        public static async Task<JObject?> SerializeConfigDeviceToJson(IDeviceBase deviceBase)
        {
            // check and make sure the device is actually one that can be serialized
            var attr = deviceBase.GetType().GetCustomAttribute(typeof(ConfigurableDeviceAttribute));
            var configDev = attr as ConfigurableDeviceAttribute;
            // Only types marked with ConfigurableDeviceAttribute are serialized; all others yield
            // null.
            if (configDev == null) return null;

            var devType = deviceBase.GetType();

            // Only public instance properties carrying ConfigurablePropertyAttribute, including an
            // inherited attribute, are written.
            var props = devType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.IsDefined(typeof(ConfigurablePropertyAttribute), inherit: true)).ToList();

            JArray jsonProps = new JArray();
            JArray jsonSubDevices = new JArray();
            JArray jsonHostedDevices = new JArray();

            // need to get the devices from the host device
            if (deviceBase is IHostDevice hostDevice)
            {
                // Hosted devices are nested as full device objects by recursion, unlike attached
                // devices, which are stored only by id.
                var devices = hostDevice.GetDevices();
                foreach (var dev in devices)
                    jsonHostedDevices.Add(await SerializeConfigDeviceToJson(dev));
            }

            foreach (var prop in props)
            {
                var val = prop.GetValue(deviceBase);
                // Skips null values and values whose ToString is empty, such as an empty string.
                if (string.IsNullOrEmpty(val?.ToString())) continue;

                if (val is IDeviceBase valDev)
                {
                    // A device-valued property is stored as a reference by its id, for example
                    // {"Motor": 3}, rather than serialized again.
                    jsonSubDevices.Add(new JObject(new JProperty(prop.Name, valDev.DeviceId)));
                }
                else
                {
                    var property = prop.GetValue(deviceBase);
                    // A raw dictionary cannot be wrapped as a plain JSON value, so it is converted
                    // to a token first; other values go into the JProperty directly.
                    if (property is IDictionary)
                        jsonProps.Add(new JObject(new JProperty(prop.Name, JToken.FromObject(property))));
                    else
                        jsonProps.Add(new JObject(new JProperty(prop.Name, property)));
                }
            }

            // DeviceType and ConfiguredProperties are always present; the two device arrays are
            // added only when non-empty.
            var devConfig = new JObject {
                { "DeviceType", deviceBase.DeviceType },
                { "ConfiguredProperties", jsonProps },
            };
            if (jsonSubDevices.Count > 0)
                devConfig.Add("AttachedDevices", jsonSubDevices);
            if(jsonHostedDevices.Count > 0)
                devConfig.Add("HostedDevices", jsonHostedDevices);
            return devConfig;
        }
    }
}
