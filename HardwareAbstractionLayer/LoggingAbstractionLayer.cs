using System.Collections.Concurrent;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// Keeps the program's error and audit messages for the database: they are collected in a
    /// pre-buffer and written to the SystemLog table when it fills, on a flush and at shutdown.
    /// </summary>
    public class LoggingAbstractionLayer
    {
        private static readonly Lazy<LoggingAbstractionLayer> instance = new(() => new LoggingAbstractionLayer());
        public static LoggingAbstractionLayer Instance => instance.Value;

        /// <summary>
        /// Entries held before a flush is started on its own.
        /// </summary>
        public const int PreBufferSize = 100;

        private readonly ConcurrentQueue<SystemLog> preBuffer = new();
        private readonly Action<string, Exception, string, string> previousOnLogError;
        private readonly Action<string, string, string> previousOnLogAudit;
        private int flushing;

        private LoggingAbstractionLayer()
        {
            previousOnLogError = SystemLogger.OnLogError;
            previousOnLogAudit = SystemLogger.OnLogAudit;
            SystemLogger.OnLogError = (message, exception, category, severity) =>
            {
                previousOnLogError?.Invoke(message, exception, category, severity);
                Add(severity, category, exception == null ? message : $"{message}: {exception.Message}");
            };
            SystemLogger.OnLogAudit = (message, category, severity) =>
            {
                previousOnLogAudit?.Invoke(message, category, severity);
                Add(severity, category, message);
            };
        }

        private void Add(string severity, string category, string message)
        {
            preBuffer.Enqueue(new SystemLog { DateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Severity = severity, Category = category, Message = message });
            if (preBuffer.Count >= PreBufferSize && flushing == 0)
                Task.Run(FlushPreBufferToDatabase);
        }

        /// <summary>
        /// Writes the buffered entries to the database; entries that cannot be written stay
        /// buffered.
        /// </summary>
        public void FlushPreBufferToDatabase()
        {
            if (Interlocked.Exchange(ref flushing, 1) == 1)
                return;
            var entries = new List<SystemLog>();
            try
            {
                while (preBuffer.TryDequeue(out var entry))
                    entries.Add(entry);
                if (entries.Count > 0)
                    DatabaseContainer.Write(ctx => { ctx.SystemLog.AddRange(entries); return ctx.SaveChanges(); });
            }
            catch (Exception ex)
            {
                foreach (var entry in entries)
                    preBuffer.Enqueue(entry);
                ErrorLogger.PrintOnly.Error("Log entries could not be written to the database", ex);
            }
            finally
            {
                flushing = 0;
            }
        }

        /// <summary>
        /// Records the session: program version, connected devices and operator.
        /// </summary>
        public Task LogSessionStats(int deviceCount, Employee employee) => Task.Run(() =>
        {
            Add(EnumHelper.Description(LoggingSeverity.Information), "SESSION",
                $"Autobench {DatabaseContainer.AutobenchVersion}: {deviceCount} devices connected, operator {employee?.FirstName} {employee?.LastName} ({employee?.EmployeeId})");
            FlushPreBufferToDatabase();
        });

        /// <summary>
        /// Writes what is buffered and stops collecting.
        /// </summary>
        public void Shutdown()
        {
            SystemLogger.OnLogError = previousOnLogError;
            SystemLogger.OnLogAudit = previousOnLogAudit;
            FlushPreBufferToDatabase();
        }
    }
}
