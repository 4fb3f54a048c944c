/*
 * Keeps a managed byte array pinned in memory and wraps it in a System.Drawing Bitmap built over
 * that same memory, so bytes written to Bits appear directly in the image. Init sizes the buffer
 * from GetStride and runs in both constructors, before FrameToBMP can fill it. FrameToBMP converts
 * little-endian 16-bit monochrome samples row by row into Bits, choosing a row routine by the
 * Bitmap's pixel format, either sequentially or with rows interleaved across Parallel.For workers.
 * Dispose releases the pin and the Bitmap once, guarded by Disposed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Size = System.Drawing.Size;

namespace GeneralServices
{
    //
    // Summary:
    //     Allows fast LockBits() manipulations of an image through bits array
    public class DirectBitmap : IDisposable
    {
        //
        // Summary:
        //     Allows fast LockBits() manipulations of an image through bits array
        public System.Drawing.Bitmap Bitmap { get; private set; }

        //
        // Summary:
        //     Bitmap image data buffer
        public byte[] Bits { get; private set; }

        //
        // Summary:
        //     Cleanup resources after dispose
        public bool Disposed { get; private set; }

        //
        // Summary:
        //     Height of the bitmap data
        public int Height { get; private set; }

        //
        // Summary:
        //     Width of the bitmap data
        public int Width { get; private set; }

        //
        // Summary:
        //     Line skip value; Width * bytes per pixel, padded to 4 bytes
        public int Stride { get; private set; }

        //
        // Summary:
        //     Handle for the bitmap pinned into GC
        protected GCHandle BitsHandle { get; private set; }

        //
        // Summary:
        //     Constructor to create direct bitmaps of the given pixel format
        //
        // Parameters:
        //   size:
        //     Bitmap's dimentions
        public DirectBitmap(Size size, System.Drawing.Imaging.PixelFormat format)
        {
            Init(size.Width, size.Height, format);
        }

        //
        // Summary:
        //     Constructor to create direct bitmaps of the given pixel format
        //
        // Parameters:
        //   width:
        //     Bitmap's width
        //
        //   height:
        //     Bitmap's height
        public DirectBitmap(int width, int height, System.Drawing.Imaging.PixelFormat format)
        {
            Init(width, height, format);
        }

        /// <summary>
        /// Stride is computed first because both the buffer length and the Bitmap constructor
        /// depend on it. For example, width 10 in Format24bppRgb gives a 32-byte stride, so height
        /// 5 allocates 160 bytes.
        /// </summary>
        private void Init(int width, int height, System.Drawing.Imaging.PixelFormat format)
        {
            this.Stride = GetStride(width, format);

            Width = width;
            Height = height;
            Bits = new byte[Stride * height];
            // Pinning stops the garbage collector from moving the array while the Bitmap reads
            // pixels through the address taken from it. The handle stays allocated until Dispose
            // frees it.
            BitsHandle = GCHandle.Alloc(Bits, GCHandleType.Pinned);
            IntPtr begin = BitsHandle.AddrOfPinnedObject();
            // The Bitmap is created over begin rather than over its own buffer, which is what lets
            // writes to Bits change the image without a LockBits call.
            Bitmap = new System.Drawing.Bitmap(width, height, Stride, format, begin);
        }

        /// <summary>
        /// Reads row y of the source as little-endian byte pairs and shifts each sample right by
        /// shift. The result goes into the low byte of each 2-byte destination pixel, and the high
        /// byte is left as it was. The loop stops at the end of the source row or at the end of
        /// Bits. For example, bitdepth 12 gives shift 4, so bytes 0x34, 0x0A form 0x0A34, and
        /// 0x0A34 &gt;&gt; 4 = 0xA3.
        /// </summary>
        private static void ProcessScanLine_GRAY_16(byte[] dstData, int dstStride, byte[] srcData, int srcStride, short shift, int y)
        {
            // for non-parallel processing -> y = (scanNum * tN) + tIdx;   /*  scanNum > 0 */
            int maxCnt = (y + 1) * srcStride;

            // convert from mono 16 bit image to 8 bit image
            for (int i = y * srcStride, j = y * dstStride; i < maxCnt && j < dstData.Length; i += 2, j += 2)
            {
                UInt16 px16 = (UInt16)((srcData[i + 1] << 8) | (srcData[i]));  // Little endian
                dstData[j] = (byte)(px16 >> shift);
            }
        }

        private static void ProcessScanLine_RGB_FROM_16(byte[] dstData, int dstStride, byte[] srcData, int srcStride, short shift, int y)
        {
            // With shift 0 the sample spans the full 16 bits, so its high byte already holds its
            // top 8 bits. That byte is copied to all three channels without building the 16-bit
            // value. This branch is bounded only by the end of the source row.
            if (shift == 0)
            {
                for (int i = (y * srcStride), j = (y * dstStride); i < (y + 1) * srcStride; i += 2, j += 3)
                {
                    dstData[j] = srcData[i + 1];
                    dstData[j + 1] = srcData[i + 1];
                    dstData[j + 2] = srcData[i + 1];
                }

                return;
            }

            // convert from mono 16 bit image to 8 bit image
            // for non-parallel processing -> y = (scanNum * tN) + tIdx;   /*  scanNum > 0 */
            int maxCnt = (y + 1) * srcStride;
            // Writes the same byte to all three channels of each 3-byte RGB pixel.
            for (int i = y * srcStride, j = y * dstStride; i < maxCnt && j < dstData.Length; i += 2, j += 3)
            {
                UInt16 px16 = (UInt16)((srcData[i + 1] << 8) | (srcData[i]));  // Little endian
                dstData[j] = (byte)(px16 >> shift);
                dstData[j + 1] = dstData[j];
                dstData[j + 2] = dstData[j];
            }
        }

        /// <summary>
        /// Expands each 2-byte sample into a 6-byte pixel made of three identical 16-bit channels.
        /// </summary>
        private static void ProcessScanLine_RGB48_FROM_16(byte[] dstData, int dstStride, byte[] srcData, int srcStride, short shift, int y)
        {
            // Trivial Byte-wise copy; Most efficient path
            if (shift == 0)
            {
                for (int i = (y * srcStride), j = (y * dstStride); i < (y + 1) * srcStride; i += 2, j += 6)
                {
                    dstData[j] = srcData[i];
                    dstData[j + 1] = srcData[i + 1];
                    dstData[j + 2] = srcData[i];
                    dstData[j + 3] = srcData[i + 1];
                    dstData[j + 4] = srcData[i];
                    dstData[j + 5] = srcData[i + 1];
                }

                return;
            }


            // for non-parallel processing -> y = (scanNum * tN) + tIdx;   /*  scanNum > 0 */
            int maxCnt = (y + 1) * srcStride;

            for (int i = y * srcStride, j = y * dstStride; i < maxCnt && j < dstData.Length; i += 2, j += 6)
            {
                // A UInt32 holds the value so the left shift cannot lose bits, and only the low 16
                // bits are written. For example, bitdepth 12 gives shift 4, so 0x0A34 becomes
                // 0xA340: byte 0x40 goes to j and byte 0xA3 goes to j+1.
                UInt32 px16 = (UInt32)(srcData[i + 1] << 8);  // Little endian
                px16 |= srcData[i];                     // Little endian
                px16 <<= shift;                             // Reescale

                // The sample goes to all three 16-bit channels of each 6-byte pixel, low byte first.
                dstData[j] = (byte)(px16 & 0xFF);
                dstData[j + 1] = (byte)(px16 >> 8);
                dstData[j + 2] = dstData[j];
                dstData[j + 3] = dstData[j + 1];
                dstData[j + 4] = dstData[j];
                dstData[j + 5] = dstData[j + 1];
            }
        }

        /// <summary>
        /// Copies each sample unchanged into the B, G and R channels of an 8-byte pixel and sets
        /// alpha to 0xFFFF. The shift argument is not read here.
        /// </summary>
        private static void ProcessScanLine_ARGB64_FROM_16(byte[] dstData, int dstStride, byte[] srcData, int srcStride, short shift, int y)
        {
            for (int i = (y * srcStride), j = (y * dstStride); i < (y + 1) * srcStride && j < dstData.Length; i += 2, j += 8)
            {
                dstData[j] = srcData[i];        // B LSB
                dstData[j + 1] = srcData[i + 1];// B MSB
                dstData[j + 2] = srcData[i];    // G LSB
                dstData[j + 3] = srcData[i + 1];// G MSB
                dstData[j + 4] = srcData[i];    // R LSB
                dstData[j + 5] = srcData[i + 1];// R MSB
                dstData[j + 6] = 0xFF;        // Alpha LSB
                dstData[j + 7] = 0xFF;        // Alpha MSB
            }
        }

        /// <summary>
        /// Replaces Bitmap with a 16bpp grayscale image built directly over the caller's sourceData
        /// pointer, using this object's Stride. After this call the image no longer reads from
        /// Bits, and sourceData must stay valid for as long as Bitmap is used.
        /// </summary>
        public void FrameToTiff(IntPtr sourceData, Size imageSize)
        {
            int tN = Math.Min(Environment.ProcessorCount, 16);

            // set native Bitmap pointer to sourceData
            Bitmap = new System.Drawing.Bitmap(
                 imageSize.Width,
                 imageSize.Height,
                 this.Stride,
                 System.Drawing.Imaging.PixelFormat.Format16bppGrayScale,
                 sourceData);
        }

        /// <summary>
        /// srcData must hold width*2 bytes per row, with each pixel stored as a little-endian
        /// 16-bit sample. Rows are written into Bits at this object's Stride, according to the
        /// Bitmap's pixel format.
        /// </summary>
        public void FrameToBMP(byte[] srcData, Size imageSize, PL_IMAGE_FORMATS srcFmt, short bitdepth, bool useParallelProcessing)
        {
            int tN = Environment.ProcessorCount;

            int width = imageSize.Width;
            int height = imageSize.Height;
            int dstStride = this.Stride;

            // shift is the number of unused high bits in each sample. Bitdepth 12 gives shift 4;
            // bitdepth 16 gives shift 0, which selects the plain-copy branches of the RGB
            // routines.
            short shift = (short)(16 - bitdepth);

            switch (srcFmt)
            {
                case PL_IMAGE_FORMATS.PL_IMAGE_FORMAT_MONO16:
                // Both source formats are read the same way, as two bytes per pixel.
                case PL_IMAGE_FORMATS.PL_IMAGE_FORMAT_IEEE754SINGLEBITEWISE:
                    {
                        int srcStride = width * 2;

                        int dstWidth = GetStride(width, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);

                        // Each of the tN workers handles rows tIdx, tIdx+tN, tIdx+2*tN and so on.
                        // For example, with tN 4 and height 10, worker 1 converts rows 1, 5 and 9.
                        // Every row belongs to exactly one worker and each routine writes only its
                        // own row, so no locking is used. If the pixel format matches none of the
                        // listed branches, this path converts nothing.
                        if (useParallelProcessing)
                        {
                            if (Bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format16bppGrayScale)
                            {
                                Parallel.For(0, tN, tIdx =>
                                {
                                    int y = tIdx;
                                    while (y < height)
                                    {
                                        ProcessScanLine_GRAY_16(Bits, dstStride, srcData, srcStride, shift, y);
                                        y += tN;
                                    }
                                });
                            }
                            else if (Bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                            {
                                Parallel.For(0, tN, tIdx =>
                                {
                                    int y = tIdx;
                                    while (y < height)
                                    {
                                        ProcessScanLine_RGB_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                        y += tN;
                                    }
                                });
                            }
                            else if (Bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                            {
                                Parallel.For(0, tN, tIdx =>
                                {
                                    int y = tIdx;
                                    while (y < height)
                                    {
                                        ProcessScanLine_RGB48_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                        y += tN;
                                    }
                                });
                            }
                            else if (Bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb
                                  || Bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppPArgb)
                            {

                                Parallel.For(0, tN, tIdx =>
                                {
                                    int y = tIdx;
                                    while (y < height)
                                    {
                                        ProcessScanLine_ARGB64_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                        y += tN;
                                    }
                                });
                            }
                        }

                        else
                        {
                            // The sequential path picks the routine by the Bitmap's pixel format,
                            // falling back to the gray routine for other formats. The format is
                            // read from the Bitmap once, not for every row.
                            var pixelFormat = Bitmap.PixelFormat;
                            for (int y = 0; y < height; y++)
                            {
                                if (pixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                                    ProcessScanLine_RGB_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                else if (pixelFormat == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                                    ProcessScanLine_RGB48_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                else if (pixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppArgb
                                      || pixelFormat == System.Drawing.Imaging.PixelFormat.Format64bppPArgb)
                                    ProcessScanLine_ARGB64_FROM_16(Bits, dstStride, srcData, srcStride, shift, y);
                                else
                                    ProcessScanLine_GRAY_16(Bits, dstStride, srcData, srcStride, shift, y);
                            }
                        }

                        break;
                    }

                // Any source format other than the two cases above throws before Bits is touched.
                default:
                    throw new Exception("Unsupported input data format");
            }
        }

        /// <summary>
        /// Rounds the bits in one row up to a multiple of 32, then converts to bytes. For example,
        /// width 3 at 24 bpp is 72 bits; 72 % 32 = 8, so 24 bits of padding are added, giving 96
        /// bits, which is 12 bytes. Width 10 at 16 bpp is 160 bits with no padding, which is 20
        /// bytes. Formats not listed are sized as 32 bpp.
        /// </summary>
        public static int GetStride(int width, System.Drawing.Imaging.PixelFormat format)
        {
            // Multiply by: BitsPerPixel(x.PixelFormat) / 8
            int strideFormula(int bpp) => (width * (bpp) + ((32 - (width * (bpp) % 32)) % 32)) / 8;

            int stride = format switch
            {
                System.Drawing.Imaging.PixelFormat.Format1bppIndexed => strideFormula(1),
                System.Drawing.Imaging.PixelFormat.Format4bppIndexed => strideFormula(4),
                System.Drawing.Imaging.PixelFormat.Format8bppIndexed => strideFormula(8),

                System.Drawing.Imaging.PixelFormat.Format16bppRgb555 or System.Drawing.Imaging.PixelFormat.Format16bppRgb565 or
                System.Drawing.Imaging.PixelFormat.Format16bppArgb1555 or System.Drawing.Imaging.PixelFormat.Format16bppGrayScale => strideFormula(16),

                System.Drawing.Imaging.PixelFormat.Format24bppRgb => strideFormula(24),

                System.Drawing.Imaging.PixelFormat.Format32bppRgb or System.Drawing.Imaging.PixelFormat.Format32bppArgb or
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb => strideFormula(32),

                System.Drawing.Imaging.PixelFormat.Format48bppRgb => strideFormula(48),

                System.Drawing.Imaging.PixelFormat.Format64bppArgb or System.Drawing.Imaging.PixelFormat.Format64bppPArgb => strideFormula(64),

                // Default to Format32bppRgb
                _ => strideFormula(32)
            };

            return stride;
        }

        /// <summary>
        /// Setting Disposed first makes later calls return at once. The IsAllocated check means an
        /// unallocated handle is skipped. Freeing the handle unpins Bits so the garbage collector
        /// can move or reclaim it.
        /// </summary>
        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            if (BitsHandle.IsAllocated) BitsHandle.Free();
            Bitmap.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
