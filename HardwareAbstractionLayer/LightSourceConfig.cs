/*
 * Describes the XCite light source type for the factory: its integer id, its label, a default baud
 * of 19200, and that it uses a serial port but needs no serial number.
 */
using GeneralServices;
using System;

namespace CalsaLin
{
    public class LightSourceConfig : DeviceConfigBase
    {
        private readonly EnumTypes Type;

        public enum EnumTypes
        {
            XCite
        }

        /// <summary>
        /// Casts without a range check, so 0 gives XCite and any other int gives an unnamed enum
        /// value.
        /// </summary>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;

        private bool UsesSerial = false;
        private readonly bool NeedsSerialNumber = false;
        private int DefaultBaud = 19200;

        public LightSourceConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;

            if (Type == EnumTypes.XCite)
            {
                UsesSerial = true;
                NeedsSerialNumber = false;
            }
        }

        public void SetSerial() => UsesSerial = true;
        public override int GetTypeInt() => (int)Type;
        public override string GetLabel() => EnumHelper.Description(Type);
        public bool GetSerial() => UsesSerial;
        public int GetDefaultBaud() => DefaultBaud;
        internal bool GetSerialNumber() => NeedsSerialNumber;
    }
}
