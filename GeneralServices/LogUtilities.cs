/*
 * Defines the shared vocabulary for logging and imaging: a severity scale whose alternate names
 * fold onto eight core levels, each carrying a short lowercase text label; fixed category strings
 * for tagging log entries; and fixed numeric codes for image pixel formats. Nothing here holds
 * state or runs logic, so callers depend only on the names, numbers and strings staying stable.
 */
using System.ComponentModel;

namespace GeneralServices
{
    /// <summary>
    /// Numbers rise as severity falls, from Emergency at 1 to Trace at 8, so a test for "at least
    /// as severe as X" is value &lt;= X.
    /// </summary>
    public enum LoggingSeverity
    {
        /// <summary>
        /// The Description text is a short label kept apart from the member name, and each alias
        /// below repeats the label of the level it maps to.
        /// </summary>
        [Description("emerg")]
        Emergency = 1,
        [Description("crit")]
        Critical,
        [Description("err")]
        Error,
        [Description("warn")]
        Warning,
        [Description("notice")]
        Notice,
        [Description("info")]
        Information,
        [Description("debug")]
        Debug,
        [Description("trace")]
        Trace,
        // Other names the callers use for the same severities.
        [Description("info")]
        Info = Information,
        /// <summary>
        /// Aliases share their target's number, so Info, INFO and Information are the same value at
        /// run time; ToString on such a value may return any of the names with that number.
        /// </summary>
        [Description("info")]
        INFO = Information,
        [Description("info")]
        INFORMATION = Information,
        [Description("info")]
        Informational = Information,
        [Description("debug")]
        DEBUG = Debug,
        [Description("notice")]
        Medium = Notice,
        [Description("notice")]
        Advisory = Notice,
        [Description("notice")]
        Audit = Notice,
        [Description("notice")]
        Connection = Notice,
        [Description("debug")]
        Low = Debug,
        [Description("debug")]
        Extended = Debug,
        [Description("trace")]
        Verbose = Trace,
        [Description("trace")]
        A_LOT = Trace,
        [Description("trace")]
        All = Trace
    }

    public static class LogCategories
    {
        public const string GENERAL = "GENERAL";
        /// <summary>
        /// SYS_CMD and SYSTEM hold the same string, so entries tagged with either cannot be told
        /// apart.
        /// </summary>
        public const string SYS_CMD = "SYSTEM";
        public const string PUMP = "PUMP";
        public const string PRESSURE_SENSOR = "PRESSURE_SENSOR";
        public const string TEMP_CTRL = "TEMPERATURE";
        public const string DENS_VISC = "DENSITY_VISCOSITY";
        public const string CAMERA = "CAMERA";
        public const string VALVE = "VALVE";
        public const string LIGHT = "LIGHT";
        public const string MICROSCOPE = "MICROSCOPE";
        public const string HARDWARE = "HARDWARE";
        public const string NETWORK = "NETWORK";
        public const string API = "API";
        public const string CACHE = "CACHE";
        public const string DATABASE = "DATABASE";
        public const string UI = "UI";
        public const string SYSTEM = "SYSTEM";
        public const string LOGGING = "LOGGING";
        public const string RECIPE = "RECIPE";
        public const string IMAGE_FILES = "IMAGE_FILES";
        public const string SESSION = "SESSION";
        public const string AUTH = "AUTH";
        public const string USER_ACTION = "USER_ACTION";
        public const string PROJECT = "PROJECT";
        public const string TEST = "TEST";
        public const string SAMPLE = "SAMPLE";
        public const string SYNC = "SYNC";
        public const string CONFIG = "CONFIG";
        public const string PERFORMANCE = "PERFORMANCE";
        public const string DEPRECATED = "DEPRECATED";
        /// <summary>
        /// These three hold lower camel case strings, unlike the upper case category names above.
        /// </summary>
        public const string ERROR_TYPE = "errorType";
        public const string ERROR_CATEGORY = "errorCategory";
        public const string ERROR_LOCATION = "errorLocation";
    }

    // Photolumenessence Enumeration Values
    public enum PL_IMAGE_FORMATS
    {
        /// <summary>
        /// Every value is set explicitly, so reordering or inserting members does not change any
        /// existing number.
        /// </summary>
        PL_IMAGE_FORMAT_MONO16 = 0,
        PL_IMAGE_FORMAT_BAYER16 = 1,
        PL_IMAGE_FORMAT_MONO8 = 2,
        PL_IMAGE_FORMAT_BAYER8 = 3,
        PL_IMAGE_FORMAT_MONO24 = 4,
        PL_IMAGE_FORMAT_BAYER24 = 5,
        PL_IMAGE_FORMAT_RGB24 = 6,
        PL_IMAGE_FORMAT_RGB48 = 7,
        PL_IMAGE_FORMAT_RGB72 = 8,
        PL_IMAGE_FORMAT_MONO32 = 9,
        PL_IMAGE_FORMAT_BAYER32 = 10,
        PL_IMAGE_FORMAT_RGB96 = 11,
        PL_IMAGE_FORMAT_IEEE754SINGLEBITEWISE = 12,
    }


}
