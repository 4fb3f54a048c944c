/*
 * Turns a System.Drawing Bitmap into a WPF BitmapSource for image bindings, choosing the WPF pixel
 * format from the bitmap's own format, and passes a BitmapSource through unchanged. The last
 * converted image is kept in a field guarded by a lock, so a call that cannot take the lock within
 * a millisecond returns that earlier result instead of waiting.
 */
using CalsaLin;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace UIComponents
{
    public class BitmapToBitmapSourceConverter : IValueConverter
    {
        private readonly object _converterLock = new object();
        /// <summary>
        /// Holds the last converted image and stays null until one conversion has finished, so a
        /// first call that misses the lock returns null.
        /// </summary>
        private BitmapSource? _bitmap = null;
        public object? Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Bitmap bitmap)
            {
                // The wait is at most 1 ms; when another call holds the lock, conversion is
                // skipped and the cached image is returned.
                if (Monitor.TryEnter(_converterLock, 1))
                {
                    try
                    {
                        // Any format without its own case, such as 32bpp ARGB, falls back to
                        // Bgr24.
                        _bitmap = bitmap.PixelFormat switch
                        {
                            PixelFormat.Format24bppRgb => bitmap.ToDisplayBitmapSource(PixelFormats.Bgr24),
                            PixelFormat.Format48bppRgb => bitmap.ToDisplayBitmapSource(PixelFormats.Rgb48),
                            PixelFormat.Format64bppArgb => bitmap.ToDisplayBitmapSource(PixelFormats.Rgba64),
                            _ => bitmap.ToDisplayBitmapSource(PixelFormats.Bgr24)
                        };
                    }
                    finally
                    {
                        Monitor.Exit(_converterLock);
                    }
                }
                return _bitmap;
            }
            if (value is BitmapSource)
            {
                return value;
            }
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
