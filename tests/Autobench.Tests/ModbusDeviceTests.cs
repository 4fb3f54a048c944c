using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;
using LabJack.LabJackUD;
using NModbus;
using NModbus.IO;

namespace Autobench.Tests;

/// <summary>
/// The Modbus hosts (Hanbay valves, Peldenor controllers) through the NModbus stand-in against
/// slaves simulated on the stream, and the LabJack host against the simulated U6. A device's
/// constructor raises PropertyChanged, which needs WPF, so the devices are made without it and
/// given only what the code under test reads.
/// </summary>
public class ModbusDeviceTests
{
    private static T Bare<T>(params (string Member, object Value)[] members)
    {
        var device = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var (member, value) in members)
        {
            for (var type = typeof(T); type != null; type = type.BaseType)
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                if (type.GetField(member, all) is { } field) { field.SetValue(device, value); break; }
                if (type.GetProperty(member, all) is { } property) { property.SetValue(device, value); break; }
            }
        }
        return device;
    }

    private static PeldenorTemperatureController Zone(byte slaveId) => Bare<PeldenorTemperatureController>(("SlaveId", slaveId));

    [Fact]
    public void AHanbayValveIsProbedAndDrivenThroughItsRegisters()
    {
        var bus = new SimulatedBus();
        ushort[] settings = [50, 80, 5, 0, 0, 10000, 0, 10000, 2500, 0xFFFF];
        settings.CopyTo(bus.Holding(3), 0);
        var host = Bare<HanbayValveHost>(("Master", bus.Master));
        var valve = Bare<HanbayValve>(("SlaveId", (byte)3), ("ValveControllerHost", host));

        Assert.True(host.ReadModbusDeviceInfo(valve));
        Assert.Equal((5, 0, 10000, 2500), ((int)valve.NumberOfTurns, (int)valve.InputRangeLow, (int)valve.InputRangeHigh, (int)valve.TargetPosition));

        // Open drives the target register to the input range's top.
        host.WriteHoldingRegister(valve.SlaveId, 8, valve.InputRangeHigh);
        Assert.Equal(10000, bus.Holding(3)[8]);
        Assert.False(host.comTimeout);
    }

    [Fact]
    public void PlatinumZonesTakeFloatSetpointsAndPlainZonesSignedTenths()
    {
        var bus = new SimulatedBus();
        var host = Bare<PeldenorHybridTemperatureControllerHost>(("Master", bus.Master));
        bus.Holding(1);
        bus.Holding(101);

        // Addresses up to 99 are Platinum controllers: an IEEE single, high word first.
        var platinum = Zone(1);
        Assert.Equal(37.5, host.SetTemperatureSetPoint(platinum, 37.5));
        Assert.Equal([0x4216, 0x0000], bus.Holding(1)[0x02E2..0x02E4]);
        var requests = bus.Requests;
        host.SetTemperatureSetPoint(platinum, 37.5);
        Assert.Equal(requests, bus.Requests);

        // Addresses above 99 are the plain controllers: tenths, negative in two's complement.
        var plain = Zone(101);
        host.SetTemperatureSetPoint(plain, -5);
        Assert.Equal(0xFFCE, bus.Holding(101)[0x1001]);
        Assert.True(host.SetCalibration(plain, -2.5));
        Assert.Equal(0xFFE7, bus.Holding(101)[0x1016]);
        Assert.Equal(-2.5, host.GetCalibration(plain));
    }

    [Fact]
    public void APidGainWrittenSoonAfterAPollIsReadBackAndConfirmed()
    {
        var bus = new SimulatedBus();
        bus.Holding(5);
        bus.Holding(105);
        // The gains were read a moment ago, so only a forced read-back confirms the write.
        var now = (long)HALib.UnixTime();
        var platinum = Bare<PeldenorTemperatureController>(("SlaveId", (byte)5), ("gainProportional", 2.5), ("lastPIDfetch", now));
        Assert.True(PeldenorPlatinumTemperatureControllerHost.SetPID(platinum, bus.Master, "GainProportional"));
        var plain = Bare<PeldenorTemperatureController>(("SlaveId", (byte)105), ("gainProportional", 2.5), ("lastPIDfetch", now));
        Assert.True(PeldenorTemperatureControllerHost.SetPID(plain, bus.Master, "GainProportional"));
        Assert.Equal(25, bus.Holding(105)[0x1009]);
    }

    [Fact]
    public void BusFailuresAreReportedWithoutBreakingTheCaller()
    {
        var bus = new SimulatedBus();
        var hanbayHost = Bare<HanbayValveHost>(("Master", bus.Master), ("Serial", new SerialDevice()));

        // A probe of an address that stays silent marks the bus as timed out.
        var absent = Bare<HanbayValve>(("SlaveId", (byte)9), ("ValveControllerHost", hanbayHost));
        Assert.False(hanbayHost.ReadModbusDeviceInfo(absent));
        Assert.True(hanbayHost.comTimeout);

        // A slave that refuses the register answers with an exception reply.
        bus.Holding(4);
        bus.Refuse = true;
        Assert.False(PeldenorTemperatureControllerHost.SetCalibration(Zone(4), bus.Master, 1));
        Assert.Equal(0.0, PeldenorTemperatureControllerHost.GetCalibration(Zone(4), bus.Master));
        Assert.True(double.IsNaN(PeldenorPlatinumTemperatureControllerHost.GetCalibration(Zone(4), bus.Master)));
        Assert.Throws<Exception>(() => PeldenorPlatinumTemperatureControllerHost.SetTemperatureSetPoint(Zone(4), bus.Master, 30));
    }

    [Fact]
    public void LabJackUnitsAreListedAndTheirRelaysSwitched()
    {
        SimulatedU6.Attach(320005501);
        var unit = SimulatedU6.Attach(320005502);
        try
        {
            Assert.Contains("320005501", LabJackConnector.ConnectedLabJackSerials);
            Assert.Contains("320005502", LabJackConnector.ConnectedLabJackSerials);

            // Relay RLY2 is the U6's EIO2, digital line 10.
            var host = Bare<LabJackHost>(("u6", new U6(LJUD.CONNECTION.USB, "320005502", false)));
            host.SetDigitalON((int)RelayOut.RLY2);
            Assert.True(unit.GetDigital(10));
            host.SetDigitalOFF((int)RelayOut.RLY2);
            Assert.False(unit.GetDigital(10));
        }
        finally
        {
            SimulatedU6.Detach(320005501);
            SimulatedU6.Detach(320005502);
        }
    }

    [Fact]
    public void LabJackRangesAreOfferedInVolts()
    {
        var ranges = LabJackHost.VoltageRanges();
        Assert.Equal("Bipolar 5V", ranges["BIP5V"]);
        Assert.Equal("Bipolar 0.1V", ranges["BIPP1V"]);
        Assert.Equal("Unipolar 0.01V", ranges["UNIP01V"]);
    }

    /// <summary>
    /// Modbus RTU slaves in memory behind one stream: each write is a request frame, answered from
    /// the addressed slave's holding registers (functions 3, 6 and 16); an address with no registers
    /// stays silent, and Refuse answers every request with exception 2 (illegal address).
    /// </summary>
    private sealed class SimulatedBus : IStreamResource
    {
        private readonly Dictionary<byte, ushort[]> slaves = new();
        private readonly Queue<byte> reply = new();

        public SimulatedBus() => Master = new ModbusFactory().CreateRtuMaster(this);

        public IModbusMaster Master { get; }
        public bool Refuse { get; set; }
        public int Requests { get; private set; }
        public ushort[] Holding(byte slave) => slaves.TryGetValue(slave, out var registers) ? registers : slaves[slave] = new ushort[0x1100];

        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public void DiscardInBuffer() => reply.Clear();
        public void Dispose() { }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (reply.Count == 0) throw new TimeoutException();
            var n = Math.Min(count, reply.Count);
            for (var i = 0; i < n; i++) buffer[offset + i] = reply.Dequeue();
            return n;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var frame = buffer[offset..(offset + count)];
            Assert.Equal(Crc(frame[..^2]), frame[^2] | frame[^1] << 8);
            Requests++;
            if (!slaves.TryGetValue(frame[0], out var registers)) return;

            byte function = frame[1];
            int address = frame[2] << 8 | frame[3], value = frame[4] << 8 | frame[5];
            List<byte> answer = [frame[0], function];
            if (Refuse)
            {
                answer = [frame[0], (byte)(function | 0x80), 2];
            }
            else if (function == 3)
            {
                answer.Add((byte)(2 * value));
                foreach (var register in registers[address..(address + value)]) answer.AddRange([(byte)(register >> 8), (byte)register]);
            }
            else
            {
                if (function == 6) registers[address] = (ushort)value;
                for (var i = 0; function == 16 && i < value; i++) registers[address + i] = (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                answer.AddRange(frame[2..6]);
            }
            var crc = Crc([.. answer]);
            answer.AddRange([(byte)crc, (byte)(crc >> 8)]);
            answer.ForEach(reply.Enqueue);
        }

        private static int Crc(byte[] data)
        {
            var crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
