using System;
using System.Collections.Generic;
using GeneralServices;

namespace CalsaLin
{
    /// <inheritdoc />
    public class PumpConfig : DeviceConfigBase
    {
        #region Public Fields

        /// <summary> The Default Baud Rate of the Pump </summary>
        public int DefaultBaud = 115200;

        #endregion

        #region Enum

        /// <summary> Enum of Pump Types </summary>
        public enum EnumTypes
        {
            /// <summary>
            /// GetEnumType(int) casts directly, so these positions are the stored type numbers;
            /// reordering them changes what saved numbers mean.
            /// </summary>
            Cetoni,
            HarvardDouble,
            HarvardSingle,
            Chemyx,
            ISCO
        }

        #endregion

        #region Private Fields

        private readonly EnumTypes Type;
        /// <summary>
        /// Cetoni is the only type left without serial; it is instead marked as having a serial
        /// number.
        /// </summary>
        private bool UsesSerial = false;
        private readonly bool hasSerialNumber = false;

        #endregion

        #region Constructor

        /// <summary> constructor for pump config </summary>
        /// <param name="type"> type of pump </param>
        /// <param name="enable">Whether this config is Enabled</param>
        public PumpConfig(EnumTypes type, bool enable = false) : base(enable)
        {
            Type = type;
            switch (Type)
            {
                case EnumTypes.Chemyx:
                case EnumTypes.HarvardDouble:
                case EnumTypes.HarvardSingle:
                case EnumTypes.ISCO:
                    SetSerial();
                    break;
            }

            if (Type == EnumTypes.Cetoni) hasSerialNumber = true;
        }

        #endregion
        
        #region Statics

        /// <summary>Get the Enum Type for an Int Type</summary>
        /// <param name="type">The Int Type</param>
        public static EnumTypes GetEnumType(int type) => (EnumTypes)type;

        #endregion

        #region Overrided and Other Methods

        /// <summary>Convert the config to a string</summary>
        public override string ToString() => GetLabel();

        /// <summary> set that this is a serial pump </summary>
        public void SetSerial()
        {
            UsesSerial = true;
            switch (Type)
            {
                // default baud set by pump type
                case EnumTypes.Chemyx:
                    DefaultBaud = 38400;
                    break;
                case EnumTypes.HarvardDouble:
                case EnumTypes.HarvardSingle:
                    DefaultBaud = 115200;
                    break;
                case EnumTypes.ISCO:
                    DefaultBaud = 115200;
                    break;
            }
        }

        /// <summary> gets default baud of set pump </summary>
        /// <returns> baud rate of device </returns>
        public int GetDefaultBaud() => DefaultBaud;

        /// <inheritdoc />
        public override int GetTypeInt() => (int)Type;
        
        /// <inheritdoc />
        public override string GetLabel() => EnumHelper.Description(Type);

        /// <summary> whether pump uses serial </summary>
        /// <returns> returns whether uses serial </returns>
        public bool GetSerial() => UsesSerial;

        /// <summary>Whether the Pump is an ISCO Pump</summary>
        public bool IsISCO() => Type == EnumTypes.ISCO;
        
        /// <summary> Whether is a double pump </summary>
        /// <returns> Whether the pump is a double harvard </returns>
        public bool IsHarvardDual() => Type == EnumTypes.HarvardDouble;

        /// <summary>gets whether pump has serial number</summary>
        public bool HasSerialNumber() => hasSerialNumber;

        /// <summary>Gets the list of pump letters</summary>
        public static List<string> GetLetterList(char highest = 'D')
        {
            List<string> letterList = new();
            // "A" up to highest, e.g. 'D' gives A, B, C, D. If highest is below 'A' the list is
            // empty.
            for (var letter = 'A'; letter <= highest; letter++)
            {
                letterList.Add(letter.ToString());
            }

            return letterList;
        }

        /// <summary> gets the enum type from string </summary>
        /// <param name="type"> the type of pump </param>
        /// <returns> the type of pump </returns>
        public static EnumTypes GetEnumType(string type)
        {
            if (type == "Cetoni") return EnumTypes.Cetoni;
            // "Harvard" always maps to the single pump; the double pump cannot be chosen by name,
            // and matching is case sensitive.
            if (type == "Harvard") return EnumTypes.HarvardSingle;
            if (type == "Chemyx") return EnumTypes.Chemyx;
            if (type == "ISCO") return EnumTypes.ISCO;

            throw new ArgumentException("Invalid pump type");
        }

        #endregion
    }
}
