using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalsaLin;

/// <summary>
/// One frame a camera acquired: 16-bit pixels, row by row, low byte first, of which BitDepth bits
/// are used.
/// </summary>
public class ImageAcquiredEventArgs : EventArgs
{
    public ImageAcquiredEventArgs(byte[] frame, int width, int height, short bitDepth)
    {
        Frame = frame;
        Width = width;
        Height = height;
        BitDepth = bitDepth;
    }

    public byte[] Frame { get; }
    public int Width { get; }
    public int Height { get; }
    public short BitDepth { get; }

    /// <summary>
    /// The frame as a 16-bit grey image with its counts scaled up to the full 16 bits, frozen so
    /// that any thread may show it.
    /// </summary>
    public BitmapSource ConvertedToImageSource()
    {
        int shift = 16 - BitDepth;
        var pixels = new ushort[Width * Height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = (ushort)((Frame[2 * i] | Frame[2 * i + 1] << 8) << shift);
        var source = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Gray16, null, pixels, Width * 2);
        source.Freeze();
        return source;
    }
}
