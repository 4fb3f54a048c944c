namespace GeneralServices;

public static class MathHelper
{
    /// <summary>
    /// Rounds the value down to the nearest multiple, never below zero
    /// </summary>
    public static int RoundToMultiple(this int value, int multiple)
    {
        // The remainder has the sign of value, so value 17 with multiple 5 gives 15. Value -7
        // gives -5, which is then clamped to 0. A multiple of zero throws DivideByZeroException.
        var extraPixels = value % multiple;
        if (extraPixels == 0)
            return value;
        return Math.Max(0, value - extraPixels);
    }

    /// <summary>
    /// Rounds the value down to the nearest multiple, never below zero
    /// </summary>
    public static short RoundToMultiple(this short value, short multiple)
    {
        return (short)RoundToMultiple((int)value, (int)multiple);
    }

    /// <summary>
    /// Rounds the value down to the nearest multiple
    /// </summary>
    public static ushort RoundToMultiple(this ushort value, ushort multiple)
    {
        return (ushort)RoundToMultiple((int)value, (int)multiple);
    }

    /// <summary>
    /// Truncates the value and rounds it down to the nearest multiple, never below zero
    /// </summary>
    public static int RoundToMultiple(this double value, int multiple)
    {
        // The cast truncates toward zero first, so 12.9 with multiple 5 becomes 12 and then 10.
        return RoundToMultiple((int)value, multiple);
    }
    
}
