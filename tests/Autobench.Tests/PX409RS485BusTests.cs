using System.Diagnostics;
using Peldenor.Products.RS485;
using PX409Simulator;

namespace Autobench.Tests;

// The bus against simulated PX409 units on the far end of a socat pseudo-terminal pair.
public sealed class PX409RS485BusTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("px409").FullName;
    private readonly Process socat;
    private readonly PX409RS485Bus bus = new PX409RS485Bus();
    private SimulatedBus simulator;

    public PX409RS485BusTests()
    {
        // Fails the test when socat is missing (CI installs the Debian package).
        this.socat = Process.Start("socat", $"pty,raw,echo=0,link={this.dir}/sim pty,raw,echo=0,link={this.dir}/bus");
        Stopwatch waited = Stopwatch.StartNew();
        while (!(File.Exists(this.dir + "/sim") && File.Exists(this.dir + "/bus")) && waited.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
    }

    private PX409RS485Bus Open(params SimulatedTransducer[] units)
    {
        this.simulator = new SimulatedBus(this.dir + "/sim", units);
        this.bus.Initialize(this.dir + "/bus");
        return this.bus;
    }

    // The bus gives a standalone unit 25 ms to answer its probe, which a loaded test machine can
    // miss, so discovery is tried up to three times.
    private void DetectStandalone()
    {
        for (int i = 0; i < 3 && this.bus.StandaloneDeviceOnBus == null; i++)
            this.bus.DetectDevicesOnBus();
    }

    public void Dispose()
    {
        this.bus.Dispose();
        this.simulator?.Dispose();
        this.socat.Kill();
        this.socat.WaitForExit();
        Directory.Delete(this.dir, true);
    }

    [Fact]
    public void StandaloneUnitIsFoundAndReadInAsciiAndBinary()
    {
        PX409RS485Bus bus = this.Open(new SimulatedTransducer("404900125", 101.5));

        this.DetectStandalone();

        Assert.Equal("404900125", bus.StandaloneDeviceOnBus.SerialNumber);
        Assert.Empty(bus.MultidropDevicesOnBus);
        Assert.Equal(101.5, bus.ReadPressure());
        Assert.Equal("PSI", bus.ReadUnits());
        Assert.Equal(101.5f, bus.ReadFullPrecisionPressure());
    }

    [Fact]
    public void MultidropUnitsAreFoundByAddressAndReadInAsciiAndBinary()
    {
        PX409RS485Bus bus = this.Open(new SimulatedTransducer("404900123", 14.7, 1), new SimulatedTransducer("404900124", -3.25, 5));

        bus.DetectDevicesOnBus();

        Assert.Null(bus.StandaloneDeviceOnBus);
        Assert.Equal(["1 404900123", "5 404900124"], bus.MultidropDevicesOnBus.Select(d => d.UnitAddress + " " + d.SerialNumber));
        Assert.Equal(-3.25, bus.ReadPressure(5));
        Assert.Equal(14.7f, bus.ReadFullPrecisionPressure(1));
    }

    [Fact]
    public void AddressedRateWriteWaitsForTheSlowReplyAndReadsBack()
    {
        PX409RS485Bus bus = this.Open(new SimulatedTransducer("404900123", 14.7, 5));

        // The simulated unit takes longer than the port's ordinary timeout to answer a rate change.
        Assert.Equal(80, bus.WriteSampleRateValue(5, 80));
        Assert.Equal(80, bus.ReadSampleRateValue(5));
    }

    [Fact]
    public void StreamingDeliversReadingsUntilStoppedAndTheUnitAnswersAgain()
    {
        PX409RS485Bus bus = this.Open(new SimulatedTransducer("404900125", 42.5));
        this.simulator.Units[0].Settings["RATE"] = 200;
        this.DetectStandalone();
        List<double> readings = new List<double>();
        bus.ReadingsReceived += (s, e) => { lock (readings) readings.AddRange(e.Readings); };

        bus.StartStreaming();
        Stopwatch waited = Stopwatch.StartNew();
        while (readings.Count < 10 && waited.ElapsedMilliseconds < 5000)
            Thread.Sleep(20);
        bus.StopStreaming();

        Assert.False(bus.IsStreaming);
        Assert.True(readings.Count >= 10);
        Assert.All(readings, r => Assert.Equal(42.5, r));
        Assert.Equal(42.5, bus.ReadPressure());
    }

    [Fact]
    public void UnsupportedReplyRaisesUnexpectedResponse()
    {
        // A standalone unit answers an addressed command with "@command unsupported".
        PX409RS485Bus bus = this.Open(new SimulatedTransducer("404900125", 101.5));

        Assert.Throws<InvalidDataException>(() => bus.ReadIirFilterValue(5));
    }
}
