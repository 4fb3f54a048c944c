using System;

namespace CalsaLin;

/// <summary>
/// This class aggregates helper functions used to update stage positions for staging
/// </summary>
public static class MicroscopeStageHelper
{
    /// <summary>
    /// Given point 1 (x1,y1), point 2 (x2,y2) and movement form point 1 to point 2 (position between 1 and 0) determine the position
    /// </summary>
    /// <param name="point1"></param>
    /// <param name="point2"></param>
    /// <returns></returns>
    public static Tuple<double, double> GetPointOnLine(Tuple<double, double> point1, Tuple<double, double> point2, double position)
    {
        // The range is inclusive. 0 returns point1 and 1 returns point2.
        if (position is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(position), "Position must be between 0 and 1");
        var deltaX = position * (point2.Item1 - point1.Item1);
        var deltaY = position * (point2.Item2 - point1.Item2);
        // Both coordinates are rounded to whole numbers using banker's rounding. For example,
        // (0,0) to (10,5) at 0.5 gives (5, 2), because 2.5 rounds to 2.
        return new Tuple<double, double>(Math.Round(point1.Item1 + deltaX), Math.Round(point1.Item2 + deltaY));
    }

}
