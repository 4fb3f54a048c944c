using Newtonsoft.Json.Linq;

namespace CalsaLin
{
    /// <summary>
    /// Reads the bench settings file, a JSON object beside the device configuration, e.g.
    /// { "LicenseKey": "…", "TenantId": 1 }. A missing or unreadable file reads as no settings.
    /// </summary>
    public static class SettingsJsonReader
    {
        public static string SettingsFile { get; set; } = DeviceConfigSettings.DEVICE_CONFIG_FOLDER_PATH + "AutobenchSettings.json";

        public static JObject Read()
        {
            try
            {
                return File.Exists(SettingsFile) ? JObject.Parse(File.ReadAllText(SettingsFile)) : new JObject();
            }
            catch (Exception ex)
            {
                GeneralServices.ErrorLogger.Error($"Bench settings file {SettingsFile} could not be read", ex, "SYSTEM");
                return new JObject();
            }
        }

        public static string LicenseKey => (string)Read()["LicenseKey"];

        /// <summary>
        /// The tenant the bench belongs to; 0 when the settings name none.
        /// </summary>
        public static int TenantId => (int?)Read()["TenantId"] ?? 0;

        /// <summary>
        /// Autobench's licence check at start: a key is set and the maker's licence service
        /// accepts it for this machine.
        /// </summary>
        public static bool IsSetUp
        {
            get
            {
                var key = LicenseKey;
                return !string.IsNullOrWhiteSpace(key) && LicenceService.ValidateKey(key, Environment.MachineName);
            }
        }
    }
}
