using System;
using System.Globalization;
using System.IO;

namespace CalsaLin;

/// <summary>
/// Helpers the project execution layer calls: run times, the tolerance checks of recipe steps,
/// the rounding of recipe values and the bench's free disk space.
/// </summary>
public static partial class HALib
{
    /// <summary>
    /// The local time of a Unix time in seconds.
    /// </summary>
    public static DateTime UnixTimeToLocalDateTime(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;

    /// <summary>
    /// A Unix time in seconds as local date and time, e.g. "2024-03-05 14:07:09".
    /// </summary>
    public static string UnixTimeToString(long unixSeconds) => UnixTimeToLocalDateTime(unixSeconds).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to four significant digits, the precision the devices' readings are shown with.
    /// </summary>
    public static double RoundToSignificantDigits(double value) => RoundToSignificantDigits(value, 4);

    /// <summary>
    /// The value written with the given number of significant digits (invariant culture), e.g.
    /// 0.123456789 to 6 digits gives "0.123457"; written this way no binary remainder such as
    /// 0.30000000000000004 is carried into the text.
    /// </summary>
    public static string RoundToSignificantDigitsViaStrings(double value, int digits) =>
        value.ToString("G" + digits, CultureInfo.InvariantCulture);

    /// <summary>
    /// True when the value is no further from the setpoint than the tolerance.
    /// </summary>
    public static bool IsWithinTolerance(double value, double setpoint, double tolerance) => SameWithinTolerance(value, setpoint, tolerance);

    /// <summary>
    /// True when the value, rounded to the given significant digits, is no further from the
    /// setpoint than the tolerance; the rounding keeps a reading's noise below that precision from
    /// counting.
    /// </summary>
    public static bool IsWithinTolerance(double value, double setpoint, double tolerance, int digits) =>
        IsWithinTolerance(RoundToSignificantDigits(value, digits), setpoint, tolerance);

    /// <summary>
    /// Free space of the drive the operating system is on, e.g. "120.5 GB".
    /// </summary>
    public static string GetHumanReadableMainDriveFreeSpace()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        double bytes = new DriveInfo(string.IsNullOrEmpty(root) ? "/" : root).AvailableFreeSpace;
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        var unit = 0;
        for (; bytes >= 1024 && unit < units.Length - 1; unit++)
            bytes /= 1024;
        return $"{bytes.ToString("0.#", CultureInfo.InvariantCulture)} {units[unit]}";
    }
}
