using System;
using System.Linq;
using System.Threading.Tasks;
using GeneralServices;

namespace CalsaLin
{
    /// <summary>
    /// Keyto rotary selector valve on a serial port (8N1, 9600 by default). Each command is one
    /// 8-byte frame: 0xCC, address, function, parameter (2 bytes, low first), 0xDD, and the 16-bit
    /// sum of the bytes before it (low first). The valve answers when the command is done with a
    /// frame of the same shape whose function byte is its status (0 = done) and whose parameter is
    /// its port. Open turns the valve on to its next port.
    /// </summary>
    [ConfigurableDevice(DeviceConnectType.SERIAL)]
    public class RotaryValve : DeviceBase, IValve, ISerialDevice
    {
        private const byte Start = 0xCC;
        private const byte End = 0xDD;
        private const byte Address = 0x00;
        private const byte QueryPort = 0x3E;
        private const byte SwitchToPort = 0x44;
        private const byte Reset = 0x45;

        protected SerialDevice Serial = new SerialDevice();
        private string status = "Uninitialized";
        private bool isEnabled;
        private bool isOperating;
        private string isAbort = "hidden";
        private int port;
        private bool disposed;

        public RotaryValve(string com, int baud)
        {
            BrandName = KEYTO_BRAND;
            Name = Nickname = $"Keyto Rotary Valve {com}";
            Serial.SetupSerial(com, baud);
        }

        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Valve;
        public override string Type { get; protected set; } = "Keyto Rotary Valve";
        public override string DisplayUnits => "";

        [ConfigurableProperty]
        public string ComPort => Serial.ComPort;
        [ConfigurableProperty]
        public int BaudRate => Serial.BaudRate;

        /// <summary>Ports of the valve head.</summary>
        public int PortCount { get; set; } = 6;

        /// <summary>The port the valve is on, as it last answered.</summary>
        public int Port
        {
            get => port;
            private set => SetAndNotify(ref port, value);
        }

        public string Status { get => status; set => SetAndNotify(ref status, value); }
        public bool IsEnabled { get => isEnabled; set => SetAndNotify(ref isEnabled, value); }
        public bool IsOperating { get => isOperating; set => SetAndNotify(ref isOperating, value); }
        public string IsAbort { get => isAbort; set => SetAndNotify(ref isAbort, value); }

        /// <summary>
        /// Sends the valve to its home port and reads the port back. Errors are thrown to the
        /// caller.
        /// </summary>
        public Task InitializeValve() => Task.Run(() =>
        {
            IsOperating = true;
            try
            {
                Send(Reset, 0, 10000);
                Port = Send(QueryPort, 0, 1000);
                Status = $"Port {Port}";
                IsEnabled = true;
            }
            finally
            {
                IsOperating = false;
            }
        });

        /// <summary>
        /// Turns the valve on to its next port, from the last back to the first.
        /// </summary>
        public void Open()
        {
            var next = Port % PortCount + 1;
            IsOperating = true;
            try
            {
                Port = Send(SwitchToPort, (ushort)next, 5000);
                Status = $"Port {Port}";
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
            {
                Status = "Error";
                ErrorLogger.Error($"{Nickname} did not turn to port {next}", ex, "VALVE");
            }
            finally
            {
                IsOperating = false;
            }
        }

        /// <summary>
        /// Sends one command and waits up to timeoutMs for the valve's answer; returns the port in
        /// the answer.
        /// </summary>
        private int Send(byte function, ushort parameter, int timeoutMs)
        {
            lock (Serial)
            {
                if (!Serial.VerifyOpen())
                {
                    throw new IOException($"{ComPort} is not open");
                }
                var sport = Serial.sport;
                sport.DiscardInBuffer();
                sport.Write(Frame(Address, function, parameter), 0, 8);
                sport.ReadTimeout = timeoutMs;
                var reply = new byte[8];
                for (var read = 0; read < reply.Length;)
                {
                    read += sport.Read(reply, read, reply.Length - read);
                }
                if (!Frame(reply[1], reply[2], (ushort)(reply[3] | reply[4] << 8)).SequenceEqual(reply))
                {
                    throw new IOException($"{Nickname}: bad answer {Convert.ToHexString(reply)}");
                }
                if (reply[2] != 0)
                {
                    throw new IOException($"{Nickname}: error {reply[2]:X2} on command {function:X2}");
                }
                return reply[3] | reply[4] << 8;
            }
        }

        private static byte[] Frame(byte address, byte function, ushort parameter)
        {
            var frame = new byte[] { Start, address, function, (byte)parameter, (byte)(parameter >> 8), End, 0, 0 };
            var sum = frame.Take(6).Sum(b => b);
            frame[6] = (byte)sum;
            frame[7] = (byte)(sum >> 8);
            return frame;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Serial.Dispose();
                    base.Dispose(true);
                }
                disposed = true;
            }
        }
    }
}
