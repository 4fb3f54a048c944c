namespace GeneralServices;

/// <summary>
/// Handles generic errors by printing them to output and passing them on to the error log handler
/// </summary>
public class ErrorLogger
{
    /// <summary>
    /// Each method prints if the severity is within ErrorDisplaySeverity, then raises OnLogError on
    /// a background task. Emergency always includes the stack trace.
    /// </summary>
    public static void Warning(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        SystemLogger.Instance.LogWarningError(message, error, errorCategory, includeTrace);
    }

    public static void Error(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        SystemLogger.Instance.LogErrorError(message, error, errorCategory, includeTrace);
    }

    public static void Critical(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        SystemLogger.Instance.LogCriticalError(message, error, errorCategory, includeTrace);
    }

    public static void Emergency(string message, Exception error, string errorCategory)
    {
        SystemLogger.Instance.LogEmergencyError(message, error, errorCategory);
    }

    /// <summary>
    /// Functions that print errors without passing them on to the error log handler
    /// </summary>
    public static class PrintOnly
    {
        /// <summary>
        /// The PrintOnly variants never raise OnLogError, so handlers never see these errors and
        /// the exception may be null.
        /// </summary>
        public static void Warning(string message, Exception error = null, bool includeTrace = true)
        {
            SystemLogger.Instance.PrintError(LoggingSeverity.Warning, message, error, includeTrace);
        }

        public static void Error(string message, Exception error = null, bool includeTrace = true)
        {
            SystemLogger.Instance.PrintError(LoggingSeverity.Error, message, error, includeTrace);
        }

        public static void Critical(string message, Exception error = null, bool includeTrace = true)
        {
            SystemLogger.Instance.PrintError(LoggingSeverity.Critical, message, error, includeTrace);
        }

        public static void Emergency(string message, Exception error = null)
        {
            SystemLogger.Instance.PrintError(LoggingSeverity.Emergency, message, error);
        }
    }
}
