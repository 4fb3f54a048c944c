/*
 * Picks the console colour for each severity; SystemLogger.WriteMessage writes its number after
 * SEVCOL ahead of each printed line. Values outside the eight named severities fall back to Black.
 */
using System.Diagnostics;
namespace GeneralServices;

public static class LoggingSeverityExtensions
{
    public static ConsoleColor GetConsoleColor(this LoggingSeverity severity)
    {
        return severity switch
        {
            LoggingSeverity.Emergency => ConsoleColor.Magenta,
            LoggingSeverity.Critical => ConsoleColor.Red,
            LoggingSeverity.Error => ConsoleColor.DarkYellow,
            LoggingSeverity.Warning => ConsoleColor.Yellow,
            LoggingSeverity.Notice => ConsoleColor.Blue,
            LoggingSeverity.Information => ConsoleColor.Green,
            LoggingSeverity.Debug => ConsoleColor.Cyan,
            LoggingSeverity.Trace => ConsoleColor.DarkGreen,
            _ => ConsoleColor.Black,
        };
    }
}
