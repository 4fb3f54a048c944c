/*
 * Describes one temperature-controller kind and works out its connection needs once, in the
 * constructor: serial, LabJack, differential input, group control and serial number. Getters
 * expose these flags. Only the serial and LabJack flags can be switched on after construction,
 * through SetSerial and SetLabJack. GetTypeInt and GetLabel fill the DeviceConfigBase contract
 * with the enum's int and its Description.
 */
using System;
using System.ComponentModel;
using GeneralServices;

namespace CalsaLin
{
    public class TemperatureControllerConfig : DeviceConfigBase
    {

        /// <summary>
        /// These ints are what GetTypeInt returns and what GetEnumType casts back, so changing a
        /// number changes both directions of the mapping.
        /// </summary>
        public enum EnumTypes
        {
            /// <summary>
            /// Carries no Description attribute, unlike PeldenorPT or TempGroup, so GetLabel relies on
            /// how the Description extension handles a missing attribute.
            /// </summary>
            Peldenor = 0,
            [Description("Peldenor Platinum PT")]
            PeldenorPT = 1,
            [Description("Peldenor Hybrid")]
            PeldenorHybrid = 2,
            LinearLabJack = 3,
            DifferentialLabJack = 4,
            [Description("Temp Group Control")]
            TempGroup = 5,
            JulaboME = 6
        }
        /// <summary>
        /// Assigned only in the constructor; every flag below is derived from it.
        /// </summary>
        private readonly EnumTypes Type;



        /// <summary>
        /// Not readonly, unlike the flags below, so that SetSerial can set it after construction.
        /// </summary>
        private bool UsesSerial = false;
        private bool UsesLabJack = false;
        private readonly bool IsDifferential = false;
        private readonly bool NeedsSerialNumber = false;
        private readonly bool NeedsGroups = false;

        /// <summary>
        /// A bare cast with no range check, so an int such as 7 yields an undefined EnumTypes value
        /// instead of throwing.
        /// </summary>
        public static EnumTypes GetEnumType(int type) { return (EnumTypes)type; }
        private int DefaultBaud = 38400;

        public TemperatureControllerConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;
            // Both LabJack kinds set UsesLabJack through SetLabJack.
            if (Type == EnumTypes.LinearLabJack || Type == EnumTypes.DifferentialLabJack)
            {
                SetLabJack();
                NeedsGroups = false;
            }
            // The differential kind passes the check above as well, so it ends with UsesLabJack
            // and IsDifferential both true.
            if (Type == EnumTypes.DifferentialLabJack)
            {
                IsDifferential = true;
                NeedsGroups = false;
            }
            if (Type == EnumTypes.Peldenor)
            {
                UsesSerial = true;
                NeedsSerialNumber = false;
                NeedsGroups = false;
            }
            if (Type == EnumTypes.PeldenorPT || Type == EnumTypes.PeldenorHybrid)
            {
                UsesSerial = true;
                NeedsSerialNumber = false;
                NeedsGroups = false;
            }
            if (Type == EnumTypes.JulaboME)
            {
                UsesSerial = true;
                NeedsSerialNumber = false;
                NeedsGroups = false;
            }
            // TempGroup is the only kind that sets NeedsGroups to true, and it uses neither serial
            // nor LabJack.
            if (Type == EnumTypes.TempGroup)
            {
                UsesSerial = false;
                NeedsSerialNumber = false;
                NeedsGroups = true;
            }
        }
        /// <summary>
        /// Can only turn the flag on; there is no way to clear it again.
        /// </summary>
        public void SetSerial()
        {
            UsesSerial = true;
        }
        public void SetLabJack()
        {
            UsesLabJack = true;
        }


        #region DeviceConfigBase

        public override int GetTypeInt()
        {
            return (int)Type;
        }

        /// <summary>
        /// Returns the value's Description attribute, such as "Temp Group Control" for TempGroup.
        /// </summary>
        public override string GetLabel()
        {
            return Type.Description();
        }
        #endregion

        public bool GetSerial()
        {
            return UsesSerial;
        }

        /// <summary>
        /// PeldenorPT and PeldenorHybrid use 19200 and JulaboME uses 9600. Every other kind gets
        /// DefaultBaud, 38400, even non-serial kinds such as LabJack and TempGroup.
        /// </summary>
        public int GetDefaultBaud()
        {
            if (Type == EnumTypes.PeldenorPT || Type == EnumTypes.PeldenorHybrid)
            {
                return 19200;
            }
            else if (Type == EnumTypes.JulaboME)
            {
                return 9600;
            }
            return DefaultBaud;
        }

        public bool GetLabJack()
        {
            return UsesLabJack;
        }

        /// <summary>
        /// Internal, as are the two getters below, so only code in this assembly can read these
        /// flags.
        /// </summary>
        internal bool GetSerialNumber()
        {
            return NeedsSerialNumber;
        }
        internal bool GetGroups()
        {
            return NeedsGroups;
        }

        internal bool GetDifferential()
        {
            return IsDifferential;
        }
    }
}
