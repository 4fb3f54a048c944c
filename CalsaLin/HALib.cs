using System;
using System.IO;
using System.Linq;

namespace CalsaLin;

/// <summary>
/// Time, rounding, comparison and naming helpers of the device layer. Further parts of this class
/// live beside the files that need them.
/// </summary>
public static partial class HALib
{
    #region Time

    /// <summary>
    /// Seconds since 1970-01-01 UTC, with the fraction.
    /// </summary>
    public static double UnixTime() => UnixTime(DateTime.UtcNow);

    /// <summary>
    /// Seconds from 1970-01-01 UTC to the given time; a local or unspecified time is taken as local.
    /// </summary>
    public static double UnixTime(DateTime time) => (time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>
    /// Whole milliseconds since 1970-01-01 UTC.
    /// </summary>
    public static long UnixTimeMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    #endregion

    #region Rounding

    /// <summary>
    /// Rounds to the given number of significant digits, halves away from zero, e.g. 123456 to 3
    /// digits gives 123000 and 0.0012345 gives 0.00123. Zero, NaN and infinities come back as given.
    /// </summary>
    public static double RoundToSignificantDigits(double value, int digits)
    {
        if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            return value;

        var decimals = digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
        if (decimals >= 0 && decimals <= 15)
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);

        var scale = Math.Pow(10, decimals);
        return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
    }

    public static double RoundToThreeDecimals(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Cuts off the digits after the given number of decimals, e.g. -1.239 to 2 decimals gives -1.23.
    /// </summary>
    public static double RoundTowardsZero(double value, int decimals)
    {
        if (Math.Abs(value) < 1e15 && decimals >= 0 && decimals <= 28)
        {
            // decimal holds the value as written (0.29 stays 0.29), so the cut does not drop a digit.
            var scale = (decimal)Math.Pow(10, decimals);
            return (double)(Math.Truncate((decimal)value * scale) / scale);
        }

        var factor = Math.Pow(10, decimals);
        return Math.Truncate(value * factor) / factor;
    }

    #endregion

    #region Comparison

    /// <summary>
    /// The value limited in size to the limit, keeping the value's sign: (-5, 2) and (-5, -2) both
    /// give -2, (1, 2) gives 1. A flow limit can so be given with either sign.
    /// </summary>
    public static double ClosestToZero(double value, double limit) => Sign(value) * Math.Min(Math.Abs(value), Math.Abs(limit));

    /// <summary>
    /// 1 for a positive value, -1 for a negative one, 0 for zero and NaN.
    /// </summary>
    public static int Sign(double value) => value > 0 ? 1 : value < 0 ? -1 : 0;

    /// <summary>
    /// True when both values round to the same number at the given count of significant digits.
    /// </summary>
    public static bool SameWithinSignificance(double first, double second, int digits) =>
        RoundToSignificantDigits(first, digits) == RoundToSignificantDigits(second, digits);

    public static bool SameWithinTolerance(double first, double second, double tolerance) => Math.Abs(first - second) <= tolerance;

    /// <summary>
    /// True when the first value is within the given percent of the second (the reference).
    /// </summary>
    public static bool SameWithinPercent(double value, double reference, double percent) =>
        Math.Abs(value - reference) <= Math.Abs(reference) * percent / 100;

    #endregion

    #region Names

    /// <summary>
    /// Replaces each character that a file name may not hold with '_'.
    /// </summary>
    public static string MakeValidFileName(this string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Spreadsheet column name of a zero-based index: 0 gives "A", 25 "Z", 26 "AA".
    /// </summary>
    public static string ExcelColumnNameFromInt(int index)
    {
        var name = "";
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>
    /// One-based number of a spreadsheet column name: "A" gives 1, "AA" 27; null or "" gives 0.
    /// </summary>
    public static int IntFromExcelColumnName(string? name)
    {
        var number = 0;
        foreach (var c in name ?? "")
            number = number * 26 + char.ToUpperInvariant(c) - 'A' + 1;
        return number;
    }

    #endregion
}
