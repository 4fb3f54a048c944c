/*
 * Converts a Bitmap to a WPF BitmapSource only while a bound Visibility is Visible, so a hidden
 * display skips the conversion. It expects exactly two values, the Bitmap first and the Visibility
 * second, and returns null for any other count, any other type or a hidden state. Like the
 * single-value converter, it caches the last image behind a lock and returns that cache when the
 * lock is busy.
 */
using CalsaLin;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace UIComponents
{

    public class MultiImageDisplayBoolConverter : IMultiValueConverter
    {
        private readonly object _converterLock = new object();
        /// <summary>
        /// Holds the last converted image across calls and stays null until the first conversion
        /// completes.
        /// </summary>
        private BitmapSource? _bitmap = null;
        public object? Convert(object[] values, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length != 2)
                return null;
            Bitmap bitmap;
            if (values[0] is not Bitmap)
                return null;
            bitmap = (Bitmap)values[0];

            Visibility boolValue;

            if (values[1] is not Visibility)
                return null;
            boolValue = (Visibility)values[1];

            // Returning null here clears the displayed image rather than showing the cached one.
            if (boolValue == Visibility.Hidden || boolValue == Visibility.Collapsed)
                return null;

            // The wait is at most 1 ms; when another conversion holds the lock, the previous image
            // is returned, which may be an older frame.
            if (Monitor.TryEnter(_converterLock, 1))
            {
                try
                {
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


        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
