using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CalsaLin
{
    /// <summary>
    /// Logging is a necessity.  This mechanism is static and provides a 'Write' method that takes a string 
    /// and puts it into a log file in the application startup path.  Since the program cannot predict how long it
    /// will run, or how much log fodder it  could generate, logging must occur in a file with a finite size.
    /// Thus, when the file size approaches a reasonable value (say 16Mbytes - couldn't hurt), the logfile is 
    /// finished and logging continues in a new file with a new timestamped filename.
    /// To be safe, 'Write' must be thread safe, multiple worker thread should be able to call to it during log file
    /// switchover time and come out reasonably coherent.  
    /// The growing logfile (not the one ready for historical purposes) will be held open until processing is complete, 
    /// then gracefully closed using 'CloseLog'. 
    /// Logging will 'just work' by merely including in the code calls to Logging.Write( entry )
    /// However, if LogDebug is set false, nothing happens normally - no file is open, no disk writing occurs.
    /// Details:
    ///     The logfile is referenced by path, so an optional parameter is an application-specific path
    /// Since logging is so useful, it would be good if every log message contains 'who' (at least the Function) and 'when'
    /// If a log entry is too big, it could cause the log file to greatly exceed the 16Mbyte limit.  Beware of expectation!
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Write only queues entries and a background thread writes them to the file. When this is
        /// false, Write drops entries before they are queued.
        /// </summary>
        public static bool LogDebug { get; set; } = false;
        public static string LogFilenamePrefix { get; private set; } = "";
        public static string ApplicationStartupPath { get; private set; } = "";

        private const string LogDirectory = "logs";
        private static string LogFilename = "";
        private static readonly object LogLock = new object();  // ALL logging is synchronized by this logging lock
        private static Maybe<StreamWriter> LogFile = Maybe<StreamWriter>.None;
        /// <summary>
        /// This is 16 * 1048576 - 1. LogSize counts the string characters of entries without line
        /// terminators, so the byte size on disk can differ. A file rolls over only after the entry
        /// that pushes it past this value has been written.
        /// </summary>
        private const int LargestFileSize = 16777215; //(1 mbyte = 1048576, this is just under 16mbytes) if logfile is expected to exceed this value, then close the current log and start a new one
        /// <summary>
        /// Pruning keeps MostLogsKept - 1 old files so that, with the file being opened, at most
        /// MostLogsKept remain.
        /// </summary>
        private const int MostLogsKept = 10; // the most recent number of logfiles to keep; the rest will be deleted
        private static int LogSize = 0;
        private static bool ApplicationJustStarted = true;
        private static Maybe<Thread> LoggingThread = Maybe<Thread>.None;
        private static readonly ConcurrentQueue<string> LoggingQ = new ConcurrentQueue<string>();
        /// <summary>
        /// volatile so the logging thread sees a stop set by the thread calling CloseLog.
        /// </summary>
        private static volatile bool StopLogging = false;

        // external method to provide the needed details
        public static void Initialize( string path, string prefix, bool debug )
        {
            ApplicationStartupPath = path;
            LogFilenamePrefix = prefix;
            LogDebug = debug;
            // ThreadStartup discards anything queued before it runs.
            ThreadStartup();
        }

        // external method to write log entries
        public static void Write( string prelude, string finale )
        {
            if ( !LogDebug )
                return;
            LoggingQ.Enqueue($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> [{prelude}] {finale}");
        }
        // external method to write log entries
        public static void Write( string entry )
        {
            if ( !LogDebug )
                return;
            LoggingQ.Enqueue($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> {entry}");
        }
        // external method to write log entries
        public static void WriteX( string prelude, string finale )
        {
            // Unlike Write, this queues the entry whatever LogDebug is.
            LoggingQ.Enqueue($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> [{prelude}] {finale}");
        }
        // external method to gracefully end logging activity
        public static void CloseLog()
        {
            // With no file open, this returns without stopping the thread or draining the queue.
            if ( !LogFile.HasValue )
                return;
            // The thread is stopped first so this loop is the only reader and entries reach the
            // file in queue order.
            ThreadShutdown();
            while ( LoggingQ.Count > 0 )
            {
                string s;
                if ( LoggingQ.TryDequeue(out s) )
                {
                    LogWrite(s);
                }
            }
            string whoMsg = $"{System.Reflection.MethodBase.GetCurrentMethod()!.DeclaringType}.{System.Reflection.MethodBase.GetCurrentMethod()!.Name}";
            // Written after the drain so it is the last line of the file.
            LogFile.Some.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> [{whoMsg}] application shutdown");
            ShutLogFile();
        }
        /// <summary>
        /// Gives "DeclaringType.Name" for the method behind handle.
        /// </summary>
        public static string WhoAmI( RuntimeMethodHandle handle )
        {
            return $"{System.Reflection.MethodBase.GetMethodFromHandle(handle)!.DeclaringType}.{System.Reflection.MethodBase.GetMethodFromHandle(handle)!.Name}";

        }
        /// <summary>
        /// Called only by the logging thread, or by CloseLog once that thread has stopped, so
        /// entries are written one at a time.
        /// </summary>
        private static void LogWrite( string entry )
        {
            string whoMsg = WhoAmI(System.Reflection.MethodBase.GetCurrentMethod()!.MethodHandle);
            if ( LogFile.HasValue )
            {
                lock ( LogLock )
                {
                    LogSize += entry.Length;
                    LogFile.Some.WriteLine(entry);
                    LogFile.Some.Flush();
                }
                if ( LogSize <= LargestFileSize ) // past the size limit, close the file and continue in a new one
                    return;
                ContinueLogFile();
            }
            else // logfile is not open
            {
                // Only the first entry of a run opens a file. Once a file has been closed without
                // reopening, or has failed to open, later entries are dropped here.
                if ( !ApplicationJustStarted )
                    return;
                // indication of an application startup - reopen a log
                // the bool ensures that logging restarts for each program start (only once each run!)
                ApplicationJustStarted = false;
                // On failure the entry is lost and no further open is tried during this run.
                if ( !OpenLogFile(GenerateLogFilename(DateTime.Now)) )
                {
                    return;
                }
                else
                {
                    LogFile.Some.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> {whoMsg} application startup - logging established");
                    LogFile.Some.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> {whoMsg} {entry}");
                }
            }
        }
        // delete oldest log files when we try to open a new one
        // maintain a number of logs = MostLogsKept, the rest are removed
        private static void PruneLogFiles()
        {
            try
            {
                // Names end in a yyyyMMddHHmmss stamp, so for one prefix the sort is oldest first
                // and the reversal puts the newest first. Every file in the directory counts,
                // whatever its prefix. Errors are swallowed so pruning never stops a file from
                // opening.
                Directory.EnumerateFiles(Path.Combine(ApplicationStartupPath, LogDirectory))
                    .FSort().FReverse()
                    .Skip(MostLogsKept - 1)
                    .ToList()
                    .ForEach(f => File.Delete( f ));
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns false only when the directory is missing and cannot be created.
        /// </summary>
        private static bool EstablishLogDirectory( string directory )
        {
            // verify that target directory (logging location) exists and is ready for logs
            if ( !Directory.Exists(Path.Combine(new ReadOnlySpan<string>(in directory))) )
            {
                // if not, make a new directory for the logs
                try
                {
                    Directory.CreateDirectory(Path.Combine(new ReadOnlySpan<string>(in directory)));
                }
                catch ( Exception )
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The stamp has one-second resolution. Two files opened in the same second share a name,
        /// and FileMode.Append then continues that file.
        /// </summary>
        private static string GenerateLogFilename( DateTime dateTime )
        {
            return Path.Combine(ApplicationStartupPath, LogDirectory, $"{LogFilenamePrefix}{dateTime:yyyyMMddHHmmss}.log");
        }
        private static bool OpenLogFile( string filename )
        {
            bool okay = true;

            // Now that the directory exists and has some number of old logs in it
            // Open and establish a new logfile, return false if something fails
            lock ( LogLock )
            {
                // Pruning runs before the new file is created, so the new file is never counted or
                // deleted.
                if ( EstablishLogDirectory(Path.Combine(ApplicationStartupPath, LogDirectory)) )
                {
                    PruneLogFiles();
                    try
                    {
                        // FileShare.Read lets other programs read the log while it is held open.
                        // The StreamWriter becomes a Maybe through the implicit conversion.
                        LogFile = new StreamWriter(File.Open(filename, FileMode.Append, FileAccess.Write, FileShare.Read));
                        LogFilename = filename;
                    }
                    catch (Exception)
                    {
                        // LogLock is a Monitor lock, which is re-entrant, so ShutLogFile can take
                        // it again here.
                        ShutLogFile();
                        okay = false;
                    }
                }
                else
                    okay = false;
            }
            return okay;
        }
        private static bool ContinueLogFile()
        {
            string whoMsg = WhoAmI(System.Reflection.MethodBase.GetCurrentMethod()!.MethodHandle);
            bool okay = false;
            // Saved before ShutLogFile clears LogFilename.
            string oldFilename = LogFilename;
            // Named before closing so the closing line can point to the next file.
            string newFilename = GenerateLogFilename(DateTime.Now);

            if ( LogFile.HasValue )
            {
                LogFile.Some.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> {whoMsg} closing log file; continuing log in '{newFilename}'");
                // This also resets LogSize, so the next file counts from zero.
                ShutLogFile();
            }
            // If this fails, LogFile stays empty, and with ApplicationJustStarted already false,
            // LogWrite drops later entries.
            if ( OpenLogFile(newFilename) )
            {
                LogFile.Some.WriteLine($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.fff} >> {whoMsg} log continued from '{oldFilename}'");
                okay = true;
            }
            return okay;
        }
        private static void ShutLogFile()
        {
            lock ( LogLock )
            {
                if ( LogFile.HasValue )
                {
                    LogFile.Some.Flush();
                    LogFile.Some.Close();
                    LogFile.Some.Dispose();
                    LogFile = Maybe<StreamWriter>.None;
                }
                // Reset even when no file was open.
                LogSize = 0;
                LogFilename = "";
            }
        }

        private static bool ThreadStartup()
        {
            string whoMsg = WhoAmI(System.Reflection.MethodBase.GetCurrentMethod()!.MethodHandle);

            LoggingThread = new Thread(LoggingThreadMethod);
            if ( LoggingThread.HasValue )
            {
                LoggingThread.Some.IsBackground = true;
                LoggingThread.Some.Name = "LoggingThread";
                LoggingThread.Some.Start();
                // Spins until the thread is running before the queue is touched.
                while ( LoggingThread.Some.IsAlive == false )
                    ;
                // Drops entries queued before the thread started, including those from Write calls
                // made before Initialize.
                ImmutableExtensionMethods.Clear(LoggingQ);
                // Queued whatever LogDebug is. The thread's first LogWrite call opens the log
                // file.
                WriteX(whoMsg, "[" + whoMsg + "] logging thread created and started");
                return true;
            }
            else
            {
                WriteX(whoMsg, "[" + whoMsg + "] unable to create logging thread");
                return false;
            }
        }
        private static void ThreadShutdown()
        {
            if ( !LoggingThread.HasValue )
                return;

            StopLogging = true;
            // Join waits for the current pass, including its 20 ms sleep. Entries queued after
            // that pass stay in LoggingQ for CloseLog to drain.
            LoggingThread.Some.Join();
        }

        private static void LoggingThreadMethod()
        {
            // StopLogging is checked only between passes, so a pass empties the queue as far as it
            // can before the thread stops.
            while ( !StopLogging )
            {
                while ( LoggingQ.Count > 0 )
                {
                    string s;
                    if ( LoggingQ.TryDequeue(out s) )
                    {
                        LogWrite(s);
                    }
                }
                // pause so this thread doesn't peg the core
                Thread.Sleep(20);
            }
        }
    }
}
