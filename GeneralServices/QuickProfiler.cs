using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using CsvHelper;
using CsvHelper.Configuration;

using System.Linq;
namespace GeneralServices
{
    /// <summary>
    /// Process-wide singleton that records millisecond intervals and writes them to a numbered CSV
    /// under Documents. Not synchronized, so calls are expected from one thread.
    /// </summary>
    public class QuickProfiler
    {
        /// <summary>
        /// Used for Developers to quickly perform time measurement checks
        /// </summary>
        private const string PROFILE_FOLDER = "AutobenchProfiler";
        private string header;
        private string description;
        private string rowName;
        private bool manualInterval;
        private int intervalCount;
        private int intervalMax;

        private readonly Stopwatch profiler = new Stopwatch();
        /// <summary>
        /// Each entry pairs the row name with elapsed milliseconds. Entries are dropped on cancel
        /// and after every save attempt.
        /// </summary>
        private readonly List<Tuple<string, long>> timeLogs = new List<Tuple<string, long>>();
        private readonly string saveLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first access, in a thread-safe way.
        /// </summary>
        private static readonly Lazy<QuickProfiler> instance = new(() => new QuickProfiler());

        private QuickProfiler()
        {
        }

        public static QuickProfiler Instance { get => instance.Value; }

        /// <summary>
        /// Method for starting the QuickProfiler
        /// </summary>
        /// <param name="title">Title of log file that logs will be output to in Documents location</param>
        /// <param name="desc">Sets the Description the log file will have in csv format</param>
        /// <param name="row">Sets RowName of times being recorded so long Interval Name</param>
        /// <param name="manInterval">If true will enable manual interval control</param>
        /// <param name="maxCount">If greater than zero sets a max number of intervals to gather before ending the internals timer is restarted</param>
        public void StartProfiler(string title = "AbProfile", string desc = "General performance testing", string row = "TimeLog", bool manInterval = false, int maxCount = 0)
        {
            // Settings are stored before validation, so a rejected start still overwrites the
            // previous configuration.
            header = title;
            description = desc;
            rowName = row;
            manualInterval = manInterval;
            intervalMax = maxCount;
            // Resets the -1 "max reached" marker, so StartInterval works again after a capped run.
            intervalCount = 0;

            // An empty header would put the file directly in the profiler folder, and an empty row
            // name would leave the rows unlabeled, so the timer is not started.
            if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(rowName))
            {
                ErrorLogger.Error("Profiler Error: Header or RowName was null or empty, cannot start Profiler", null, LogCategories.NETWORK, true);
                return;
            }

            profiler.Restart();
        }

        /// <summary>
        /// Used to set LogTime Interval - Also restarts the timeclock for measuring interval
        /// Typically done in a loop of code or a recipe run. This stops AND restarts the profiler.
        /// </summary>
        public void LogInterval()
        {
            // In manual mode only StartInterval/StopInterval record, so this call does nothing
            // there.
            if (!profiler.IsRunning || manualInterval) { return; }
            timeLogs.Add(new Tuple<string, long>(rowName, profiler.ElapsedMilliseconds));
            // Restart zeroes the timer and keeps it running, so back-to-back calls each time one
            // loop pass.
            profiler.Restart();
            if (intervalMax > 0)
            {
                // With maxCount 3, the third logged interval saves the file and stops timing.
                if (++intervalCount >= intervalMax)
                {
                    // Passes false because the final interval was just logged and must not be
                    // added twice.
                    StopProfiler(false);
                    // -1 marks the run as finished, so StartInterval will not restart the timer.
                    intervalCount = -1;
                }
            }
        }

        /// <summary>
        /// Sets interval to begin and also restarts the timer
        /// </summary>
        public void StartInterval()
        {
            // Restart also starts a stopped timer, which is how each manual interval begins.
            if (!manualInterval || intervalCount < 0) { return; }
            profiler.Restart();
        }

        /// <summary>
        /// Used in Manual Interval mode to set timing and restart time again
        /// </summary>
        public void StopInterval()
        {
            if (!profiler.IsRunning || !manualInterval) { return; }
            timeLogs.Add(new Tuple<string, long>(rowName, profiler.ElapsedMilliseconds));
            // Stopping (rather than restarting) means time between StopInterval and the next
            // StartInterval is not counted.
            profiler.Stop();
            if (intervalMax > 0)
            {
                if (++intervalCount >= intervalMax)
                {
                    StopProfiler(false);
                    intervalCount = -1;
                }
            }
        }

        /// <summary>
        /// Cancels the profiler and stops the timer from logging, also removed timedlogs
        /// </summary>
        public void CancelProfiler()
        {
            profiler.Stop();
            timeLogs.Clear();
        }

        /// <summary>
        /// Used in either manual or digital control to end the profiler and save the output
        /// to specified a location and fileheader all in Documents storage location of the pc
        /// </summary>
        /// <param name="stopInterval">used to prevent logging interval before stop from being recorded</param>
        public void StopProfiler(bool stopInterval = true)
        {
            // With nothing logged no file is written, and the timer is left in its current state.
            if (timeLogs.Count == 0) { return; }
            try
            {
                if (stopInterval)
                {
                    // Records the open manual interval before saving. In automatic mode
                    // StopInterval returns at once.
                    StopInterval();
                }
                // Files go to Documents\AutobenchProfiler\<header>\, with one subfolder per
                // profile title.
                var folder = $"{saveLocation}\\{PROFILE_FOLDER}\\{header}";
                Directory.CreateDirectory(folder);
                // Runs after CreateDirectory, so the folder always exists when numbering is
                // decided.
                var filename = GenerateFileName(folder, header);

                // Write Data to file
                using (TextWriter writer = new StreamWriter($"{folder}\\{filename}.csv"))
                {
                    // Invariant culture keeps number formatting independent of the machine's
                    // locale.
                    CsvConfiguration config = new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false };
                    using var csv = new CsvWriter(writer, config);
                    // The first record is a "tag" row holding the description. The time rows
                    // follow with no header line.
                    csv.WriteField("tag");
                    csv.WriteField(description);
                    csv.NextRecord();
                    csv.WriteRecords(timeLogs); // write Items - no headers!
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Profiler Error", ex, LogCategories.NETWORK, true);
            }
            // Cleared even when writing fails, so a failed save loses the collected times.
            timeLogs.Clear();
            profiler.Stop();

        }

        /// <summary>
        /// Returns "&lt;name&gt;_N", where N is one above the highest numeric suffix found. For
        /// example, with AbProfile_1.csv and AbProfile_4.csv present it returns AbProfile_5.
        /// </summary>
        private static string GenerateFileName(string folderPath, string fileName)
        {
            // check out existing directory
            if (!Directory.Exists(folderPath)) { return $"{fileName}_1"; }

            // find existing similar copies
            IEnumerable<string> arrTempEnumerable = Directory.EnumerateFiles(folderPath).Where(file => file.Contains(fileName) && int.TryParse(file.Split('_').LastOrDefault().Replace(".csv", ""), out _));

            // if no existing copies, return the first copy name
            if (!arrTempEnumerable.Any()) { return $"{fileName}_1"; }

            // get maximum copy number
            int intMaxCopyIndex = arrTempEnumerable.Select(f => int.Parse(f.Split('_').Last().Replace(".csv", "")))
                .OrderByDescending(f => f).First();
            // The number comes from existing names, not a count, so gaps in the numbering are
            // never refilled.
            return $"{fileName}_{intMaxCopyIndex + 1}";
        }

    }
}
