/*
 * Holds constant names for device configuration: where the JSON configuration file lives, and the
 * labels for device types, configured properties, attached and hosted devices, connected devices,
 * autostage and advanced settings.
 */
namespace CalsaLin
{
    public class DeviceConfigSettings
    {
        // Device Configuration & DataLog
        public const string DEVICE_CONFIG_FOLDER_PATH = @"C:\Evlelio\config\";
        public const string DEVICE_CONFIG_FILE_NAME = @"AutobenchDeviceConfig.json";
        /// <summary>
        /// This is joined at compile time, so it always equals the folder followed by the file name
        /// above.
        /// </summary>
        public const string DEVICE_CONFIG_FILE_FULL_PATH = DEVICE_CONFIG_FOLDER_PATH + DEVICE_CONFIG_FILE_NAME;
        public const string DEVICE_ENUM_TYPE_CONFIG_LABEL = "DeviceEnumType";
        public const string DEVICE_TYPE_CONFIG_LABEL = "DeviceType";        
        public const string DEVICE_CONFIGURED_PROPERTIES_LABEL = "ConfiguredProperties";
        public const string DEVICE_CONFIGURED_SUBDEVICES_LABEL = "AttachedDevices";
        public const string DEVICE_CONFIGURED_HOSTED_DEVICES_LABEL = "HostedDevices";
        public const string CONFIG_CONNECTED_STRING = "ConnectedDevices";
        public const string CONFIG_AUTOSTAGE_STRING = "AutostageConfigurations";
        public const string CONFIG_ADVANCED_STRING = "AdvancedSettings";
    }
}
