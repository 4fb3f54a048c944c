/*
 * Adds a serial port to a pump: ComPort and BaudRate are kept on a SerialDevice, loaded from
 * string property values, written back as strings for saving, and reported as unitless. Each of
 * these methods handles its own two keys and passes everything else to the base pump class.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.SERIAL)]
    public abstract class SerialPumpBase : PumpBase, ISerialDevice
    {
        #region Implementing interface
        protected SerialDevice Serial = new SerialDevice();
        private bool disposed = false;


        [ConfigurableProperty]
        public string ComPort
        {
            get => Serial.ComPort;
            set => Serial.ComPort = value;
        }
        [ConfigurableProperty]
        public int BaudRate
        {
            get => Serial.BaudRate;
            set => Serial.BaudRate = value;
        }
        protected SerialPort Sport => Serial.sport;
        #endregion


        protected SerialPumpBase() : base()
        {
        }

        /// <summary>
        /// A null dictionary is ignored. Keys are matched case-sensitively against the property
        /// names, and every pair is also passed to the base class afterwards.
        /// </summary>
        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            if (propertyValues == null)
                return;
            foreach (var kvp in propertyValues)
            {
                switch (kvp.Key)
                {
                    case nameof(ComPort):  // Case-sensitive
                        {
                            // A null value keeps the current port instead of clearing it.
                            ComPort = kvp.Value ?? ComPort;
                            break;
                        }
                    case nameof(BaudRate):  // Case-sensitive
                        {
                            // A baud text that does not parse, such as "fast", is skipped and the
                            // current rate stays.
                            if (int.TryParse(kvp.Value, out int baud))
                            {
                                BaudRate = baud;
                            }
                            break;
                        }
                }
            }

            base.ConfigureProperties(propertyValues);
        }


        /// <summary>
        /// The inverse of ConfigureProperties, so that saved values load back through it: BaudRate
        /// 19200 is saved as "19200".
        /// </summary>
        public override string GetSaveableValue(string propertyName)
        {
            return propertyName switch
            {
                nameof(ComPort) => ComPort,
                nameof(BaudRate) => BaudRate.ToString(),
                _ => base.GetSaveableValue(propertyName)
            };
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The serial device is released before
        /// the base pump.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources
                    Serial.Dispose();
                    base.Dispose(true);
                }

                disposed = true;
            }
        }

        public override Units.Type GetPropertyUnits(string propertyName)
        {
            return propertyName switch
            {
                nameof(ComPort) => Units.Type.NONE, // could be COM5, COM6, COM7, etc.
                nameof(BaudRate) => Units.Type.NONE, // 9600, 19200, 56000, 1000Kbps
                _ => base.GetPropertyUnits(propertyName)
            };
        }
    }
}
