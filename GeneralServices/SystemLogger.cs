using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace GeneralServices;

/// <summary>
/// This is the "Root" of the application logging / error handling system. This class prints messages to the console and invokes the
/// audit / error log events.
/// </summary>
public class SystemLogger : NotifiableBase
{
    /// <summary>
    /// Using this const throughout the app (whether logging, messaging, dev options etc) is a pain, so we use this to reference when needed
    /// </summary>
    public const int STACK_TRACE_MAX_LENGTH = 25000;

    /// <summary>
    /// Arguments are message, exception, category and severity description. Both events are raised
    /// on thread-pool threads, so handlers must marshal to the UI themselves.
    /// </summary>
    public static Action<string, Exception, string, string> OnLogError { get; set; }
    public static Action<string, string, string> OnLogAudit { get; set; }

    /// <summary>
    /// A message prints when its severity compares less than or equal to the matching threshold.
    /// </summary>
    public LoggingSeverity AuditDisplaySeverity { get; private set; } = LoggingSeverity.Debug;
    public LoggingSeverity ErrorDisplaySeverity { get; private set; } = LoggingSeverity.Warning;

    /// <summary>
    /// This holds the currently active running errors, each paired with a check that tells when the error is cleared
    /// </summary>
    private ObservableCollection<KeyValuePair<string, Func<bool>>> _recipeRunningErrorList = [];

    /// <summary>
    /// Lazy creates the single instance once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<SystemLogger> instance
                = new(() => new SystemLogger());

    public static readonly string IllegalLogCharacters = "\n\r\v\"\'\t,;:";

    private System.Threading.Timer RecipeErrorChecker;

    private SystemLogger()
    {
    }

    public static SystemLogger Instance => instance.Value;

    /// <summary>
    /// Handler for first chance exceptions. Currently does nothing.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public static void Universal_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
    {
    }

    /// <summary>
    /// Replaces characters that are not allowed in a log entry with spaces
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public static string SanitizeForLog(string message)
    {
        if (message == null)
        {
            return string.Empty;
        }

        // Invalid file-name characters are escaped for use inside the regex character class.
        string invalidChars = IllegalLogCharacters + Regex.Escape(new string(Path.GetInvalidFileNameChars()));

        try
        {
            // The first alternative turns invalid characters plus trailing dots at the end into
            // one space, so "name..." becomes "name ". The second turns each run of invalid
            // characters into one space, so "a:b\n" becomes "a b ".
            string mirFormat = $"([{invalidChars}]*\\.+$)|([{invalidChars}]+)";
            return Regex.Replace(message, mirFormat, " ");
        }
        catch (Exception err)
        {
            // A regex failure drops the whole message rather than logging it raw.
            Console.WriteLine("Some Logging error: {0}", err);
            return string.Empty;
        }
    }

    /// <summary>
    /// Sets the highest audit severity that will be printed to Output to everything up to and including the provided one. IE input "Information" results in
    /// "Error | Critical | Warning | Information" messages being logged
    /// </summary>
    /// <param name="sev"></param>
    public void SetAuditDisplay(LoggingSeverity sev)
    {
        AuditDisplaySeverity = sev;
    }

    /// <summary>
    /// Sets the highest error severity that will be printed to Output to everything up to and including the provided one. IE input "Information" results in
    /// "Error | Critical | Warning | Information" messages being logged
    /// </summary>
    /// <param name="sev"></param>
    public void SetErrorDisplay(LoggingSeverity sev)
    {
        ErrorDisplaySeverity = sev;
    }

    /// <summary>
    /// Prints an audit message to the console if its severity is within the audit display severity
    /// </summary>
    /// <param name="severity"></param>
    /// <param name="message"></param>
    internal void PrintAudit(LoggingSeverity severity, string message)
    {
        try
        {
            if (AuditDisplaySeverity >= severity)
            {
                WriteMessage(message, severity);
            }
        }
        catch (Exception err)
        {
            Console.WriteLine($"PrintAudit: \n{err}");
        }
    }

    /// <summary>
    /// Builds a message from the message and the error (exception), optionally including the stack trace, and prints it
    /// if its severity is within the error display severity
    /// </summary>
    /// <param name="severity"></param>
    /// <param name="message"></param>
    /// <param name="ex"></param>
    /// <param name="includeStackTrace"></param>
    internal void PrintError(LoggingSeverity severity, string message, Exception ex, bool includeStackTrace = true)
    {
        try
        {
            string newErrorMessage = message;
            string stackTrace = ex?.TrimStackTrace();
            if (ex?.InnerException != null)
            {
                newErrorMessage += " : " + ex?.Message + " | " + ex?.InnerException?.Message;
            }
            else if (ex != null)
            {
                newErrorMessage += " : " + ex?.Message;
            }

            // A trace under STACK_TRACE_MAX_LENGTH is appended whole. Longer ones are cut to that
            // many characters and end with "...".
            if (includeStackTrace && stackTrace != null && stackTrace?.Length < STACK_TRACE_MAX_LENGTH)
            {
                newErrorMessage += "\n " + stackTrace;
            }
            else if (includeStackTrace && ex != null && ex.StackTrace != null)
            {
                newErrorMessage += string.Concat(("\n " + stackTrace).AsSpan(0, STACK_TRACE_MAX_LENGTH), "...");
            }

            // The message is built even when the severity is too low to print.
            if (ErrorDisplaySeverity >= severity)
            {
                WriteMessage(newErrorMessage, severity);
            }
        }
        catch (Exception err)
        {
            Console.WriteLine($"Errors in the logger, PrintError: \n{err}");
        }
    }

    private static string lastMessage = string.Empty;
    private static int repeatCount = 1;

    /// <summary>
    /// An identical consecutive message rewrites the current console line with a repeat count
    /// instead of starting a new line. Red prints as SEVCOL12.
    /// </summary>
    private static void WriteMessage(string message, LoggingSeverity severity)
    {
        if (message == lastMessage)
        {
            repeatCount++;
        }
        else
        {
            repeatCount = 1;
        }

        lastMessage = message;

        var severityColor = severity.GetConsoleColor();

        if (repeatCount > 1)
        {
            // The 7-wide label, 2-wide count and "x" total 10 characters, so the colon lines up
            // with first-time lines.
            Console.Write($"\rSEVCOL{(int)severityColor:D2} {EnumHelper.Description(severity),-7}{repeatCount,2}x: {message}");
            return;
        }

        Console.Write($"\nSEVCOL{(int)severityColor:D2} {EnumHelper.Description(severity),-10}: {message}");
    }

    private static void LogAudit(LoggingSeverity severity, string message, string auditType = "GENERAL")
    {
        // Fire-and-forget, so the order of handler calls across messages is not guaranteed. A
        // handler exception is printed and never reaches the caller.
        Task.Run(() =>
        {
            try
            {
                OnLogAudit?.Invoke(message, auditType, EnumHelper.Description(severity));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error in SystemLogger.LogAudit: " + ex.Message);
            }
        });
    }

    private static void LogError(LoggingSeverity severity, string message, Exception error, string errorCategory)
    {
        Task.Run(() =>
        {
            try
            {
                OnLogError?.Invoke(message, error, errorCategory, EnumHelper.Description(severity));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error in SystemLogger.LogError:\n" + ex.ToString());
            }
        });
    }

    /// <summary>
    /// Uses the GENERAL category.
    /// </summary>
    public static void AuditDebug(string message)
    {
        Instance.LogDebugAudit(message);
    }

    public void LogTraceAudit(string message, string category = "GENERAL")
    {
        PrintAudit(LoggingSeverity.Trace, "------" + message);
        LogAudit(LoggingSeverity.Trace, message, category);
    }

    public void LogDebugAudit(string message, string category = "GENERAL")
    {
        PrintAudit(LoggingSeverity.Debug, message);
        LogAudit(LoggingSeverity.Debug, message, category);
    }

    public void LogInfoAudit(string message, string category = "GENERAL")
    {
        PrintAudit(LoggingSeverity.Information, message);
        LogAudit(LoggingSeverity.Information, message, category);
    }

    public void LogNoticeAudit(string message, string category = "GENERAL")
    {
        PrintAudit(LoggingSeverity.Notice, message);
        LogAudit(LoggingSeverity.Notice, message, category);
    }

    public void LogWarningAudit(string message, string category = "GENERAL")
    {
        PrintAudit(LoggingSeverity.Warning, message);
        LogAudit(LoggingSeverity.Warning, message, category);
    }

    public void LogWarningError(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        PrintError(LoggingSeverity.Warning, message, error, includeTrace);
        LogError(LoggingSeverity.Warning, message, error, errorCategory);
    }

    public void LogErrorError(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        PrintError(LoggingSeverity.Error, message, error, includeTrace);
        LogError(LoggingSeverity.Error, message, error, errorCategory);
    }

    public void LogCriticalError(string message, Exception error, string errorCategory, bool includeTrace = true)
    {
        PrintError(LoggingSeverity.Critical, message, error, includeTrace);
        LogError(LoggingSeverity.Critical, message, error, errorCategory);
    }

    public void LogEmergencyError(string message, Exception error, string errorCategory)
    {
        PrintError(LoggingSeverity.Emergency, message, error);
        LogError(LoggingSeverity.Emergency, message, error, errorCategory);
    }

    /// <summary>
    /// Entries whose "location: message" key matches an existing one, ignoring case, are not added
    /// again. The timer starts only when the list is empty: first check after 1 s, then every 2 s.
    /// The add runs on the WPF dispatcher, so Application.Current must exist.
    /// </summary>
    public void AddNewRecipeRunningErrorLog(string location, string message, Func<bool> clearCheck)
    {
        var error = location + ": " + message;

        if (RecipeRunningErrorList.Any(x => string.Equals(x.Key, error, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        if (RecipeRunningErrorList.Count <= 0)
        {
            RecipeErrorChecker = new System.Threading.Timer(
                (e) => { CheckRecipeRunningErrors(); },
                null, 1000, 2000);
        }

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            RecipeRunningErrorList.Add(new KeyValuePair<string, Func<bool>>(location + ": " + message, clearCheck));
        });
    }

    /// <summary>
    /// Runs on a timer thread. Iterating a snapshot lets entries be removed during the loop, and an
    /// entry whose clear check throws stays in the list. The timer is disposed once the list is
    /// empty, and the next add creates a new one.
    /// </summary>
    private void CheckRecipeRunningErrors()
    {
        foreach (var error in RecipeRunningErrorList.ToList())
        {
            try
            {
                if (error.Value.Invoke())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        RecipeRunningErrorList.Remove(error);
                    });
                }
            }
            catch (Exception err)
            {
                LogErrorError("Error in CheckRecipeRunningErrors", err, "SYSTEM");
            }
        }

        if (RecipeRunningErrorList.Count <= 0)
        {
            RecipeErrorChecker?.Dispose();
        }

        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {

            // IsRunningErrorExist is computed, so it needs an explicit notification after
            // removals.
            OnPropertyChanged(nameof(IsRunningErrorExist));
            OnPropertyChanged(nameof(RecipeRunningErrorList));

        });
    }

    public ObservableCollection<KeyValuePair<string, Func<bool>>> RecipeRunningErrorList
    {
        get => _recipeRunningErrorList;
        // Replacing the collection does not notify IsRunningErrorExist.
        set => SetAndNotify(ref _recipeRunningErrorList, value);
    }

    public bool IsRunningErrorExist => RecipeRunningErrorList.Any();
}
