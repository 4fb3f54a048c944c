/*
 * Converts System.Drawing bitmaps into WPF BitmapSource objects for display or for saving,
 * computes 4-byte-aligned row strides, and maps device interfaces to a HardwareDeviceType value.
 * Each conversion locks the bitmap's pixel data, copies it with BitmapSource.Create using a stride
 * from GetStride, then unlocks it, all while holding its own static lock. The lock is tried for
 * only 1 millisecond. A call that finds another conversion of the same kind in progress logs a
 * warning and returns null rather than waiting. A disposed or invalid bitmap also yields null with
 * a logged message.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using GeneralServices;
using System.Drawing;


namespace CalsaLin
{
public static class DeviceExtensions
    {
        /// <summary>
        /// Separate lock objects let a display conversion and a savable conversion run at the same
        /// time, while each kind runs one at a time. Because the fields are public, other code can
        /// lock on them too.
        /// </summary>
        public static object _displayConverterLock = new object();
        public static object _savableConverterLock = new object();
        /// <summary>
        /// The caller's WPF format is applied to bytes laid out in the bitmap's own pixel format,
        /// so the two must describe the same layout. The copied buffer is stride times height
        /// bytes.
        /// </summary>
        public static BitmapSource? ToDisplayBitmapSource(this Bitmap bmp, System.Windows.Media.PixelFormat format)
        {
            BitmapSource? source = null;
            if (bmp == null) return null;

            // Validate bitmap dimensions before accessing - bitmap may have been disposed on device disconnect
            int width, height;
            // Width and height are read once, before the lock is taken, so a disposed bitmap is
            // rejected without contending for the lock. The same values then size the lock
            // rectangle.
            try
            {
                width = bmp.Width;
                height = bmp.Height;
            }
            catch (ObjectDisposedException ode)
            {
                // Bitmap was disposed - this is expected during device disconnect while frames are still being displayed
                ErrorLogger.Warning("ToDisplayBitmapSource: ObjectDisposedException - bitmap was disposed (device disconnect during frame display)", ode);
                return null;
            }
            catch (InvalidOperationException ioe)
            {
                // Bitmap is in an invalid state
                ErrorLogger.Warning("ToDisplayBitmapSource: InvalidOperationException - bitmap is in invalid state (likely disposed)", ioe);
                return null;
            }
            catch (Exception ex)
            {
                // Any other exception accessing bitmap properties
                ErrorLogger.Warning("ToDisplayBitmapSource: Exception getting bitmap dimensions - unexpected error", ex);
                return null;
            }

            // Check for invalid dimensions
            if (width <= 0 || height <= 0) return null;

            // Waits at most 1 millisecond for the display lock. If another thread holds it, the
            // frame is skipped with a warning and null is returned.
            if (Monitor.TryEnter(_displayConverterLock, 1))
            {
                System.Drawing.Imaging.BitmapData? bitmapData = null;
                try
                {
                    Rectangle rectangle = new Rectangle(0, 0, width, height);
                    try
                    {
                        bitmapData = bmp.LockBits(rectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
                    }
                    catch (ObjectDisposedException ode)
                    {
                        // Bitmap was disposed during LockBits call
                        ErrorLogger.Warning("ToDisplayBitmapSource: ObjectDisposedException during LockBits - bitmap was disposed (device disconnect during frame display)", ode);
                        // Returning here still runs the outer finally, which releases the display
                        // lock. The bits were never locked, so nothing needs unlocking.
                        return null;
                    }
                    catch (InvalidOperationException ioe)
                    {
                        // Bitmap is in an invalid state
                        ErrorLogger.Warning("ToDisplayBitmapSource: InvalidOperationException during LockBits - bitmap is in invalid state", ioe);
                        return null;
                    }
                    catch (ArgumentException ae)
                    {
                        // Invalid pixel format or bitmap state
                        ErrorLogger.Warning("ToDisplayBitmapSource: ArgumentException during LockBits - bitmap pixel format or state is invalid", ae);
                        return null;
                    }
                    // The stride is computed from width and pixel format rather than read from
                    // bitmapData, which assumes rows padded to 4 bytes. For a 10-pixel 24bpp image
                    // it is 32 bytes.
                    int stride = bitmapData.GetStride();
                    source = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bmp.HorizontalResolution, bmp.VerticalResolution, format, null, bitmapData.Scan0, stride * bitmapData.Height, stride);

                    // Unlocking happens only after Create has read from Scan0, because that
                    // pointer is valid only while the bits are locked.
                    bmp.UnlockBits(bitmapData);
                    return source;
                }
                catch (Exception e)
                {
                    // Any later failure is logged, and the bits are unlocked if LockBits had
                    // succeeded. Null is returned even if Create had already produced an image.
                    ErrorLogger.Critical("Error trying to copy Display Image to Bitmap Source - unexpected exception during bitmap conversion", e);
                    if (bitmapData != null)
                    {
                        try
                        {
                            bmp.UnlockBits(bitmapData);
                        }
                        catch (Exception e2)
                        {
                            ErrorLogger.Error("Error unlocking bits of image", e2);
                        }
                    }
                    // Pulse is called while the lock is still held, just before the finally
                    // releases it.
                    Monitor.Pulse(_displayConverterLock);
                    return null;
                }
                finally
                {
                    // This runs on every path once the lock was taken, including the early returns
                    // from the LockBits catches.
                    Monitor.Exit(_displayConverterLock);
                }
            }
            AuditLogger.Warning("Failed to obtain ToBitmapSource Display Lock");
            return null;
        }

        /// <summary>
        /// Unlike the display version, this one reads Width and Height inside the locked section
        /// without a separate pre-check. A failure there reaches the general catch and is logged as
        /// critical.
        /// </summary>
        public static BitmapSource? ToSavableBitmapSource(this Bitmap bmp, System.Windows.Media.PixelFormat format)
        {
            BitmapSource? source = null;
            // Validate bitmap and its properties before locking - bitmap may have been disposed on device disconnect
            if (bmp == null)
            {
                ErrorLogger.Warning("ToSavableBitmapSource: Bitmap is null - device may have been disconnected");
                return null;
            }

            // Uses the same 1-millisecond attempt as the display path but on its own lock, so
            // saving and displaying do not block each other.
            if (Monitor.TryEnter(_savableConverterLock, 1))
            {
                System.Drawing.Imaging.BitmapData? bitmapData = null;
                try
                {
                    Rectangle rectangle = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    try
                    {
                        bitmapData = bmp.LockBits(rectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
                    }
                    catch (AccessViolationException ave)
                    {
                        // Bitmap pixel data has been freed - device was disconnected while logging frame
                        ErrorLogger.Warning("ToSavableBitmapSource: AccessViolationException during LockBits - bitmap pixel data may have been freed (device disconnect during frame logging)", ave);
                        return null;
                    }
                    catch (ObjectDisposedException ode)
                    {
                        // Bitmap was disposed
                        ErrorLogger.Warning("ToSavableBitmapSource: ObjectDisposedException - bitmap was disposed (device disconnect during frame logging)", ode);
                        return null;
                    }

                    // Despite its name, this variable holds the row stride in bytes. It serves as
                    // the stride and, multiplied by height, as the buffer size.
                    int width = bitmapData.GetStride();

                    source = BitmapSource.Create(bitmapData.Width, bitmapData.Height, bmp.HorizontalResolution, bmp.VerticalResolution, format, null, bitmapData.Scan0, width * bitmapData.Height, width);

                    bmp.UnlockBits(bitmapData);
                    return source;
                }
                catch (Exception e)
                {
                    ErrorLogger.Critical("Error trying to copy Savable Image to Bitmap Source - unexpected exception during bitmap conversion", e);
                    // Unlock is retried up to 10 times and stops at the first success. The loop
                    // does not run when LockBits never returned data.
                    for (int i = 0; i < 10 && bitmapData != null; i++)
                    {
                        try
                        {
                            bmp.UnlockBits(bitmapData);
                            break;
                        }
                        catch (Exception e2)
                        {
                            ErrorLogger.Error("Error unlocking bits of image", e2);
                        }
                    }
                    Monitor.Pulse(_savableConverterLock);
                    // Returns source rather than null. If Create succeeded and only the following
                    // UnlockBits threw, the already-built image is still handed back.
                    return source;
                }
                finally
                {
                    Monitor.Exit(_savableConverterLock);
                }
            }
            AuditLogger.Warning("Failed to obtain ToBitmapSource Savable Lock");
            // Without the lock nothing was converted, so source is still null here.
            return source;
        }
        /// <summary>
        /// Bits per row are rounded up to a multiple of 32 and divided by 8, so rows are padded to
        /// 4 bytes. A 10-pixel 1bpp row gives (10 + 31) &amp; ~31 = 32 bits, or 4 bytes. Unlisted
        /// formats are treated as 32 bits per pixel. The arithmetic is int, so at 64bpp any width
        /// above 33,554,431 overflows.
        /// </summary>
        public static int GetStride(this System.Drawing.Imaging.BitmapData bmp)
        {
            return bmp.PixelFormat switch
            {
                System.Drawing.Imaging.PixelFormat.Format1bppIndexed => ((bmp.Width * 1 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format4bppIndexed => ((bmp.Width * 4 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format8bppIndexed => ((bmp.Width * 8 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format16bppGrayScale or System.Drawing.Imaging.PixelFormat.Format16bppRgb555 or System.Drawing.Imaging.PixelFormat.Format16bppRgb565 or System.Drawing.Imaging.PixelFormat.Format16bppArgb1555 => ((bmp.Width * 16 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb => ((bmp.Width * 24 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb or System.Drawing.Imaging.PixelFormat.Format32bppArgb or System.Drawing.Imaging.PixelFormat.Format32bppPArgb => ((bmp.Width * 32 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format48bppRgb => ((bmp.Width * 48 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format64bppArgb or System.Drawing.Imaging.PixelFormat.Format64bppPArgb => ((bmp.Width * 64 + 31) & ~31) / 8,
                _ => ((bmp.Width * 32 + 31) & ~31) / 8,// other or exotic formats: assume 32 bits per pixel
            };
        }

        /// <summary>
        /// Uses the same table as the BitmapData overload, for callers that have only a width and a
        /// format. At 24bpp, width 10 gives 240 bits, which rounds up to 256 bits, or 32 bytes.
        /// </summary>
        public static int GetStride(this int width, System.Drawing.Imaging.PixelFormat format)
        {
            return format switch
            {
                System.Drawing.Imaging.PixelFormat.Format1bppIndexed => ((width * 1 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format4bppIndexed => ((width * 4 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format8bppIndexed => ((width * 8 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format16bppGrayScale or System.Drawing.Imaging.PixelFormat.Format16bppRgb555 or System.Drawing.Imaging.PixelFormat.Format16bppRgb565 or System.Drawing.Imaging.PixelFormat.Format16bppArgb1555 => ((width * 16 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb => ((width * 24 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format32bppRgb or System.Drawing.Imaging.PixelFormat.Format32bppArgb or System.Drawing.Imaging.PixelFormat.Format32bppPArgb => ((width * 32 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format48bppRgb => ((width * 48 + 31) & ~31) / 8,
                System.Drawing.Imaging.PixelFormat.Format64bppArgb or System.Drawing.Imaging.PixelFormat.Format64bppPArgb => ((width * 64 + 31) & ~31) / 8,
                _ => ((width * 32 + 31) & ~31) / 8,// other or exotic formats: assume 32 bits per pixel
            };
        }

        /// <summary>
        /// Patterns are tested in order and the first match wins, so a device implementing several
        /// listed interfaces maps to the earliest one. Both LabJack interfaces map to the same
        /// value, and anything matching none gives NONE.
        /// </summary>
        public static HardwareDeviceType GetDeviceType(this IDeviceBase device)
        {
            return device switch
            {
                ILightSource => HardwareDeviceType.LightSource,
                IValve => HardwareDeviceType.Valve,
                ICamera => HardwareDeviceType.Camera,
                ITemperatureController => HardwareDeviceType.TempController,
                IPressureSensor => HardwareDeviceType.PressureSensor,
                IMicroscope => HardwareDeviceType.Microscope,
                IPump => HardwareDeviceType.Pump,
                ILabJackAnalogSubDevice => HardwareDeviceType.LabJack,
                ILabJackDevice => HardwareDeviceType.LabJack,
                _ => HardwareDeviceType.NONE,
            };
        }
    }

}
