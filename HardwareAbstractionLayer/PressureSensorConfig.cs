/*
 * Describes the five pressure sensor types for a factory. For each type it holds the integer id,
 * the label and a default baud of 115200. It also holds flags for serial port use, LabJack,
 * differential input, serial number and virtual sensor. The constructor sets the flags from the
 * type, and the getters expose them, several only inside the assembly.
 */
using GeneralServices;
using System;
using System.ComponentModel;

namespace CalsaLin
{
    public class PressureSensorConfig : DeviceConfigBase
    {
        private readonly EnumTypes Type;

        /// <summary>
        /// Values run from 0 to 4 in order, so XtalX is 3; these ints are what GetTypeInt returns.
        /// </summary>
        public enum EnumTypes
        {
            Peldenor,
            /// <summary>
            /// These attributes give readable text for three values; Peldenor and XtalX have none.
            /// </summary>
            [Description("LabJack Single Ended")]
            LabJackSingledEnded,
            [Description("LabJack Differential")]
            LabJackDifferential,
            XtalX,
            [Description("Virtual Relative Sensor")]
            VirtualRelativeSensor,
        }

        /// <summary>
        /// Casts without a range check, so 5 or -1 give unnamed values.
        /// </summary>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;

        private bool UsesSerial = false;
        private bool UsesLabJack = false;
        private bool IsDifferential = false;
        private bool NeedsSerialNumber = false;
        private bool IsVirtual = false;

        /// <summary>
        /// Public and writable; GetDefaultBaud returns whatever it holds.
        /// </summary>
        public int DefaultBaud = 115200;

        public PressureSensorConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;
            // The LabJack types differ only in IsDifferential. Peldenor and XtalX need a serial
            // number. No type sets UsesSerial here; only SetSerial does.
            if (Type == EnumTypes.LabJackDifferential)
            {
                SetLabJack();
                IsDifferential = true;
            }
            if (Type == EnumTypes.LabJackSingledEnded)
            {
                SetLabJack();
                IsDifferential = false;
            }
            if (Type == EnumTypes.Peldenor)
            {
                NeedsSerialNumber = true;
            }
            if (Type == EnumTypes.XtalX)
            {
                NeedsSerialNumber = true;
            }
            if (Type == EnumTypes.VirtualRelativeSensor)
            {
                IsVirtual = true;
            }
        }

        public void SetSerial() => UsesSerial = true;
        public int GetDefaultBaud() => DefaultBaud;
        /// <summary>
        /// SetLabJack only turns the flag on; nothing in this class turns it off.
        /// </summary>
        public void SetLabJack() => UsesLabJack = true;
        public override int GetTypeInt() => (int)Type;
        public override string GetLabel() => EnumHelper.Description(Type);
        public bool GetSerial() => UsesSerial;
        public bool GetLabJack() => UsesLabJack;
        internal bool GetSerialNumber() => NeedsSerialNumber;
        internal bool GetDifferential() => IsDifferential;
        internal bool GetVirtual() => IsVirtual;
    }
}
