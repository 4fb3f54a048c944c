// Stands in for PX409 RS-485 pressure transducers on one bus: it answers the bus's ASCII
// protocol (and the binary "B" reply and "PC" streaming) on one end of a pseudo-terminal pair made
// by socat, from the state of each SimulatedTransducer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PX409Simulator
{
    public sealed class SimulatedBus : IDisposable
    {
        public const byte SyncByte = 0xAA;
        private const string EndOfResponse = "\r\n>";

        private readonly FileStream port;
        private readonly List<SimulatedTransducer> units;
        private readonly object writeLock = new object();
        private volatile bool disposed;
        private volatile SimulatedTransducer streamingUnit;

        public SimulatedBus(string portName, IEnumerable<SimulatedTransducer> units)
        {
            this.units = units.ToList();
            // The pseudo-terminal is raw (socat's "raw,echo=0"), so it is read and written as a plain file.
            this.port = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            new Thread(this.Listen) { IsBackground = true, Name = "PX409 simulator" }.Start();
        }

        /// <summary>How long a unit takes to answer a change of its sample rate.</summary>
        private static readonly TimeSpan RateChangeDelay = TimeSpan.FromSeconds(1);

        public IReadOnlyList<SimulatedTransducer> Units => this.units;

        private void Listen()
        {
            StringBuilder line = new StringBuilder();
            byte[] received = new byte[256];
            try
            {
                int count;
                while (!this.disposed && (count = this.port.Read(received, 0, received.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (received[i] != '\r')
                        {
                            line.Append((char)received[i]);
                        }
                        else
                        {
                            if (line.Length > 0 && line[0] == '#')
                                this.Answer(line.ToString(1, line.Length - 1));
                            line.Clear();
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The other end of the pseudo-terminal closed, or the simulator was disposed.
            }
        }

        /// <summary>
        ///   "nnnCMD" goes to the multidrop unit at address nnn and is answered with the prefix
        ///   "nnn"; a plain "CMD" goes to the standalone unit, which also takes "nnnCMD" as an
        ///   unknown command.
        /// </summary>
        private void Answer(string request)
        {
            bool addressed = request.Length > 3 && request.Take(3).All(char.IsDigit);
            if (addressed)
            {
                int address = int.Parse(request.Substring(0, 3), CultureInfo.InvariantCulture);
                foreach (SimulatedTransducer unit in this.units.Where(u => u.IsMultidrop && u.UnitAddress == address).ToList())
                    this.Execute(unit, request.Substring(3), request.Substring(0, 3));
            }

            foreach (SimulatedTransducer unit in this.units.Where(u => !u.IsMultidrop).ToList())
                this.Execute(unit, request, "");
        }

        private void Execute(SimulatedTransducer unit, string command, string prefix)
        {
            string[] parts = command.Split(new[] { ' ' }, 2);
            string name = parts[0];

            if (name == "PS")
            {
                this.streamingUnit = null;
            }
            else if (name == "PC")
            {
                this.streamingUnit = unit;
                new Thread(() => this.Stream(unit)) { IsBackground = true }.Start();
            }
            else if (name == "P")
            {
                this.Reply(prefix + "P" + unit.Pressure.ToString("+0.00000E+0;-0.00000E+0", CultureInfo.InvariantCulture) + " " + unit.Units + EndOfResponse);
            }
            else if (name == "B")
            {
                List<byte> reply = new List<byte> { SyncByte };
                reply.AddRange(Encoding.ASCII.GetBytes(prefix));
                reply.AddRange(LittleEndian((float)unit.Pressure));
                reply.AddRange(Encoding.ASCII.GetBytes(EndOfResponse));
                this.Write(reply.ToArray());
            }
            else if (name == "SNR" && parts.Length == 1)
            {
                this.Reply(prefix + "SNR = " + unit.SerialNumber + EndOfResponse);
            }
            else if (unit.Settings.ContainsKey(name) && (parts.Length == 1 || int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            {
                if (parts.Length == 2)
                {
                    if (name == "RATE")
                        Thread.Sleep(RateChangeDelay);
                    unit.Settings[name] = int.Parse(parts[1], CultureInfo.InvariantCulture);
                }
                this.Reply(prefix + name + " = " + unit.Settings[name].ToString(CultureInfo.InvariantCulture) + EndOfResponse);
            }
            else
            {
                this.Reply(prefix + command + " @command unsupported by this firmware" + EndOfResponse);
            }
        }

        /// <summary>Streams one frame (sync byte, float) per sample at the unit's RATE until "PS".</summary>
        private void Stream(SimulatedTransducer unit)
        {
            while (!this.disposed && this.streamingUnit == unit)
            {
                byte[] frame = new byte[] { SyncByte }.Concat(LittleEndian((float)unit.Pressure)).ToArray();
                this.Write(frame);
                Thread.Sleep(Math.Max(1, 1000 / Math.Max(1, unit.Settings["RATE"])));
            }
        }

        private static byte[] LittleEndian(float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        private void Reply(string text)
        {
            this.Write(Encoding.ASCII.GetBytes(text));
        }

        private void Write(byte[] bytes)
        {
            lock (this.writeLock)
            {
                if (!this.disposed)
                {
                    this.port.Write(bytes, 0, bytes.Length);
                    this.port.Flush();
                }
            }
        }

        public void Dispose()
        {
            lock (this.writeLock)
            {
                this.disposed = true;
                this.port.Dispose();
            }
        }
    }
}
