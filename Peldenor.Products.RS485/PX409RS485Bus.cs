/*
 * Drives PX409 pressure units on an RS485 serial bus through a text command protocol. Each query
 * writes "#", an optional three-digit unit address, a command word and a carriage return, then
 * reads up to the "\r\n>" prompt and splits the reply on spaces. Every exchange first checks that
 * the port is initialized and that no streaming is active, and holds busLock so replies cannot
 * interleave. DetectDevicesOnBus fills the cached standalone device and multidrop list, which the
 * address-change and mode-change methods check and update. StartStreaming gives the port to a
 * background thread that parses readings and raises ReadingsReceived until StopStreaming signals
 * it through a pair of events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Peldenor.Products.RS485
{
    /// <summary>
    ///   Supports communicating with a PX409 RS485 device.
    /// </summary>
    public class PX409RS485Bus : SerialDeviceBase
    {
        /// <summary>
        /// Property bag for a unit's settings: serial number, address, mode flag, the three filter
        /// values and the analog-output flag. It performs no bus I/O itself.
        /// </summary>
        internal class PX409RS485Configuration
        {
            public string SerialNumber { get; set; }
            public Int32 UnitAddress { get; set; }
            public Boolean IsStandaloneMode { get; set; }
            public Int32 IirFilter { get; set; }
            public Int32 MovingAverageFilter { get; set; }
            public Int32 BoxcarFilter { get; set; }
            public Boolean IsAnalogOutputEnabled { get; set; }
        }

        /// <summary>
        /// Filled by ReadEnqResponse from the three parts of an ENQ reply: the first line minus a
        /// leading prefix, the second line, and the rest up to the prompt.
        /// </summary>
        internal class EnqResponse
        {
            public string FirmwareName { get; set; }
            public string FirmwareRevision { get; set; }
            public string Range { get; set; }
        }

        /// <summary>
        /// Shared by all instances. Discovery writes informational traces here, while streaming
        /// errors go to the static Trace class instead.
        /// </summary>
        private static TraceSource ts = new TraceSource("Peldenor.Products");
        /// <summary>
        /// The invariant culture keeps numbers in commands and parsed replies in one fixed format,
        /// with a period as the decimal separator, whatever the machine's regional settings.
        /// </summary>
        private CultureInfo formatInfo = CultureInfo.InvariantCulture;

        /// <summary>
        /// StopStreaming sets this to ask the streaming thread to leave its loop. StartStreaming
        /// resets it before a new thread starts, so an old request cannot end the new run.
        /// </summary>
        private ManualResetEvent stopStreamingRequestEvent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signaled, meaning not streaming. StartStreaming resets it, and the streaming
        /// thread sets it again in its finally block, so IsStreaming becomes false on any exit from
        /// the loop.
        /// </summary>
        private ManualResetEvent stoppedStreamingEvent = new ManualResetEvent(true);
        private System.Threading.Thread streamingThread;

        /// <summary>
        /// Serializes each write-then-read exchange, so two callers cannot send commands whose
        /// replies are then read by the wrong caller.
        /// </summary>
        private object busLock = new object();
        /// <summary>
        /// Null when detection found no standalone unit, or after that unit was switched to
        /// multidrop mode.
        /// </summary>
        private PX409RS485Standalone standaloneDeviceOnBus;
        private List<PX409RS485Multidrop> multidropDevicesOnBus = new List<PX409RS485Multidrop>();
        /// <summary>
        /// Lazily built wrapper over multidropDevicesOnBus. It wraps the list instance, not the
        /// field, so it must be rebuilt whenever the field is given a new list.
        /// </summary>
        private ReadOnlyCollection<PX409RS485Multidrop> multidropDevicesOnBusReadOnly;

        /// <summary>
        /// Framing constants: commands start with "#" and end with a carriage return. A reply ends
        /// with CR LF followed by the "&gt;" prompt, and ReadTo consumes that prompt, so the next
        /// read starts at the next reply.
        /// </summary>
        static readonly string SOFString = "#";
        static readonly string WriteNewline = "\r";
        static readonly string ReadNewline = "\r\n";
        static readonly string EndOfResponse = ReadNewline + ">";

        /// <summary>
        /// Raised on the streaming thread, not the caller's thread, once for each batch of readings
        /// parsed from the stream.
        /// </summary>
        public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

        public PX409RS485Standalone StandaloneDeviceOnBus
        {
            get { return this.standaloneDeviceOnBus; }
        }

        public ReadOnlyCollection<PX409RS485Multidrop> MultidropDevicesOnBus
        {
            // Built on first access if DetectDevicesOnBus has not built it yet. Later additions
            // and removals made by the mode-change methods show through the same wrapper, because
            // they change the wrapped list.
            get { return this.multidropDevicesOnBusReadOnly ?? (this.multidropDevicesOnBusReadOnly = new ReadOnlyCollection<PX409RS485Multidrop>(this.multidropDevicesOnBus)); }
        }

        public bool IsStreaming
        {
            // WaitOne(0) polls the event without blocking. A signaled event means stopped, so the
            // result is inverted.
            get { return !this.stoppedStreamingEvent.WaitOne(0); }
        }

        protected bool StreamingCancelRequested
        {
            // StreamingLoop polls this once per pass. It becomes true once StopStreaming has set
            // the request event.
            get { return this.stopStreamingRequestEvent.WaitOne(0); }
        }

        /// <summary>
        /// Accepts 1 through 127: 1 and 127 pass, while 0 and 128 fail. FindMultidropDevices scans
        /// this same range.
        /// </summary>
        public static bool IsValidUnitAddress(int address)
        {
            return address >= 1 && address <= 127;
        }

        /// <summary>
        /// Runs the standalone probe and then the multidrop scan, each with a short timeout, and
        /// replaces both cached results. ToList forces the deferred creation of the multidrop
        /// objects.
        /// </summary>
        public void DetectDevicesOnBus()
        {
            this.standaloneDeviceOnBus = this.FindStandaloneDevice();
            this.multidropDevicesOnBus = this.FindMultidropDevices().ToList();
            // Rebuilt here because the previous wrapper still points at the old list. Collections
            // handed out earlier keep showing the old devices.
            this.multidropDevicesOnBusReadOnly = new ReadOnlyCollection<PX409RS485Multidrop>(this.multidropDevicesOnBus);
        }

        /// <summary>
        /// Sends the address-less SNR query, the same one FindStandaloneDevice uses to detect a
        /// standalone unit. The third space-separated token is returned as the serial number.
        /// </summary>
        public string ReadSerialNumber()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            // Checked before busLock is taken. A command written while the streaming thread is
            // reading the port would mix its reply with streamed data.
            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "SNR";
                this.Port.Write(sentCommand + WriteNewline);
                // Blocks until the prompt arrives. If no unit answers, the port's read timeout
                // raises TimeoutException, which reaches the caller.
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN SNR = XXXXXXXXX into 3 parts: #UADNN, SNR, XXXXXXXXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                // Splitting with a count of three puts everything after the second space into the
                // last token, so a value that contains spaces stays whole. Fewer than three tokens
                // means the reply is not in the expected form.
                if (tokens.Length != 3)
                    throw UnexpectedResponseException(sentCommand, response);

                // Returned exactly as received, leading zeros included, because it is never parsed
                // as a number.
                return tokens[2];
            }
        }

        /// <summary>
        /// Same exchange as the address-less overload, but the address is zero-padded to three
        /// digits, so address 5 sends "#005SNR".
        /// </summary>
        public string ReadSerialNumber(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}SNR", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                // The address is not checked against the cached device list. If no unit answers at
                // it, ReadTo throws TimeoutException after the port's read timeout.
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #404900123 SNR = 007760267 into 3 parts: #404900123, SNR, 007760267
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                if (tokens.Length != 3)
                    throw UnexpectedResponseException(sentCommand, response);

                return tokens[2];
            }
        }

        /// <summary>
        /// Returns the address a unit reports. The third token must parse as an integer, so a value
        /// of "007" yields 7.
        /// </summary>
        public int ReadUnitAddress()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "UADR";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN UADR = XXX into 3 parts: #UADNN,UADR, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int unitAddress;
                // NumberStyles.Integer with the invariant culture accepts only an optional sign
                // and digits, with surrounding white space. Anything else, such as an error text,
                // throws UnexpectedResponseException.
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out unitAddress))
                    throw UnexpectedResponseException(sentCommand, response);

                return unitAddress;
            }
        }

        /// <summary>
        /// Sends an address-less UADR with the new address zero-padded, so 2 becomes "#UADR 002".
        /// Returns the address parsed from the unit's reply without comparing it to newAddress, so
        /// the caller must check that they match.
        /// </summary>
        public int WriteUnitAddress(int newAddress)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(newAddress))
                throw InvalidUnitAddressException("newAddress");

            // The clash check uses only the cached results of the last DetectDevicesOnBus. A unit
            // that was not detected cannot be caught here.
            if ((this.StandaloneDeviceOnBus != null && this.StandaloneDeviceOnBus.UnitAddress == newAddress) ||
                this.MultidropDevicesOnBus.Any(d => d.UnitAddress == newAddress))
                throw new InvalidOperationException("There is already a unit at that address.");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}UADR {1:000}", SOFString, newAddress);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN, UADR = 002 into 3 parts: #UADNN, UADR, 002
                string[] responseTokens = response.Split(new char[] { ' ' }, 3);
                int checkAddress;
                if (responseTokens.Length != 3 || !int.TryParse(responseTokens[2], NumberStyles.Integer, this.formatInfo, out checkAddress))
                    throw UnexpectedResponseException(sentCommand, response);

                return checkAddress;
            }
        }

        /// <summary>
        /// Addressed form: unitAddress 3 and newAddress 10 send "#003UADR 010". Both addresses are
        /// range-checked before the bus is touched.
        /// </summary>
        public int WriteUnitAddress(int unitAddress, int newAddress)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            if (!IsValidUnitAddress(newAddress))
                throw InvalidUnitAddressException("newAddress");

            if ((this.StandaloneDeviceOnBus != null && this.StandaloneDeviceOnBus.UnitAddress == newAddress) ||
                this.MultidropDevicesOnBus.Any(d => d.UnitAddress == newAddress))
                throw new InvalidOperationException("There is already a unit at that address.");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}UADR {2:000}", SOFString, unitAddress, newAddress);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN, UADR = 002 into 3 parts: #UADNN, UADR, 002
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int checkAddress;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out checkAddress))
                    throw UnexpectedResponseException(sentCommand, response);

                return checkAddress;
            }
        }

        /// <summary>
        /// IFILTER with no argument reads the IIR filter setting. The reply's third token must
        /// parse as an integer, or UnexpectedResponseException is thrown.
        /// </summary>
        public int ReadIirFilterValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "IFILTER";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN IFILTER = XXX into 3 parts: #UADNN, IFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed IFILTER read: address 12 sends "#012IFILTER".
        /// </summary>
        public int ReadIirFilterValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}IFILTER", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN IFILTER = XXX into 3 parts: #UADNN, IFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// newValue is not range-checked and is written as plain invariant digits, so 4 sends
        /// "#IFILTER 4". The returned number is what the unit reports back, which the caller can
        /// compare with newValue.
        /// </summary>
        public int WriteIirFilterValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}IFILTER {1}", SOFString, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN IFILTER = XXX into 3 parts: #UADNN, IFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int checkValue;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out checkValue))
                    throw UnexpectedResponseException(sentCommand, response);

                return checkValue;
            }
        }

        /// <summary>
        /// Addressed IFILTER write. Only the address is validated; the filter value goes to the
        /// unit as given.
        /// </summary>
        public int WriteIirFilterValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                //IFILTER         X<cr>               # xxxIFILTER X<cr>       # xxxIFILTER = X 
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}IFILTER {2}", SOFString, unitAddress, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN IFILTER = XXX into 3 parts: #UADNN, IFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Reads the moving-average filter setting with MFILTER, using the same parse rules as the
        /// IIR read.
        /// </summary>
        public int ReadMovingAverageFilterValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                //MFILTER         <cr>                # xxxMFILTER = XXX<cr9    # xxxMFILTER = 016 
                string sentCommand = SOFString + "MFILTER";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN MFILTER = XXX into 3 parts: #UADNN, MFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed MFILTER read: address 1 sends "#001MFILTER".
        /// </summary>
        public int ReadMovingAverageFilterValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}MFILTER", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN MFILTER = XXX into 3 parts: #UADNN, MFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Writes MFILTER with the given value and returns the value parsed from the reply.
        /// </summary>
        public int WriteMovingAverageFilterValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                //MFILTER X       <cr>                # xxxMFILTER X <cr>      # xxxMFILTER = X
                string sentCommand = string.Format(this.formatInfo, "{0}MFILTER {1}", SOFString, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN MFILTER = XXX into 3 parts: #UADNN, MFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed MFILTER write. The reply is parsed the same way as every other setting write.
        /// </summary>
        public int WriteMovingAverageFilterValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                //MFILTER         X<cr>               # xxxMFILTER X<cr>       # 000MFILTER = 109 
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}MFILTER {2}", SOFString, unitAddress, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN MFILTER = XXX into 3 parts: #UADNN, MFILTER, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// The boxcar setting is read with the AVG command. Reply parsing matches the other setting
        /// reads.
        /// </summary>
        public int ReadBoxcarFilterValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "AVG";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed AVG read: address 20 sends "#020AVG".
        /// </summary>
        public int ReadBoxcarFilterValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}AVG", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Writes AVG with an unchecked value and returns the value from the reply.
        /// </summary>
        public int WriteBoxcarFilterValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}AVG {1}", SOFString, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN AVG = XXX into 3 parts: #UADNN, AVG, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed AVG write: unitAddress 7 and value 8 send "#007AVG 8".
        /// </summary>
        public int WriteBoxcarFilterValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}AVG {2}", SOFString, unitAddress, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN AVG = XXX into 3 parts: #UADNN, AVG, XXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Reads RATE as an integer. Unlike the RATE writes, this read uses the port's normal read
        /// timeout.
        /// </summary>
        public int ReadSampleRateValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "RATE";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN RATE = XXXX into 3 parts: #UADNN, RATE, XXXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed RATE read, parsed the same way.
        /// </summary>
        public int ReadSampleRateValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}RATE", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN RATE = XXXX into 3 parts: #UADNN, RATE, XXXX
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// A RATE write waits with a longer read timeout than other commands. The try/finally
        /// restores the caller's timeout even when the read times out or the reply fails to parse.
        /// </summary>
        public int WriteSampleRateValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                // Saved inside the lock, so no other exchange can run while the temporary timeout
                // is in place.
                int originalReadTimeout = this.Port.ReadTimeout;
                try
                {
                    // SerialPort.ReadTimeout is in milliseconds, so the reply gets seven seconds.
                    this.Port.ReadTimeout = 7000;

                    string sentCommand = string.Format(this.formatInfo, "{0}RATE {1}", SOFString, newValue);
                    this.Port.Write(sentCommand + WriteNewline);
                    string response = this.Port.ReadTo(EndOfResponse);

                    //Splits response = #UADNN RATE = XXXX into 3 parts: #UADNN, RATE, XXXX
                    string[] tokens = response.Split(new char[] { ' ' }, 3);
                    int checkValue;
                    if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out checkValue))
                        throw UnexpectedResponseException(sentCommand, response);

                    return checkValue;
                }
                finally
                {
                    this.Port.ReadTimeout = originalReadTimeout;
                }
            }
        }

        /// <summary>
        /// Addressed RATE write, with the same seven-second timeout and restore as the address-less
        /// form.
        /// </summary>
        public int WriteSampleRateValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                int originalReadTimeout = this.Port.ReadTimeout;
                try
                {
                    this.Port.ReadTimeout = 7000;

                    string sentCommand = string.Format(this.formatInfo, "{0}{1:000}RATE {2}", SOFString, unitAddress, newValue);
                    this.Port.Write(sentCommand + WriteNewline);
                    string response = this.Port.ReadTo(EndOfResponse);

                    //Splits response = #UADNN RATE = XXXX into 3 parts: #UADNN, RATE, XXXX
                    string[] tokens = response.Split(new char[] { ' ' }, 3);
                    int value;
                    if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                        throw UnexpectedResponseException(sentCommand, response);

                    return value;
                }
                finally
                {
                    this.Port.ReadTimeout = originalReadTimeout;
                }
            }
        }

        /// <summary>
        /// Reads ANAEN as an integer rather than a bool; the number from the unit is returned as
        /// is.
        /// </summary>
        public int ReadAnalogOutputStateValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "ANAEN";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN ANAEN = X into 3 parts: #UADNN, ANAEN, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed ANAEN read.
        /// </summary>
        public int ReadAnalogOutputStateValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}ANAEN", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN ANAEN = X into 3 parts: #UADNN, ANAEN, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Writes ANAEN with the given integer and returns the state the unit reports.
        /// </summary>
        public int WriteAnalogOutputStateValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}ANAEN {1}", SOFString, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN ANAEN = X into 3 parts: #UADNN, ANAEN, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int checkValue;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out checkValue))
                    throw UnexpectedResponseException(sentCommand, response);

                return checkValue;
            }
        }

        /// <summary>
        /// Addressed ANAEN write. Only the address is range-checked.
        /// </summary>
        public int WriteAnalogOutputStateValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}ANAEN {2}", SOFString, unitAddress, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN ANAEN = X into 3 parts: #UADNN, ANAEN, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Reads TERM as an integer, following the same request and parse pattern as the other
        /// settings.
        /// </summary>
        public int ReadTerminationResistorStateValue()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "TERM";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN TERM = X into 3 parts: #UADNN, TERM, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed TERM read.
        /// </summary>
        public int ReadTerminationResistorStateValue(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}TERM", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN TERM = X into 3 parts: #UADNN, TERM, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Writes TERM and returns the state parsed from the reply.
        /// </summary>
        public int WriteTerminationResistorStateValue(int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}TERM {1}", SOFString, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN TERM = X into 3 parts: #UADNN, TERM, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Addressed TERM write: unitAddress 9 and value 1 send "#009TERM 1".
        /// </summary>
        public int WriteTerminationResistorStateValue(int unitAddress, int newValue)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(unitAddress))
                throw InvalidUnitAddressException("unitAddress");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}TERM {2}", SOFString, unitAddress, newValue);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response = #UADNN TERM = X into 3 parts: #UADNN, TERM, X
                string[] tokens = response.Split(new char[] { ' ' }, 3);
                int value;
                if (tokens.Length != 3 || !int.TryParse(tokens[2], NumberStyles.Integer, this.formatInfo, out value))
                    throw UnexpectedResponseException(sentCommand, response);

                return value;
            }
        }

        /// <summary>
        /// Sends P, then parses a number from the first space-separated token after dropping its
        /// first character. The rest of the reply holds the units, which ReadUnits returns from the
        /// same command.
        /// </summary>
        public Double ReadPressure()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                //P <cr>    # aaaP ±d.ddddE±dd UUU<cr>lf>   # 001P +9.98920E+1 PSI
                string sentCommand = SOFString + "P";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response at the first space into 2 parts
                string[] tokens = response.Split(new char[] { ' ' }, 2);
                double pressure;
                // NumberStyles.Float allows a leading sign and an exponent, so "+9.98920E+1"
                // parses to 99.892. A failed parse throws UnexpectedResponseException.
                if (!double.TryParse(tokens[0].Substring(1), NumberStyles.Float, this.formatInfo, out pressure))
                    throw UnexpectedResponseException(sentCommand, response);

                return pressure;
            }
        }

        /// <summary>
        /// Addressed pressure read. Four leading characters are dropped from the first token
        /// instead of one.
        /// </summary>
        public Double ReadPressure(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format("{0}{1:000}P", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response at the first space into 2 parts
                string[] tokens = response.Split(new char[] { ' ' }, 2);
                double pressure;
                if (!double.TryParse(tokens[0].Substring(4), NumberStyles.Float, this.formatInfo, out pressure))
                    throw UnexpectedResponseException(sentCommand, response);

                return pressure;
            }
        }

        /// <summary>
        /// Sends B and reads a binary reply from the raw stream: one leading synchronization byte
        /// is discarded, then four bytes form a 32-bit float.
        /// </summary>
        public Single ReadFullPrecisionPressure()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "B";
                this.Port.Write(sentCommand + WriteNewline);
                byte[] floatBytes = new byte[4]; //In the device firmware, pressure is a 32-bit float.

                this.Port.BaseStream.ReadByte(); //cycle synchronization byte

                //figure out the 4 bytes
                int actualBytesRead, bytesReadTotal;
                // Stream.Read may return fewer bytes than requested. The loop keeps filling the
                // remaining slots until four bytes arrive or a read returns zero; for example,
                // reads of 3 and then 1 fill the array.
                actualBytesRead = bytesReadTotal = this.Port.BaseStream.Read(floatBytes, 0, 4);

                while (actualBytesRead != 0 && bytesReadTotal < 4)
                {
                    actualBytesRead = this.Port.BaseStream.Read(floatBytes, bytesReadTotal, 4 - bytesReadTotal);
                    bytesReadTotal += actualBytesRead;
                }

                //make sure all those readings where read
                this.Port.ReadTo(EndOfResponse); //empty buffer

                // The length check comes after the drain, so the trailing prompt is consumed even
                // when too few bytes arrived.
                if (bytesReadTotal != 4)
                    throw UnexpectedResponseException(sentCommand, "Not enough data bytes in B command response.");

                //the microcontroller is a little endian device. Reverse the bytes if necessary before after the unpacking to float for our system.
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);

                // ToSingle reads the four bytes from index 0. The result is returned without any
                // range check.
                return BitConverter.ToSingle(floatBytes, 0);
            }
        }

        /// <summary>
        /// Addressed binary read. After the synchronization byte, the reply carries three more
        /// bytes before the float, and these are read and dropped.
        /// </summary>
        public Single ReadFullPrecisionPressure(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format("{0}{1:000}B", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                byte[] floatBytes = new byte[4]; //In the device firmware, pressure is a 32-bit float.

                this.Port.BaseStream.ReadByte(); //cycle synchronization byte
                // Each ReadByte waits for one byte, and its return value is ignored.
                for (int i = 0; i < 3; i++)
                    this.Port.BaseStream.ReadByte(); //reads and discards unitID value.

                //figure out the 4 bytes
                int actualBytesRead, bytesReadTotal;
                actualBytesRead = bytesReadTotal = this.Port.BaseStream.Read(floatBytes, 0, 4);

                while (actualBytesRead != 0 && bytesReadTotal < 4)
                {
                    actualBytesRead = this.Port.BaseStream.Read(floatBytes, bytesReadTotal, 4 - bytesReadTotal);
                    bytesReadTotal += actualBytesRead;
                }

                //make sure all those readings where read
                this.Port.ReadTo(EndOfResponse); //empty buffer

                // Drained before the length check, as in the address-less form.
                if (bytesReadTotal != 4)
                    throw UnexpectedResponseException(sentCommand, "Not enough data bytes in B command response.");

                //the microcontroller is a little endian device. Reverse the bytes if necessary before after the unpacking to float for our system.
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);

                return BitConverter.ToSingle(floatBytes, 0);
            }
        }

        /// <summary>
        /// Sends the same P command as ReadPressure but keeps everything after the first space, so
        /// the units text comes back with any further text intact.
        /// </summary>
        public string ReadUnits()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                //P <cr>    # aaaP ±d.ddddE±dd UUU<cr>lf>   # 001P +9.98920E+1 PSI
                string sentCommand = SOFString + "P";
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response at the first space into 2 parts
                string[] tokens = response.Split(new char[] { ' ' }, 2);
                // A reply without a space gives a single token and is rejected.
                if (tokens.Length != 2)
                    throw UnexpectedResponseException(sentCommand, response);

                return tokens[1];
            }
        }

        /// <summary>
        /// Addressed form of ReadUnits.
        /// </summary>
        public string ReadUnits(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format("{0}{1:000}P", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);
                string response = this.Port.ReadTo(EndOfResponse);

                //Splits response at the first space into 2 parts
                string[] tokens = response.Split(new char[] { ' ' }, 2);
                if (tokens.Length != 2)
                    throw UnexpectedResponseException(sentCommand, response);

                return tokens[1];
            }
        }

        /// <summary>
        /// Requires a detected standalone unit, because streaming is started with the address-less
        /// PC command. Calling it while already streaming does nothing.
        /// </summary>
        public void StartStreaming()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.StandaloneDeviceOnBus == null)
                throw new InvalidOperationException("Bus must have a standalone device to stream");

            if (!this.IsStreaming)
            {
                // Both events are reset before the thread starts. This makes IsStreaming true as
                // soon as the method returns, and keeps a stop request left from an earlier run
                // from ending the new loop at once.
                this.stoppedStreamingEvent.Reset();
                this.stopStreamingRequestEvent.Reset();
                this.streamingThread = new System.Threading.Thread(this.StreamingLoop);
                // As a background thread, it does not keep the process alive if StopStreaming is
                // never called.
                this.streamingThread.IsBackground = true;
                // The name includes the standalone unit's serial number, so the thread can be told
                // apart in debuggers and thread listings.
                this.streamingThread.Name = "PX459-485 (" + this.StandaloneDeviceOnBus.SerialNumber + ") streaming";
                this.streamingThread.Start();
            }
        }

        /// <summary>
        /// Sets the stop request, waits for the thread, then discards any stream data still
        /// buffered on the port, so the next command reads only its own reply. It can be called
        /// when no streaming thread exists.
        /// </summary>
        public void StopStreaming()
        {
            this.stopStreamingRequestEvent.Set();
            if (this.streamingThread != null)
            {
                // Join gives up after five seconds without stopping the thread, and the method
                // continues either way.
                this.streamingThread.Join(TimeSpan.FromSeconds(5));
            }
            if (this.IsInitialized)
            {
                this.Port.ReadExisting();
            }
        }

        /// <summary>
        /// Sends RSMODE 1 to the standalone unit. When the reply confirms the mode, the unit moves
        /// from the standalone slot into the multidrop list with its address and serial number.
        /// </summary>
        internal PX409RS485Multidrop ChangeStandaloneToMultidrop()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            // Captured once, so the null check and the new multidrop object use the same instance.
            var standaloneDevice = this.StandaloneDeviceOnBus;

            if (standaloneDevice == null)
                throw new InvalidOperationException("No standalone unit is on the bus.");

            string sentCommand = SOFString + "RSMODE 1";
            this.Port.Write(sentCommand + WriteNewline);
            string response = this.Port.ReadTo(EndOfResponse);

            //Splits response = #UADNN RSMODE = X into 3 parts: #UADNN, RSMODE, X
            string[] newModeTokens = response.Split(new char[] { ' ' }, 3);
            // Unless the first token ends in "RSMODE" and the third is "1", this throws before the
            // cache changes. The cache is therefore updated only after the unit confirms the new
            // mode.
            if (newModeTokens.Length != 3 || !newModeTokens[0].EndsWith("RSMODE") || newModeTokens[2] != "1")
                throw UnexpectedResponseException(sentCommand, response);

            // A new object stands in for the standalone one. Any reference a caller holds to the
            // old PX409RS485Standalone stays as it was.
            var multidropDevice = new PX409RS485Multidrop(this, standaloneDevice.UnitAddress, standaloneDevice.SerialNumber);

            this.standaloneDeviceOnBus = null;
            // Added to the existing list, so the wrapper from MultidropDevicesOnBus shows the unit
            // without being rebuilt.
            this.multidropDevicesOnBus.Add(multidropDevice);

            return multidropDevice;
        }

        /// <summary>
        /// Sends an addressed RSMODE 0 to switch the unit at address to standalone mode. The unit
        /// must be in the cached multidrop list, and the reply's third token must be "0".
        /// </summary>
        internal PX409RS485Standalone ChangeMultidropToStandalone(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            // Looked up in the cached list only. A unit at that address that was never detected is
            // rejected before anything is sent.
            var multidropDevice = this.multidropDevicesOnBus.FirstOrDefault(d => d.UnitAddress == address);

            if (multidropDevice == null)
                throw new InvalidOperationException("No multidrop unit is at the given address.");

            string sentCommand = string.Format("{0}{1:000}RSMODE 0", SOFString, address);
            this.Port.Write(sentCommand + WriteNewline);
            string response = this.Port.ReadTo(EndOfResponse);

            //Splits response = #UADNN RSMODE = X into 3 parts: #UADNN, RSMODE, X
            string[] newModeTokens = response.Split(new char[] { ' ' }, 3);
            if (newModeTokens.Length != 3 || !newModeTokens[0].EndsWith("RSMODE") || newModeTokens[2] != "0")
                throw UnexpectedResponseException(sentCommand, response);

            // The standalone object is built from the serial number alone; no address is passed to
            // it.
            var standaloneDevice = new PX409RS485Standalone(this, multidropDevice.SerialNumber);

            // Any previously cached standalone device is replaced, not kept alongside.
            this.multidropDevicesOnBus.Remove(multidropDevice);
            this.standaloneDeviceOnBus = standaloneDevice;
            return standaloneDevice;
        }

        /// <summary>
        /// ENQ replies over several lines. The first line minus its first character becomes
        /// FirmwareName, the second line becomes FirmwareRevision, and everything up to the prompt
        /// becomes Range. ReadLine splits on the CR LF set in SetupSerialPort.
        /// </summary>
        internal EnqResponse ReadEnqResponse()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            lock (busLock)
            {
                string sentCommand = SOFString + "ENQ";
                this.Port.Write(sentCommand + WriteNewline);

                var response = new EnqResponse
                {
                    FirmwareName = this.Port.ReadLine().Substring(1), //Peldenor.Over/Under #UADNN => Peldenor.Over/Under
                    FirmwareRevision = this.Port.ReadLine(),
                    Range = this.Port.ReadTo(EndOfResponse)
                };

                return response;
            }
        }

        /// <summary>
        /// Addressed ENQ. The first line loses four leading characters instead of one.
        /// </summary>
        internal EnqResponse ReadEnqResponse(int address)
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            if (this.IsStreaming)
                throw MustNotBeStreamingException();

            if (!IsValidUnitAddress(address))
                throw InvalidUnitAddressException("address");

            lock (busLock)
            {
                string sentCommand = string.Format(this.formatInfo, "{0}{1:000}ENQ", SOFString, address);
                this.Port.Write(sentCommand + WriteNewline);

                var response = new EnqResponse
                {
                    FirmwareName = this.Port.ReadLine().Substring(4), //Peldenor.Over/Under #UADNN => Peldenor.Over/Under
                    FirmwareRevision = this.Port.ReadLine(),
                    Range = this.Port.ReadTo(EndOfResponse)
                };

                return response;
            }
        }

        /// <summary>
        /// Returned rather than thrown, so each guard reads as a throw at its call site.
        /// </summary>
        protected static ArgumentOutOfRangeException InvalidUnitAddressException(string paramName)
        {
            return new ArgumentOutOfRangeException("The given unit address is out of the allowable range, 1 to 127 inclusive.", paramName);
        }

        /// <summary>
        /// Used by every exchange that would compete with the streaming thread for the port.
        /// </summary>
        protected static InvalidOperationException MustNotBeStreamingException()
        {
            return new InvalidOperationException("device is busy streaming");
        }

        /// <summary>
        /// Probes for a standalone unit with the address-less SNR query and a 25 ms read timeout. A
        /// timeout means no unit and yields null; any other exception still restores the timeout
        /// and clears the buffers before it propagates.
        /// </summary>
        protected PX409RS485Standalone FindStandaloneDevice()
        {
            PX409RS485Standalone deviceOnBus = null;

            if (!this.IsInitialized)
                throw MustBeInitializedException();

            lock (busLock)
            {
                //This looks for a standalone mode device that is on the bus
                int originalBusReadTimeout = this.Port.ReadTimeout;
                try
                {
                    //Sets the bus timeout to something really short
                    this.Port.ReadTimeout = 25;

                    string command = SOFString + "SNR";
                    this.Port.Write(command + WriteNewline);
                    string response = this.Port.ReadTo(EndOfResponse);

                    //Splits command response = #UADNN SNR = XXXXXXXXX into 3 parts: #404900123, SNR, XXXXXXXXX
                    string[] tokens = response.Split(new char[] { ' ' }, 3);

                    // Accepted only when the first token ends in "SNR" and the second is "=", so
                    // an error text in the reply is never taken as a serial number.
                    if (tokens.Length == 3 && tokens[0].EndsWith("SNR") && tokens[1] == "=")
                    {
                        ts.TraceInformation("Detected standalone RS485 device. PortName={0}; Serial={1}", this.Port.PortName, tokens[2]);
                        deviceOnBus = new PX409RS485Standalone(this, tokens[2]);
                    }
                }
                catch (TimeoutException)
                {
                }
                finally
                {
                    //Puts it back to the original timeout
                    this.Port.ReadTimeout = originalBusReadTimeout;

                    // Get rid of left over stuff messages from discovery. Bug 4378.
                    this.Port.DiscardInBuffer();

                    // Make sure the write buffer gets flushed out or the next operation will be working with crap! Bug 4489.
                    this.Port.BaseStream.Flush();
                }
            }

            return deviceOnBus;
        }

        /// <summary>
        /// Scans every address from 1 to 127. All SNR queries are written first, then replies are
        /// read as they arrive until a 25 ms gap raises TimeoutException, which ends the scan
        /// normally.
        /// </summary>
        protected IEnumerable<PX409RS485Multidrop> FindMultidropDevices()
        {
            if (!this.IsInitialized)
                throw MustBeInitializedException();

            lock (busLock)
            {
                //This looks for multidrop mode devices that are on the bus
                //It takes a long time to check for all multidrop devices, so the timeout needs to be much shorter.
                int originalBusReadTimeout = this.Port.ReadTimeout;
                // Set before the try, so the finally restores it after any failure during the
                // writes or reads.
                this.Port.ReadTimeout = 25;
                List<Tuple<int, string>> foundDeviceInformation = new List<Tuple<int, string>>();
                // Allocated once outside the loop and reused for every reply split.
                char[] spaceDelimiter = new char[]{' '};
                try
                {
                    // At 5 ms per write, the send phase alone takes at least about 635 ms (127 ×
                    // 5) before the first reply is read.
                    foreach (int potentialAddress in Enumerable.Range(1, 127))
                    {
                        string command = string.Format("{0}{1:000}SNR", SOFString, potentialAddress);
                        this.Port.Write(command + WriteNewline);
                        Thread.Sleep(5); //Writing a port operation and then starting to read ASAP crashes this class.
                    }

                    //Read as many commands as you can. Basically, read until it starts waiting for more responses for too long.
                    try
                    {
                        // Each ReadTo returns one reply without its prompt. The loop ends through
                        // an exception, normally the TimeoutException caught below.
                        string response = this.Port.ReadTo(EndOfResponse);
                        while (response != null)
                        {
                            //Splits command response = #UADNN SNR = XXXXXXXXX into 3 parts: #404900123, SNR, XXXXXXXXX
                            //You also get things like
                            //#UADNN SNR @command unsupported by this firmware
                            //as a response if the device is not in multidrop mode.
                            //Those get ignored.
                            if (response.Contains("@command unsupported") == false)
                            {
                                string[] tokens = response.Split(spaceDelimiter, 3);
                                // Same acceptance test as the standalone probe. Replies that fail
                                // it are skipped without stopping the scan.
                                if (tokens.Length == 3 && tokens[0].EndsWith("SNR") && tokens[1] == "=")
                                {
                                    int address;
                                    // The first three characters carry the responder's
                                    // address, so "005SNR" gives 5. A reply whose
                                    // prefix does not parse as an integer is skipped rather than
                                    // failing the scan.
                                    if (int.TryParse(tokens[0].Substring(0, 3), NumberStyles.Integer, this.formatInfo, out address))
                                    {
                                        ts.TraceInformation("Detected multidrop RS485 device. PortName={0}; Serial={1}; Address={2}", this.Port.PortName, tokens[2], address);
                                        foundDeviceInformation.Add(Tuple.Create(address, tokens[2]));
                                    }
                                }
                            }

                            response = this.Port.ReadTo(EndOfResponse);
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                finally
                {
                    //Puts it back to the original timeout
                    this.Port.ReadTimeout = originalBusReadTimeout;

                    // Get rid of left over stuff messages from discovery. Bug 4378.
                    this.Port.DiscardInBuffer();

                    // Make sure the write buffer gets flushed out or the next operation will be working with crap! Bug 4489.
                    this.Port.BaseStream.Flush();
                }

                // Select is deferred, so the device objects are built when the caller enumerates,
                // after the lock is released; DetectDevicesOnBus enumerates at once with ToList.
                // The address and serial pairs are already held in a local list, so building the
                // objects does not use the port.
                return foundDeviceInformation.Select(t => new PX409RS485Multidrop(this, t.Item1, t.Item2));
            }
        }

        /// <summary>
        /// After the inherited setup, streaming is stopped if active, and PS is sent twice with 210
        /// ms and 50 ms pauses before the port's stream is flushed.
        /// </summary>
        protected override void InitializeDevice()
        {
            base.InitializeDevice();

            lock (busLock)
            {
                // StopStreaming runs while busLock is held. StreamingLoop never takes busLock, so
                // the join can still complete.
                if (this.IsStreaming)
                    this.StopStreaming();

                //Move the device out of "prog" mode.
                //Prog mode is used for setup. NOT the same as user prompt ">". Use "PS" command to get to user prompt.
                this.Port.Write(SOFString + "PS\r");
                Thread.Sleep(210);
                this.Port.Write(SOFString + "PS\r");
                Thread.Sleep(50);
                this.Port.BaseStream.Flush();
            }
        }

        /// <summary>
        /// 115200 baud, 8 data bits, no parity, one stop bit, no handshake, ASCII text. NewLine
        /// matches ReadNewline, so ReadLine stops at each CR LF of a reply.
        /// </summary>
        protected override void SetupSerialPort()
        {
            this.Port.BaudRate = 115200;
            this.Port.DataBits = 8;
            this.Port.Parity = Parity.None;
            this.Port.StopBits = StopBits.One;
            this.Port.Handshake = Handshake.None;
            this.Port.Encoding = Encoding.ASCII;
            this.Port.NewLine = "\r\n";
        }

        /// <summary>
        /// Streaming is stopped before the events are closed, because StopStreaming, IsStreaming
        /// and the streaming thread all use those events.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.IsStreaming)
                    this.StopStreaming();

                this.stoppedStreamingEvent.Close();
                this.stopStreamingRequestEvent.Close();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The handler list is copied to a local first, so an unsubscribe on another thread between
        /// the null check and the call cannot leave it null.
        /// </summary>
        protected virtual void OnReadingsReceived(ReadingsReceivedEventArgs args)
        {
            var localEvent = ReadingsReceived;
            if (localEvent != null)
                localEvent(this, args);
        }

        /// <summary>
        /// Catches and logs handler exceptions, so a failing subscriber does not end StreamingLoop.
        /// </summary>
        private void SafelyRaiseMeasurementsReceived(ReadingsReceivedEventArgs args)
        {
            try
            {
                OnReadingsReceived(args);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error in StreamingMeasurementsReceived handler: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Body of the streaming thread. It sends PC, then alternates between reading stream bytes
        /// into a buffer and parsing them, raising ReadingsReceived for each non-empty batch. Once
        /// a stop request is seen, it sends PS.
        /// </summary>
        private void StreamingLoop()
        {
            try
            {
                this.Port.Write(SOFString + "PC\r"); //"PC" begins streaming mode.
                // Reset here as well as in StartStreaming; either way, IsStreaming is true while
                // the loop runs.
                this.stoppedStreamingEvent.Reset();

                // The buffer is created with 4 * 1024 = 4096 passed to its constructor and lives
                // only for this streaming run.
                UsbhStreamingMeasurementsBuffer buffer = new UsbhStreamingMeasurementsBuffer(4 * 1024);

                while (!this.StreamingCancelRequested)
                {
                    this.TryToReadToBuffer(buffer);
                    // Parsing waits until at least six bytes are buffered, so short reads just go
                    // around the loop again.
                    if (buffer.Count >= 6)
                    {
                        List<Double> measurements = buffer.ParseMeasurements().ToList();
                        if (measurements.Any())
                        {
                            this.SafelyRaiseMeasurementsReceived(new ReadingsReceivedEventArgs(measurements));
                        }
                        else
                        {
                            // When the buffer holds six or more bytes but yields no readings, its
                            // contents are dropped, so the same bytes are not parsed again on the
                            // next pass.
                            buffer.ClearBuffer();
                        }
                    }
                }

                // Runs only on a normal exit after a stop request. PS is sent, the thread waits
                // 210 ms and flushes, and the finally block sends PS twice more.
                this.Port.Write(SOFString + "PS\r"); //"PS" leaves streaming mode.
                Thread.Sleep(210);
                this.Port.BaseStream.Flush();
            }
            catch (Exception ex)
            {
                // Any exception, including one from the port, ends streaming. It is logged rather
                // than rethrown, so the thread ends without an unhandled exception.
                Trace.TraceError("PX409-RS485: Streaming Stopped: " + ex);
            }
            finally
            {
                // Set before the PS writes below, so IsStreaming turns false while those writes
                // and their 260 ms of sleep are still running; StopStreaming's Join waits for
                // them.
                this.stoppedStreamingEvent.Set();

                //Get back to the user prompt so the next thing that comes down the bus
                //doesn't just disappear into the slightly broken sync stream
                try
                {
                    this.Port.Write(SOFString + "PS\r"); //Found no good way to wait for the serial bus to go idle, so we ask twice.
                    Thread.Sleep(210);

                    this.Port.Write(SOFString + "PS\r");
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("PX409-RS485: Error getting to user prompt after streaming: " + ex);
                }
            }
        }

        /// <summary>
        /// Passes the stream's Read method as a delegate, so the buffer pulls bytes itself. Any
        /// exception is logged and swallowed, so a read timeout just leads to the next pass of the
        /// loop, which checks for a stop request first.
        /// </summary>
        private void TryToReadToBuffer(UsbhStreamingMeasurementsBuffer buffer)
        {
            try
            {
                buffer.ReadFrom(this.Port.BaseStream.Read);
            }
            catch (Exception ex)
            {
                //Clear exception and try again.
                Trace.TraceError("PX409-RS232: Restarting Stream: " + ex);
            }
        }
    }
}
