using System;
using System.Collections.Generic;

namespace Peldenor.Products
{
    /// <summary>
    ///   Collects the bytes a transducer streams and cuts them into readings. Each reading is a
    ///   cycle synchronization byte followed by the pressure as a 4-byte little-endian float, the
    ///   same payload as the "B" reply. A reading counts once the next reading's synchronization
    ///   byte is in, so the parser locks onto the frame boundaries even when it starts mid-frame.
    /// </summary>
    public class UsbhStreamingMeasurementsBuffer
    {
        public const byte SyncByte = 0xAA;
        public const int FrameLength = 5;

        private readonly byte[] data;
        private int count;

        public UsbhStreamingMeasurementsBuffer(int capacity)
        {
            this.data = new byte[capacity];
        }

        public int Count
        {
            get { return this.count; }
        }

        /// <summary>
        ///   Reads once into the free end of the buffer with the given read function
        ///   (for example Stream.Read).
        /// </summary>
        public void ReadFrom(Func<byte[], int, int, int> read)
        {
            this.count += read(this.data, this.count, this.data.Length - this.count);
        }

        /// <summary>
        ///   Returns the readings whose frames are complete and drops their bytes; a frame not yet
        ///   confirmed stays for the next pass.
        /// </summary>
        public IEnumerable<double> ParseMeasurements()
        {
            List<double> readings = new List<double>();
            byte[] floatBytes = new byte[4];
            int start = 0;

            while (start + FrameLength < this.count)
            {
                if (this.data[start] == SyncByte && this.data[start + FrameLength] == SyncByte)
                {
                    Array.Copy(this.data, start + 1, floatBytes, 0, 4);
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(floatBytes);

                    readings.Add(BitConverter.ToSingle(floatBytes, 0));
                    start += FrameLength;
                }
                else
                {
                    start++;
                }
            }

            Array.Copy(this.data, start, this.data, 0, this.count - start);
            this.count -= start;
            return readings;
        }

        public void ClearBuffer()
        {
            this.count = 0;
        }
    }
}
