/*
 * Sends error messages through the SystemLogger singleton. It prints each one when its severity is
 * within the error display severity, and passes it to the OnLogError handler on a background task.
 * Warning, Error and Critical can also show the message to the user afterwards. Emergency has no
 * message box or stack trace option, and the PrintOnly variants only print.
 */
namespace GeneralServices;

/// <summary>
/// Handles generic errors by printing them to output and passing them on to the error log handler
/// </summary>
public class ErrorLogger
{
    /// <summary>
    /// The message box comes after logging, so the message is already printed and queued for the
    /// handler before any box appears; the category becomes the box title.
    /// </summary>
    public static void Warning(string message, Exception exception = null, string category = LogCategories.GENERAL, bool includeTrace = true, bool showMsgBox = false)
    {
        SystemLogger.Instance.LogWarningError(message, exception, category, includeTrace);
        if (showMsgBox) ShowMessageBox(message, category);
    }

    public static void Error(string message, Exception exception = null, string category = LogCategories.GENERAL, bool includeTrace = true, bool showMsgBox = false)
    {
        SystemLogger.Instance.LogErrorError(message, exception, category, includeTrace);
        if (showMsgBox) ShowMessageBox(message, category);
    }

    public static void Critical(string message, Exception exception = null, string category = LogCategories.GENERAL, bool includeTrace = true, bool showMsgBox = false)
    {
        SystemLogger.Instance.LogCriticalError(message, exception, category, includeTrace);
        if (showMsgBox) ShowMessageBox(message, category);
    }

    /// <summary>
    /// LogEmergencyError calls PrintError without an includeTrace argument, so its default of
    /// adding the stack trace applies.
    /// </summary>
    public static void Emergency(string message, Exception exception = null, string category = LogCategories.GENERAL)
    {
        SystemLogger.Instance.LogEmergencyError(message, exception, category);
    }

    /// <summary>
    /// Shows the message to the user on the UI thread, when a WPF application is running.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowMessageBox(string message, string category)
    {
        // BeginInvoke queues the box and returns at once, so callers on any thread do not wait for
        // the user; with no running Application nothing is shown.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            System.Windows.MessageBox.Show(message, category, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error));
    }

    /// <summary>
    /// Functions that print errors without passing them on to the error log handler
    /// </summary>
    public static class PrintOnly
    {
        /// <summary>
        /// These never reach OnLogError, so console output is all that results.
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
