/*
 * Defines shared string keys for logging parameters (logger category, Influx log type, log level,
 * event id, Influx message and its items) and two ready-made EventId values for callers to reuse.
 */
using Microsoft.Extensions.Logging;

namespace CalsaLin
{
    public static class LogSettings
    {
        public const string LOGGER_CATEGORY_PARAM = "loggerCategory";
        public const string INFLUX_LOG_TYPE_PARAM = "logToInflux";

        public const string LOG_LEVEL_PARAM = "logLevel";

        public const string EVENT_ID_PARAM = "eventId";

        public const string INFLUX_MSG_PARAM = "influxMessage";

        public const string INFLUX_MSG_ITEMS_PARAM = "influxParams";

        /// <summary>
        /// Id 999 is paired with the name "Default"; SystemBackground below uses id 1000.
        /// </summary>
        public static readonly EventId Default = new EventId(999, "Default");

        public static readonly EventId SystemBackground = new EventId(1000, "SystemBackground");
    }
}
