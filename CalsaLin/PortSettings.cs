/*
 * Holds serial-port parameters and moves them between a SerialPort and an XML file.
 * WritePortDetails copies them into a port only while it is closed, ReadPortDetails builds
 * settings from a port, and Save and Load serialize them with XmlSerializer. Load falls back to
 * the parameterless constructor's defaults when the file is missing or cannot be read, so a caller
 * always gets an object.
 */
using System;
using System.IO.Ports;
using System.Xml.Serialization;
using System.IO;

namespace CalsaLin
{
    /// <summary>
    /// This class facilitates the serial port creation process
    /// </summary>
    [Serializable]
    public class PortSettings
    {
        /// <summary>
        /// Both constructors overwrite this initializer, so it only shows the default value.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        public Handshake Handshake { get; set; }
        public Parity Parity { get; set; }
        public string PortName { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public string FormName { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }

        public PortSettings( int baudRate, Handshake handShake, Parity parity, string portName, int dataBits, StopBits stopBits, string formName, int readTimeout, int writeTimeout )
        {
            BaudRate = baudRate;
            Handshake = handShake;
            Parity = parity;
            PortName = portName;
            DataBits = dataBits;
            StopBits = stopBits;
            FormName = formName;
            ReadTimeout = readTimeout;
            WriteTimeout = writeTimeout;
        }
        /// <summary>
        /// XmlSerializer needs this parameterless constructor, and its values (9600 baud, 8 data
        /// bits, no parity, one stop bit, 15000 ms timeouts) are also what Load returns on failure.
        /// </summary>
        public PortSettings()
        {
            BaudRate = 9600;
            Handshake = Handshake.None;
            Parity = Parity.None;
            PortName = "COM1";
            DataBits = 8;
            StopBits = StopBits.One;
            FormName = "Form Name";
            ReadTimeout = 15000;
            WriteTimeout = 15000;
        }
        /// <summary>
        /// Copies every property, and all nine are value types or strings, so the copy shares
        /// nothing mutable with the original.
        /// </summary>
        public PortSettings Clone()
        {
            return new PortSettings { BaudRate = this.BaudRate, DataBits = this.DataBits, Handshake = this.Handshake, Parity = this.Parity, PortName = this.PortName, StopBits = this.StopBits, FormName = this.FormName, WriteTimeout = this.WriteTimeout, ReadTimeout = this.ReadTimeout };
        }

        public bool WritePortDetails( SerialPort port )
        {
            // need to write info into the port if it is not open
            if ( port.IsOpen == true )
                return false;
            // FormName is not copied into the port; only the eight port parameters are.
            port.BaudRate = BaudRate;
            port.Handshake = Handshake;
            port.Parity = Parity;
            port.PortName = PortName;
            port.DataBits = DataBits;
            port.StopBits = StopBits;
            port.ReadTimeout = ReadTimeout;
            port.WriteTimeout = WriteTimeout;
            return true;
        }
        public static PortSettings ReadPortDetails( SerialPort port )
        {
            // FormName keeps the default "Form Name" from the parameterless constructor, because a
            // port has no such value.
            return new PortSettings { BaudRate = port.BaudRate, Handshake = port.Handshake, Parity = port.Parity, PortName = port.PortName, DataBits = port.DataBits, StopBits = port.StopBits, ReadTimeout = port.ReadTimeout, WriteTimeout = port.WriteTimeout };
        }


        /// <summary>
        /// These two methods will read write instrument configuration files that will be used in the overall application
        /// </summary>

        public static bool Save( PortSettings settings, string fileName )
        {
            FileStream? stream = null;
            try
            {
                XmlSerializer? serializer = new XmlSerializer(typeof(PortSettings));
                // File.Create truncates any existing file before writing.
                stream = File.Create(fileName);
                serializer.Serialize(stream, settings);
                stream.Close();
                return true;
            }
            catch
            {
                // The stream is closed on failure so the file handle is not held open.
                if ( stream != null )
                {
                    stream.Close();
                }
                return false;
            }
        }
        public static PortSettings Load( string fileName )
        {
            if ( File.Exists(fileName) == false )
                return new PortSettings();
            PortSettings settings;
            FileStream? stream = null;
            try
            {
                stream = File.Open(fileName, FileMode.Open, FileAccess.Read);
                settings = (new XmlSerializer(typeof(PortSettings)).Deserialize(stream) as PortSettings)!;
                stream.Close();
            }
            catch
            {
                if ( stream != null )
                {
                    stream.Close();
                }
                // Any read or parse error yields default settings instead of an exception.
                settings = new PortSettings();
            }
            return settings;
        }


    }
}
