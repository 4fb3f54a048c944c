namespace GeneralServices;

/// <summary>
/// Logger for audit messages, printing them and passing them on to the audit log handler
/// </summary>
public class AuditLogger
{
    /// <summary>
    /// Lowest Severity - Typically very low level debug functions like pixel grey values, pos x,y etc
    /// </summary>
    /// <param name="message"></param>
    /// <param name="category"></param>
    public static void Trace(string message, string category = "GENERAL")
    {
        // The category is passed on as the audit type. Trace adds a dash prefix on the console,
        // but handlers receive the bare message.
        SystemLogger.Instance.LogTraceAudit(message, category);
    }

    public static void Debug(string message, string category = "GENERAL")
    {
        SystemLogger.Instance.LogDebugAudit(message, category);
    }

    public static void Info(string message, string category = "GENERAL")
    {
        SystemLogger.Instance.LogInfoAudit(message, category);
    }

    public static void Notice(string message, string category = "GENERAL")
    {
        SystemLogger.Instance.LogNoticeAudit(message, category);
    }

    public static void Warning(string message, string category = "GENERAL")
    {
        SystemLogger.Instance.LogWarningAudit(message, category);
    }

    /// <summary>
    /// Functions that print messages without saving or logging them anywhere (mostly used for quick logging in specific scenarios for example testing or versus specific hardware, etc)
    /// </summary>
    public static class PrintOnly
    {
        /// <summary>
        /// None of these variants raise OnLogAudit. Output still depends on AuditDisplaySeverity.
        /// </summary>
        public static void Trace(string message)
        {
            SystemLogger.Instance.PrintAudit(LoggingSeverity.Trace, "------" + message);
        }
        public static void Debug(string message)
        {
            SystemLogger.Instance.PrintAudit(LoggingSeverity.Debug, message);
        }
        public static void Info(string message)
        {
            SystemLogger.Instance.PrintAudit(LoggingSeverity.Information, message);
        }
        public static void Notice(string message)
        {
            SystemLogger.Instance.PrintAudit(LoggingSeverity.Notice, message);
        }
        public static void Warning(string message)
        {
            SystemLogger.Instance.PrintAudit(LoggingSeverity.Warning, message);
        }
    }
}
