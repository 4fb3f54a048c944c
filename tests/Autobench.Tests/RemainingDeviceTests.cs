using CalsaLin;
using Peldenor.Products.Usb;

namespace Autobench.Tests;

/// <summary>
/// Python modules through PythonExecutor, and the XtalX TCSC discovery that runs on it, against
/// the xtalx tools' stand-in (stubs/xtalx, put on PYTHONPATH here). TinCan itself is a DeviceBase
/// and reaches WPF, so its streaming does not run here. Run alone: they set the environment the
/// tools read, and the discovery logs as it goes.
/// </summary>
[CollectionDefinition(nameof(PythonDeviceTests), DisableParallelization = true)]
[Collection(nameof(PythonDeviceTests))]
public class PythonDeviceTests
{
    static PythonDeviceTests()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Autobench.slnx"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(root, "stubs", "xtalx"));
        Environment.SetEnvironmentVariable("XTALX_SENSORS", "TC-1,TC-2,TC-1");
    }

    [Fact]
    public async Task PythonExecutorReportsAModulesLinesAndExitCodeAndStopsItOnCancel()
    {
        var python = new PythonExecutor();
        var output = new List<string>();
        var errors = new List<string>();
        int? exitCode = null;
        python.OutputReceived += (_, line) => output.Add(line);
        python.ErrorReceived += (_, line) => errors.Add(line);
        python.Exited += (_, code) => exitCode = code;

        await python.ExecuteModuleAsync(TinCanConnector.pythonDiscoverModule, "", null, CancellationToken.None);
        Assert.Equal(["Sensor SN: TC-1", "Sensor SN: TC-2", "Sensor SN: TC-1"], output);
        Assert.Equal(0, exitCode);

        // A sensor that is not plugged in: the tool says so on stderr and exits 1.
        await python.ExecuteModuleAsync(TinCanConnector.pythonTemperatureMode, "no such folder", ["--sensor", "TC-9"], CancellationToken.None);
        Assert.Contains("TC-9", Assert.Single(errors));
        Assert.Equal(1, exitCode);

        // Monitoring runs until stopped: cancelling kills it, Exited still comes, and the call throws.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        output.Clear();
        python.OutputReceived += (_, line) => cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            python.ExecuteModuleAsync(TinCanConnector.pythonTemperatureMode, "", ["--sensor", "TC-2"], cancel.Token));
        Assert.NotEmpty(output);
        Assert.NotEqual(0, exitCode);

        Assert.True(await PythonExecutor.VerifyPython("3.6"));
        Assert.False(await PythonExecutor.VerifyPython("99"));
    }

    [Fact]
    public async Task TinCanConnectorReportsEachDiscoveredSensorOnce()
    {
        var found = new TaskCompletionSource<List<string>>();
        EventHandler<TinCanUpdateEventArgs> updated = (_, e) => found.TrySetResult(e.FoundSerialNumbers);
        TinCanConnector.Instance.TinCansUpdated += updated;
        try
        {
            TinCanConnector.Instance.CheckForTinCans();
            Assert.Equal(["TC-1", "TC-2"], await found.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally { TinCanConnector.Instance.TinCansUpdated -= updated; }
    }
}

public class UsbPressureSensorTests
{
    [Fact]
    public async Task PeldenorWrapperSetsTheTransducersRateAndRelaysItsReadings()
    {
        var unit = SimulatedUsbhUnit.Attach<PX409Usbh>("RATE-1");
        try
        {
            unit.Pressure = 12.5;
            var device = PX409Usbh.DetectDevices().Single(d => d.SerialNumber == "RATE-1");
            var sensor = (IPeldenor)Activator.CreateInstance(typeof(IPeldenor).Assembly.GetType("CalsaLin.PX409Wrapper")!, device)!;
            sensor.Initialize();

            sensor.SampleRate = PeldenorRate.Sps320;
            Assert.Equal((UsbhSampleRate.Sps320, PeldenorRate.Sps320), (device.SampleRate, sensor.SampleRate));

            var batch = new TaskCompletionSource<List<double>>();
            sensor.ReadingsReceived += (_, e) => batch.TrySetResult(e.Readings);
            sensor.StartStreaming();
            var readings = await batch.Task.WaitAsync(TimeSpan.FromSeconds(5));
            sensor.StopStreaming();

            // 320 samples a second arrive as 32 readings per 100 ms batch.
            Assert.Equal(32, readings.Count);
            Assert.All(readings, r => Assert.Equal(12.5, r, 3));
        }
        finally { unit.Detach(); }
    }

    [Fact]
    public void XtalXTakesTheSerialFromTheDeviceInfoText()
    {
        var info = string.Join(Environment.NewLine, "VendorID:0x0483", "ProductID:0xA34E", "ProductString:XtalX", "SerialString:XPS-0042");
        Assert.Equal("XPS-0042", XtalX.ParseUSBInfoForSerialString(info));
        Assert.Null(XtalX.ParseUSBInfoForSerialString("VendorID:0x0483"));
    }
}
