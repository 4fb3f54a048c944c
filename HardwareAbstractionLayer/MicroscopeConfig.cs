/*
 * Describes the ASI_TG1000 microscope type for the factory: its integer id, its label, a default
 * baud of 115200, and serial use, which the constructor turns on for that type.
 */
using GeneralServices;
using System;

namespace CalsaLin
{
    public class MicroscopeConfig : DeviceConfigBase
    {
        private readonly EnumTypes Type;

        public enum EnumTypes
        {
            ASI_TG1000
        }

        /// <summary>
        /// Casts without a range check, so 0 is ASI_TG1000 and other ints give unnamed values.
        /// </summary>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;

        private bool UsesSerial = false;

        /// <summary>
        /// Public and writable, so callers can change the baud that GetDefaultBaud reports.
        /// </summary>
        public int DefaultBaud = 115200;

        public MicroscopeConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;

            if (Type == EnumTypes.ASI_TG1000)
            {
                SetSerial();
            }
        }

        public void SetSerial() => UsesSerial = true;
        public int GetDefaultBaud() => DefaultBaud;
        public bool GetSerial() => UsesSerial;
        public override int GetTypeInt() => (int)Type;
        public override string GetLabel() => EnumHelper.Description(Type);
    }
}
