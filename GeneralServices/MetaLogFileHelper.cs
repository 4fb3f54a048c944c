using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace GeneralServices;

public class MetaLogFileHelper
{
    public static void VerifyLogFolder(string? logPath = null)
    {
        logPath ??= SystemHelper.EVENT_VIEWER_LOG_PATH;
        if (!Directory.Exists(logPath))
            Directory.CreateDirectory(logPath);
    }
    
    /// <summary>
    /// Checks the Event log for any crashes of the .Net Core runtime and moves only relevant to Autobench to Json
    /// </summary>
    public static void UpdateJsonAutobenchEvents()
    {
        try
        {
            // Serialises the read-and-write cycle within this process, so two pollers cannot both
            // see the same cutoff.
            lock (SystemHelper.GetEventLogAccessLock())
            {
                List<EventLogEntry> autobenchEvents = [];
                using (var eventLog = new EventLog("Application"))
                {
                    // The cutoff is the UTC stamp in the newest JSON file name, converted to local
                    // time to match TimeGenerated. With no files it is the Unix epoch, so every
                    // matching entry is taken. Using >= means entries at exactly the cutoff are
                    // taken again.
                    var lastEventTime = DateTimeOffset.FromUnixTimeMilliseconds(FindLatestCrashLogFileDate()).LocalDateTime;
                    foreach (EventLogEntry entry in eventLog.Entries)
                    {
                        // Keeps only errors from the ".NET Runtime" or "Application Error" sources
                        // whose message mentions Autobench.
                        if (string.Equals(entry.Source, ".NET Runtime", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(entry.Source, "Application Error", StringComparison.OrdinalIgnoreCase))
                        {
                            if (entry.EntryType == EventLogEntryType.Error &&
                                entry.TimeGenerated >= lastEventTime && entry.Message.Contains("Autobench"))
                            {
                                autobenchEvents.Add(entry);
                            }
                        }
                    }
                }
        
                var jsonList = new JArray();
                // Nothing is written when nothing new is found, so the newest file and therefore
                // the next cutoff stay unchanged.
                if (autobenchEvents.Count <= 0)
                {
                    AuditLogger.Notice("No new Autobench crash events found in Event Viewer");
                    return;
                }

                foreach (var eventLog in autobenchEvents)
                {
                    jsonList.Add(JToken.FromObject(eventLog));
                }

                // Each run writes a new file. Its trailing millisecond stamp, taken at write time
                // rather than from the newest event, becomes the next run's cutoff.
                var evFilePath = GetNewEventViewerFilePath();
                File.WriteAllText(evFilePath, jsonList.ToString());
                AuditLogger.Info(
                    $"Successfully updated {autobenchEvents.Count} Autobench crash event(s). Refer to [{evFilePath}] for more information");
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so callers never see an exception from here.
            ErrorLogger.Error($"Failed to update Autobench crash events", ex);
        }
    }

    /// <summary>
    /// Attempts to find the UTC creation time of the latest crash event file. This file contains all the crash events
    /// produced by the .NET Runtime since the last time Autobench was started
    /// </summary>
    /// <returns>The Unix time in milliseconds of the latest crash event file, or 0 if there is none</returns>
    private static long FindLatestCrashLogFileDate()
    {
        // Throws if the folder does not exist. The caller's catch logs that, and VerifyLogFolder
        // creates the folder.
        var crashLogFiles = Directory
            .EnumerateFiles(SystemHelper.EVENT_VIEWER_LOG_PATH, "*json",
                SearchOption.TopDirectoryOnly);
        long maxUnixTime = 0;

        foreach (var file in crashLogFiles)
        {
            // The part after the last '-' is the UTC Unix milliseconds stamp. Names where that
            // part is not a number are ignored.
            var unixTimeDt = Path.GetFileNameWithoutExtension(file).Split('-').LastOrDefault();

            if (unixTimeDt == null)
                continue;
            
            if (long.TryParse( unixTimeDt, out var unixTime))
            {
                // search for the latest creation time
                if(unixTime > maxUnixTime)
                    maxUnixTime = unixTime;
            }
        }

        return maxUnixTime;
    }

    private static string GetNewEventViewerFilePath()
    {
        var folderPath = SystemHelper.EVENT_VIEWER_LOG_PATH;
        var today = DateTimeOffset.Now;
        var utcTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The local time is only for reading. Underscores keep it free of '-' so that the stamp
        // stays the last '-'-separated part.
        return Path.Combine(folderPath, $"EV-{today:dd_MM_yyyy_HH_mm_ss}-{utcTimestamp}.json");
    }

    private static string GetNewCrashFilePath()
    {
        var folderPath = SystemHelper.CRASH_LOG_PATH;
        var today = DateTimeOffset.Now;
        var utcTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return Path.Combine(folderPath, $"CRASH-{today:dd_MM_yyyy_HH_mm_ss}-{utcTimestamp}.json");
    }

    /// <summary>
    /// Parse an event log into a easily readable string for the console
    /// </summary>
    private static string ParseEventLogEntry(EventLogEntry entry)
    {
        var eventLogText = new StringBuilder();
        eventLogText.AppendLine($"Source: {entry.Source}");
        eventLogText.AppendLine($"Type: {entry.EntryType}");
        eventLogText.AppendLine($"Time: {entry.TimeGenerated}");
        eventLogText.AppendLine($"Message: {entry.Message}");
        return eventLogText.ToString();
    }

    /// <summary>
    /// Write a list of event logs to the console for debugging purposes
    /// </summary>
    public static void WriteEventLogsToConsole(List<EventLogEntry> eventLogs)
    {
        foreach (var log in eventLogs)
        {
            ErrorLogger.Warning(ParseEventLogEntry(log));
        }
    }

    /// <summary>
    /// Write a crash log to a folder that is persistent between version updates
    /// </summary>
    public static void WriteCrashLogToFile(Exception exception)
    {
        try
        {
            // File.WriteAllText does not create directories, so the folder is made first.
            VerifyLogFolder(SystemHelper.CRASH_LOG_PATH);
            var crashLogPath = GetNewCrashFilePath();
            var log = new JObject
            {
                ["ExceptionType"] = exception.GetType().ToString(),
                ["Message"] = exception.Message,
                ["StackTrace"] = exception.StackTrace,
                ["Source"] = exception.Source,
                ["InnerException"] = exception.InnerException?.ToString()
            };
            File.WriteAllText(crashLogPath, log.ToString());
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to write crash log to file", ex);
        }
    }
}
