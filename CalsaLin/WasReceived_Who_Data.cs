/*
 * Tuple with named accessors for WasReceived, Who, a byte payload and a line-ending flag that
 * defaults to true.
 */
using System;

namespace CalsaLin
{
    public class WasReceived_Who_Data : Tuple<bool, int, byte[], bool>
    {
        public bool WasReceived => Item1;
        public int Who => Item2;
        public byte[] Data => Item3;
        public bool UseCRLF => Item4;

        public WasReceived_Who_Data(bool wasReceived, int who, byte[] data, bool useCRLF = true)
            : base(wasReceived, who, data, useCRLF)
        {
        }

        /// <summary>
        /// Clones the byte array so the copy's payload is separate from the original's; Data must
        /// not be null.
        /// </summary>
        public static WasReceived_Who_Data Copy(WasReceived_Who_Data tuple)
        {
            return new WasReceived_Who_Data(tuple.WasReceived, tuple.Who, (byte[])tuple.Data.Clone(), tuple.UseCRLF);
        }
    }
}
