using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CalsaLin;
using Microsoft.Win32.SafeHandles;

namespace Autobench.Tests;

public class CalsaLinSharedTests
{
    [Fact]
    public void RelayAutotuneFindsTheUltimateGainOfAnIntegratingLoop()
    {
        // Phase 3 samples every 250 ms of wall time; the test takes one sample per call instead.
        var tuner = new PidAutotune(1.0, 1, -1);
        typeof(PidAutotune).GetField("sampleTime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(tuner, 0);

        // Plant: x rises 0.01 per sample per unit of output, seen 10 samples late. With the relay's
        // noise band of 0.1 it swings ±0.2, so Ku = 4·1/(π·0.2).
        double x = 0.01, output = 0;
        var deadTime = new Queue<double>(Enumerable.Repeat(0.0, 10));
        var done = 0;
        for (var n = 0; n < 5000 && done == 0; n++)
        {
            var input = x + 1e-6 * n;
            done = tuner.RunAutotune(ref input, ref output);
            deadTime.Enqueue(output);
            x += 0.01 * deadTime.Dequeue();
        }

        Assert.Equal(1, done);
        Assert.InRange(tuner.GetKp() / 0.4, 0.9 * 4 / (Math.PI * 0.2), 1.1 * 4 / (Math.PI * 0.2));
        Assert.Equal(0, tuner.GetKd());
    }

    [Fact]
    public void APidResetForgetsItsLastAverageAndTimesItsNextCallAfresh()
    {
        // Made without its constructor, whose device setters notify through WPF.
        var pid = (PidController)RuntimeHelpers.GetUninitializedObject(typeof(PidController));
        typeof(PidController).GetField("stopWatch", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(pid, new System.Diagnostics.Stopwatch());
        pid.ControlVariable(0, 10, 5);
        pid.ControlVariable(0, 10, 6);
        pid.ResetPID();
        Assert.Equal(0, pid.AveragedProcessVariableLast);

        // The idle time after a reset is no interval: the next call only starts timing, as the first does.
        Thread.Sleep(100);
        pid.ControlVariable(0, 10, 7);
        Assert.Equal(0, pid.UpdateInterval);
    }

    [Fact]
    public void UnitConversionsOnValuesHandOnToUnits()
    {
        Assert.Equal(14.5038, 100.0.PressureConversionFromBase("psi"), 6);
        Assert.Equal(100, 14.5038.PressureConversionToBase("psi"), 6);
        Assert.Equal(298.15, 25.0.TemperatureConversionFromBase("K"), 6);
        Assert.Equal(100, 212.0.TemperatureConversionToBase("°F"), 6);
        Assert.Equal(120, 2.0.TimeConversionToBase("min"));
        Assert.Equal(60000, Units.FlowConversionFromBase(1, "μL/min"), 6);
    }

    [Fact]
    public void APerTimeValueIsConvertedFromTheSymbolTheRecipeScreenGives()
    {
        // GetCurrentSymbolForDimension gives "1/min" when minutes are selected.
        Assert.Equal(1.0 / 60, Units.ConvertUnitToBase(1, "Inverse Time", "1/min"), 9);
    }

    [Fact]
    public void HALibNamesPositionsAndRoundsAsTheStagesAndPumpsExpect()
    {
        // Stage slots are named from a zero-based index and read back one-based.
        Assert.Equal(["A", "Z", "AA"], new[] { 0, 25, 26 }.Select(HALib.ExcelColumnNameFromInt));
        Assert.Equal([1, 26, 27, 0], new[] { "A", "Z", "AA", null }.Select(HALib.IntFromExcelColumnName));

        Assert.Equal(123000, HALib.RoundToSignificantDigits(123456, 3));
        Assert.Equal(0.00123, HALib.RoundToSignificantDigits(0.0012345, 3));
        Assert.Equal(0.29, HALib.RoundTowardsZero(0.29, 2));
        Assert.Equal(-1.23, HALib.RoundTowardsZero(-1.239, 2));
        Assert.True(HALib.SameWithinSignificance(1.00004, 1.00001, 4));

        // A flow limit bounds the size of a setpoint whatever the limit's sign.
        Assert.Equal(-2, HALib.ClosestToZero(-5, 2));
        Assert.Equal(-2, HALib.ClosestToZero(-5, -2));
        Assert.Equal(1, HALib.ClosestToZero(1, 2));
        Assert.True(HALib.SameWithinPercent(0.96, 1, 5));
        Assert.False(HALib.SameWithinPercent(0.94, 1, 5));
    }

    [Fact]
    public void PortSettingsSurviveSaveAndLoad()
    {
        var file = Path.Combine(Path.GetTempPath(), $"ports-{Guid.NewGuid():N}.xml");
        try
        {
            var saved = new PortSettings(115200, Handshake.RequestToSend, Parity.Odd, "COM7", 7, StopBits.Two, "stage", 500, 600);
            Assert.True(PortSettings.Save(saved, file));

            var loaded = PortSettings.Load(file);
            Assert.Equal((115200, Handshake.RequestToSend, Parity.Odd, "COM7", 7, StopBits.Two, 500, 600),
                (loaded.BaudRate, loaded.Handshake, loaded.Parity, loaded.PortName, loaded.DataBits, loaded.StopBits, loaded.ReadTimeout, loaded.WriteTimeout));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void StagePointsAreInterpolatedAlongTheLine()
    {
        var start = Tuple.Create(0.0, 0.0);
        var end = Tuple.Create(100.0, -40.0);
        Assert.Equal(Tuple.Create(25.0, -10.0), MicroscopeStageHelper.GetPointOnLine(start, end, 0.25));
        Assert.Equal(end, MicroscopeStageHelper.GetPointOnLine(start, end, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => MicroscopeStageHelper.GetPointOnLine(start, end, 1.5));
    }

    [Fact]
    public void DataLogThinningKeepsASpikeNextToTheEnd()
    {
        var t0 = DateTime.Now;
        var points = new Collection<DataLog.PointModel>(new[] { 0.0, 1, 2, 9, 4 }
            .Select((v, i) => new DataLog.PointModel { Date = t0.AddSeconds(i), Value = v }).ToList());

        var thinned = DataLog.DouglasPeucker(points, epsilon: 2, targetSpacing: 100);

        Assert.Equal([0.0, 9, 4], thinned.Select(p => p.Value));
    }
}

/// <summary>
/// The serial port queue of folder 013 against a pseudo-terminal that plays the device, and the
/// rolling log it writes to.
/// </summary>
public class SerialControlTests
{
    [Fact]
    public void TheRollingLogIsWrittenUnderTheFolderItWasGiven()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"rig-{Guid.NewGuid():N}");
        var logs = Path.Combine(folder, "logs");
        try
        {
            Logging.Initialize(folder, "rig", true);
            Logging.Write("pump", "started");
            SpinWait.SpinUntil(() => Directory.Exists(logs) && Directory.EnumerateFiles(logs).Any(f => new FileInfo(f).Length > 0), 5000);
            Logging.CloseLog();

            Assert.Contains("[pump] started", File.ReadAllText(Directory.EnumerateFiles(logs).Single()));
        }
        finally { Directory.Delete(folder, true); }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    [Fact]
    public void ACommandIsSentAndOnlyItsReplyIsDelivered()
    {
        Assert.Equal(0, openpty(out var masterFd, out var slaveFd, 0, 0, 0));
        using var device = new FileStream(new SafeFileHandle(masterFd, true), FileAccess.ReadWrite, 1);
        using var slave = new SafeFileHandle(slaveFd, true);
        var port = Marshal.PtrToStringAnsi(ptsname(masterFd))!;

        var serial = new SerialControl("stage", new PortSettings(9600, Handshake.None, Parity.None, port, 8, StopBits.One, "stage", 1000, 1000));
        Assert.True(serial.Connect());
        serial.StartupResources();
        try
        {
            var listener = new DataQueue<WasReceived_Who_Data>(7, true, false, false);
            serial.RegisterForData(listener);

            // A banner the device prints on its own is not taken as the reply to the next command.
            device.Write("READY\r\n"u8);
            Thread.Sleep(100);
            serial.Send(7, "W X Y\r\n");

            var buffer = new byte[32];
            Assert.Equal("W X Y\r\n", Encoding.ASCII.GetString(buffer, 0, device.Read(buffer)));
            device.Write(":A 12 34\r\n"u8);

            var reply = "";
            for (var i = 0; i < 50 && reply == ""; i++, Thread.Sleep(20))
                reply = DataQueue<WasReceived_Who_Data>.PullDataAsString(listener);
            Assert.Equal(":A 12 34\r\n", reply);

            // Without CRLF, a reply that arrives in two pieces is delivered once its CR is in.
            serial.Send(7, "W Z\r"u8.ToArray(), false);
            Assert.Equal("W Z\r", Encoding.ASCII.GetString(buffer, 0, device.Read(buffer)));
            device.Write(":A 5"u8);
            Thread.Sleep(100);
            device.Write("6\r"u8);
            reply = "";
            for (var i = 0; i < 50 && reply == ""; i++, Thread.Sleep(20))
                reply = DataQueue<WasReceived_Who_Data>.PullDataAsString(listener);
            Assert.Equal(":A 56\r", reply);

            // A write that times out awaits no reply, so the next command still goes out.
            serial.Send(7, Enumerable.Repeat((byte)'A', 1 << 15).ToArray(), false);
            Thread.Sleep(1500);
            serial.Send(7, "W X Y\r\n");
            var sent = new MemoryStream();
            var drained = Task.Run(() =>
            {
                while (!Encoding.ASCII.GetString(sent.ToArray()).EndsWith("W X Y\r\n"))
                    sent.Write(buffer, 0, device.Read(buffer));
            });
            Assert.True(SpinWait.SpinUntil(() => drained.IsCompleted, 5000));
        }
        finally { serial.ShutdownResources(); }
    }
}
