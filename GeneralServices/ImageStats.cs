/// <summary>
/// Holds the statistics of a BitmapSource
/// </summary>
namespace GeneralServices;

/// <summary>
/// The default of 16385 bins covers indices 0 through 16384 (2^14).
/// </summary>
public class ImageStats(int size = 16_385)
{
    public long Mean { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }

    public long[] Histogram { get; set; } = new long[size];
}
