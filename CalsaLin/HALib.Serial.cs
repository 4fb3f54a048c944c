using System;

namespace CalsaLin;

/// <summary>
/// Helpers the serial drivers call: checksum digits and the comparisons and truncation of values
/// read back from a device.
/// </summary>
public static partial class HALib
{
    /// <summary>
    /// True when both values agree to four significant digits, the precision at which the pumps
    /// compare a setpoint with the value they read back.
    /// </summary>
    public static bool SameWithinSignificance(double first, double second) => SameWithinSignificance(first, second, 4);

    /// <summary>
    /// Cuts the value after the given number of significant digits, e.g. 0.000051666 to 3 digits
    /// gives 0.0000516 and -98765 gives -98700. Zero, NaN and infinities come back as given.
    /// </summary>
    public static double TruncateToSignificantDigits(double value, int digits)
    {
        if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            return value;

        return RoundTowardsZero(value, digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value))));
    }

    /// <summary>
    /// Value of one hexadecimal digit, either case: '7' gives 7, 'b' and 'B' give 11; any other
    /// character gives -1.
    /// </summary>
    public static int HexCharToInt(char c) => char.IsAsciiHexDigit(c) ? Convert.ToInt32(c.ToString(), 16) : -1;
}
