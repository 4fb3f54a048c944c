/*
 * Wraps a raw byte buffer of 32-bit pixels in a GDI+ bitmap sized like an existing WPF image, then
 * converts it to a frozen WPF BitmapSource. The buffer is pinned only while this happens.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace CalsaLin
{
    public static class BitmapHelper
    {
        public static BitmapSource Create8bit32RgbImage(this byte[] raw8bitData, BitmapSource oldImage)
        {
            // Pinning stops the garbage collector from moving the array while the bitmap reads it
            // through a raw pointer.
            var raw32BitRGB = GCHandle.Alloc(raw8bitData, GCHandleType.Pinned);
            try
            {
                var ptr = raw32BitRGB.AddrOfPinnedObject();
                // The bitmap reads the caller's memory directly, so conversion must finish before
                // the pin is freed.
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(
                    oldImage.PixelWidth,
                    oldImage.PixelHeight,
                    DeviceExtensions.GetStride(oldImage.PixelWidth, PixelFormat.Format32bppRgb),
                    PixelFormat.Format32bppRgb,
                    ptr))
                {
                    var newImage = bmp.ToDisplayBitmapSource(System.Windows.Media.PixelFormats.Bgr32);
                    // Freezing makes the image read-only so it can be used from other threads.
                    newImage.Freeze();
                    return newImage;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating 32bppRgb image from raw data in BitmapHelper", ex);
            }
            finally
            {
                if(raw32BitRGB.IsAllocated)
                    raw32BitRGB.Free();
            }
        }
    }
}
