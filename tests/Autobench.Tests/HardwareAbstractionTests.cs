/*
 * Runs the singleton device factories through the steps a connector uses: ResetFromDeviceType
 * picks a kind, setters fill in its serial, name or port, and CanConfigDeviceConnect passes only
 * while a simulated drive, U6, USB transducer or camera with that identity is attached. Each
 * attach is paired with a detach, so no later test finds a leftover unit. Factory state carries
 * over between tests, so a test that reads New* values first resets the type or parses a
 * configuration. Other tests cover collection hooks, syringe lists per pump kind and Retiga frame
 * statistics.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;
using CetoniSDK;
using GeneralServices;
using LabJack.LabJackUD;
using Newtonsoft.Json.Linq;
using Peldenor.Products.Usb;
using Pvcam;

namespace Autobench.Tests;

/// <summary>
/// The device factories as the device connector and a configuration reload drive them, and the
/// Retiga camera's frames through the PVCAM stand-in. Connect itself and HardwareAbstraction raise
/// PropertyChanged (WPF), so they do not run here. The factories are singletons: their tests run
/// one after another in this class.
/// </summary>
public class HardwareAbstractionTests
{
    [Fact]
    public void EachFactoryOffersItsEnabledDeviceTypes()
    {
        // Key 1 is absent from the pump types, so the factory leaves that kind out of what it
        // offers.
        Assert.Equal([0, 2, 3, 4], PumpFactory.Instance.DeviceTypes.Keys.Order());
        // Key 4 is the virtual relative sensor the connector builds from two connected sensors.
        Assert.Equal([0, 1, 2, 3, 4], PressureSensorFactory.Instance.DeviceTypes.Keys.Order());
        Assert.Equal("Virtual Relative Sensor", PressureSensorFactory.Instance.DeviceTypes[4]);
        Assert.Equal(["XCite"], LightSourceFactory.Instance.DeviceTypes.Values);
        Assert.Equal(["ASI_TG1000"], MicroscopeFactory.Instance.DeviceTypes.Values);
        // The temperature kinds are checked by count only, seven in all.
        Assert.Equal(7, TemperatureControllerFactory.Instance.DeviceTypes.Count);
        Assert.Equal(["Hanbay Valve", "LabJack Solenoid", "Keyto Rotary Valve"], ValveFactory.Instance.DeviceTypes.Values);
        Assert.Equal(["Retiga"], CameraFactory.Instance.DeviceTypes.Values);
        Assert.Equal(["XtalX TCSC"], DensityViscositySensorFactory.Instance.DeviceTypes.Values);
    }

    [Fact]
    public void ATypeCanConnectOnceWhatItIsReachedThroughIsThere()
    {
        var pumps = PumpFactory.Instance;
        // Either call inside the lambda may raise the exception for type -1; the assertion holds
        // whichever one does.
        Assert.Throws<System.ComponentModel.InvalidEnumArgumentException>(() => { pumps.ResetFromDeviceType(-1); pumps.CanConfigDeviceConnect(); });
        // ISCO starts with letter "A" at 115200 baud, while Chemyx starts at 38400 with no letters
        // or unit.
        pumps.ResetFromDeviceType((int)PumpConfig.EnumTypes.ISCO);
        Assert.True(pumps.HasLetters && pumps.NewHasUnit && pumps.NewNeedsSerial && pumps.IsISCO);
        Assert.Equal(("A", 115200), (pumps.NewLetter, pumps.NewBaud));
        pumps.ResetFromDeviceType((int)PumpConfig.EnumTypes.Chemyx);
        Assert.False(pumps.HasLetters || pumps.NewHasUnit);
        Assert.Equal(38400, pumps.NewBaud);
        pumps.ResetFromDeviceType((int)PumpConfig.EnumTypes.Cetoni);
        pumps.SetName("neMESYS_HAL");
        // The drive name alone is not enough: the check fails until a simulated drive with exactly
        // that name is attached.
        Assert.False(pumps.CanConfigDeviceConnect());
        var drive = SimulatedDrive.Attach("neMESYS_HAL");
        Assert.True(pumps.CanConfigDeviceConnect() && pumps.ConnectEnabled);
        drive.Detach();

        var sensors = PressureSensorFactory.Instance;
        sensors.ResetFromDeviceType((int)PressureSensorConfig.EnumTypes.LabJackDifferential);
        Assert.True(sensors.NewNeedsLabJack && sensors.NewIsDifferential && !sensors.NewIsNormalLabjack);
        // The serial is a string here but must match the number a simulated U6 is attached under.
        sensors.SetLabJackSerial("320099001");
        Assert.False(sensors.CanConfigDeviceConnect());
        SimulatedU6.Attach(320099001);
        Assert.True(sensors.CanConfigDeviceConnect());
        SimulatedU6.Detach(320099001);
        sensors.ResetFromDeviceType((int)PressureSensorConfig.EnumTypes.Peldenor);
        sensors.SetSerialNumber("HAL-409");
        Assert.False(sensors.CanConfigDeviceConnect());
        // The Peldenor sensor is found by its serial number on an attached USB unit of type
        // PX409Usbh.
        var transducer = SimulatedUsbhUnit.Attach<PX409Usbh>("HAL-409");
        Assert.True(sensors.CanConfigDeviceConnect());
        transducer.Detach();

        var temperatures = TemperatureControllerFactory.Instance;
        temperatures.ResetFromDeviceType((int)TemperatureControllerConfig.EnumTypes.TempGroup);
        // A temperature group passes both checks with no hardware attached.
        Assert.True(temperatures.NewHasExistingGroup && temperatures.ConnectEnabled && temperatures.CanConfigDeviceConnect());
        temperatures.ResetFromDeviceType((int)TemperatureControllerConfig.EnumTypes.Peldenor);
        // For a Peldenor controller, naming a port is enough to enable Connect.
        temperatures.NewCOM = "COM9";
        Assert.True(temperatures.ConnectEnabled);
        // Another serial kind starts with no port, so it cannot connect until one is chosen.
        temperatures.ResetFromDeviceType((int)TemperatureControllerConfig.EnumTypes.JulaboME);
        Assert.False(temperatures.ConnectEnabled || temperatures.NewCOM != null);

        var cameras = CameraFactory.Instance;
        cameras.ResetFromDeviceType(0);
        cameras.SetSerialNumber("HAL-CAM");
        // ConnectEnabled already holds with only a serial set, yet CanConfigDeviceConnect fails
        // until a camera with that serial exists.
        Assert.True(cameras.NewHasSerialNumber && cameras.ConnectEnabled);
        Assert.False(cameras.CanConfigDeviceConnect());
        var camera = SimulatedCamera.Attach("HAL-CAM", 64, 48);
        // The serial list is read again only here, so a camera attached after the reset appears
        // only after this refresh.
        cameras.RefreshSerialNumbers();
        Assert.Contains("HAL-CAM", cameras.SerialNumberList);
        Assert.True(cameras.CanConfigDeviceConnect());
        camera.Detach();
    }

    [Fact]
    public void ALabJackSensorWithNoLabJackPickedCannotConnect()
    {
        var sensors = PressureSensorFactory.Instance;
        sensors.ResetFromDeviceType((int)PressureSensorConfig.EnumTypes.LabJackSingledEnded);
        // With no serial picked, an attached U6 still does not satisfy the check; the check looks
        // for the named unit.
        sensors.LabJackSerial = null;
        SimulatedU6.Attach(320099003);
        try { Assert.False(sensors.CanConfigDeviceConnect()); }
        finally { SimulatedU6.Detach(320099003); }
    }

    private class SensorList : ManagedEventCollection<IPressureSensor>
    {
        /// <summary>
        /// Records each hook call in order, so the test can check which item was removed or added
        /// and in what sequence.
        /// </summary>
        public readonly List<(string, IPressureSensor)> Hooks = [];
        protected override void OnItemAdded(IPressureSensor item) => Hooks.Add(("added", item));
        protected override void OnItemRemoved(IPressureSensor item) => Hooks.Add(("removed", item));
    }

    [Fact]
    public void ReplacingAndClearingDevicesUnhooksTheOldAndHooksTheNew()
    {
        // Only the instances' identities matter, so they are made without running their
        // constructors.
        IPressureSensor NewSensor() => (IPressureSensor)RuntimeHelpers.GetUninitializedObject(typeof(LabjackPressureSensor));
        var (a, b, c) = (NewSensor(), NewSensor(), NewSensor());
        var list = new SensorList { a, b };
        var relayed = new List<System.Collections.Specialized.NotifyCollectionChangedAction>();
        list.CollectionChanged += (_, e) => relayed.Add(e.Action);
        // Drops the two "added" entries from the initializer, leaving only the replace and the
        // clear.
        list.Hooks.Clear();

        list[0] = c;
        list.Clear();
        // Replacing slot 0 unhooks a before hooking c; Clear then unhooks c and b in list order,
        // since the list is now [c, b].
        Assert.Equal([("removed", a), ("added", c), ("removed", c), ("removed", b)], list.Hooks);
        // The collection raises one Replace and one Reset, not a separate event for each removed
        // item.
        Assert.Equal([System.Collections.Specialized.NotifyCollectionChangedAction.Replace, System.Collections.Specialized.NotifyCollectionChangedAction.Reset], relayed);
    }

    [Fact]
    public void ASavedConfigurationSetsTheFactoryTypeFirstThenItsSettings()
    {
        var sensors = PressureSensorFactory.Instance;
        // DeviceEnumType comes fourth here, yet the ports set before it still survive, so the type
        // is applied before the other settings.
        var saved = JArray.Parse("""
            [{"LabJackAnalogPort": 2}, {"LabJackAnalogPortReference": 3}, {"Nickname": "Inlet"},
             {"DeviceEnumType": "LabJackDifferential"}, {"SerialNumber": "320099002"}, {"GridPosition": 5}, {"CalibrationSlope": 0.01}]
            """);
        sensors.ParseInJsonConfig(saved);
        Assert.Equal((int)PressureSensorConfig.EnumTypes.LabJackDifferential, sensors.NewType);
        // The analog ports read as integers from the JSON come back as the strings "2" and "3".
        Assert.Equal(("2", "3"), sensors.LabJackAINDiff);
        Assert.Equal(("320099002", "Inlet", 5), (sensors.LabJackSerial, sensors.NewNickname, sensors.NewGridPosition));
        sensors.SetHostedDeviceConfigs(new JArray());
        sensors.CleanFactory();
        // After an empty hosted list and CleanFactory, type, nickname and grid position return to
        // -1, null and 0.
        Assert.Equal((-1, (string)null, 0), (sensors.NewType, sensors.NewNickname, sensors.NewGridPosition));
    }

    [Fact]
    public void EachPumpTypeIsOfferedItsOwnSyringes()
    {
        var syringes = SyringeFactory.Instance;
        // The selected pump kind is set through its private field instead of through the pump
        // factory.
        var selectedPump = typeof(SyringeFactory).GetField("_selectedPumpType", BindingFlags.Instance | BindingFlags.NonPublic)!;
        selectedPump.SetValue(syringes, PumpConfig.EnumTypes.ISCO);
        // ISCO pumps are offered exactly two syringes, 65 then 260.
        Assert.Equal([SyringeConfig.EnumTypes.ISCO_65, SyringeConfig.EnumTypes.ISCO_260], syringes.PumpSpecificSyringeTypes.Keys.Select(k => (SyringeConfig.EnumTypes)k));
        selectedPump.SetValue(syringes, PumpConfig.EnumTypes.HarvardSingle);
        Assert.DoesNotContain((int)SyringeConfig.EnumTypes.ISCO_65, syringes.PumpSpecificSyringeTypes.Keys);
        Assert.DoesNotContain((int)SyringeConfig.EnumTypes.Cetoni_XL_10ml, syringes.PumpSpecificSyringeTypes.Keys);
        selectedPump.SetValue(syringes, PumpConfig.EnumTypes.Cetoni);
        Assert.Contains((int)SyringeConfig.EnumTypes.Cetoni_XL_10ml, syringes.PumpSpecificSyringeTypes.Keys);
    }

    [Fact]
    public void RetigaFramesFollowTheCameraSettingsAndALostCameraIsReported()
    {
        var unit = SimulatedCamera.Attach("HAL-RETIGA", 64, 48);
        var pvcam = Pvcam.Camera.Open("HAL-RETIGA");
        // The camera is made without its constructor; only the PVCAM handle and the frame lock are
        // set, since GrabFrame reads them.
        var retiga = (RetigaCamera)RuntimeHelpers.GetUninitializedObject(typeof(RetigaCamera));
        foreach (var (name, value) in new (string, object)[] { ("camera", pvcam), ("frameLock", new object()) })
            typeof(RetigaCamera).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(retiga, value);

        pvcam.ExposureMs = 10;
        Assert.True(retiga.GrabFrame());
        var single = retiga.PreviousStats;
        // Every pixel lands in one bin: 64 by 48 gives 3072 counts over 16384 bins.
        Assert.Equal(64 * 48, single.Histogram.Sum());
        Assert.Equal(1 << 14, single.Histogram.Length);

        // Twice the exposure doubles the light above the offset; 2x2 binning sums four pixels into one.
        pvcam.ExposureMs = 20;
        Assert.True(retiga.GrabFrame());
        // With an offset of 100 counts, doubling exposure from 10 to 20 ms should double the mean
        // above it, so a ratio near 2.
        Assert.InRange((retiga.PreviousStats.Mean - 100) / (double)(single.Mean - 100), 1.8, 2.2);
        pvcam.Binning = 2;
        Assert.True(retiga.GrabFrame());
        Assert.Equal(32 * 24, retiga.PreviousStats.Histogram.Sum());
        // Binning quarters the pixel count to 768, and four summed pixels at twice the exposure
        // give about 4 × 2 = 8 times the light.
        Assert.InRange((retiga.PreviousStats.Mean - 100) / (double)(single.Mean - 100), 7, 9);
        Assert.Equal(3, retiga.TotalAcquiredFrameCount);

        CameraDisconnectedEventArgs lost = null;
        retiga.CameraForcedDisconnected += (_, e) => lost = e;
        unit.Detach();
        Assert.False(retiga.GrabFrame());
        Assert.True(retiga.IsForcedDisconnect && !retiga.HasCamera);
        // The event reports the three frames taken before the camera was lost.
        Assert.Equal(3, lost.CameraFrameNumber);
    }
}
