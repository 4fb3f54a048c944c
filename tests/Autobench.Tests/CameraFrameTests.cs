using BitMiracle.LibTiff.Classic;
using CalsaLin;

namespace Autobench.Tests;

/// <summary>
/// A camera frame saved by LoggingControl. The System.Drawing bitmap that the camera hands over
/// does not run here, so the frame goes in as the rows it holds (stride padded as DirectBitmap's).
/// </summary>
public class CameraFrameTests
{
    [Fact]
    public void AFrameIsSavedAsA16BitGreyTiffWithItsPixels()
    {
        ushort[] pixels = [0, 300, 65535, 4095, 1, 258];
        var bits = new byte[2 * 8];
        for (int i = 0; i < pixels.Length; i++)
            BitConverter.TryWriteBytes(bits.AsSpan(i / 3 * 8 + i % 3 * 2), pixels[i]);
        var path = Path.Combine(Path.GetTempPath(), $"frames-{Guid.NewGuid():N}", "frame.tif");

        LoggingControl.LogNativeFrame(bits, 3, 2, 8, path);

        using var tiff = Tiff.Open(path, "r");
        Assert.Equal((3, 2, 16, 1), (tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt(),
            tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt(), tiff.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt()));
        Assert.Equal(Photometric.MINISBLACK, (Photometric)tiff.GetField(TiffTag.PHOTOMETRIC)[0].ToInt());
        var row = new byte[6];
        var read = new List<ushort>();
        for (int y = 0; y < 2; y++)
        {
            Assert.True(tiff.ReadScanline(row, y));
            for (int x = 0; x < 3; x++)
                read.Add(BitConverter.ToUInt16(row, x * 2));
        }
        Assert.Equal(pixels, read);
    }
}
