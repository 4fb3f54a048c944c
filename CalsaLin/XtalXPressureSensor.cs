/*
 * Wraps a USB pressure sensor that streams pressure and temperature packets. Static members list
 * attached sensors by their USB serial string and track which serials an instance already owns, so
 * each serial is offered only once. Callers construct an XtalX with a serial taken from
 * AvailableXtalX, then call StartStreaming. A background task reads 1024-byte packets, converts
 * pressure from psia to kPa and pushes both values into RawPressure and Temperature. When reads
 * run dry or streaming is cancelled, the instance disposes itself, releases the USB interface and
 * frees its serial for rediscovery.
 */
using GeneralServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using static GeneralServices.NotifiableBase;

namespace CalsaLin;

/// <summary>
/// Thrown by StreamLoop when a read returns zero bytes, so StreamAway can count it against its
/// retry budget.
/// </summary>
public class XtalXNoBytesException : Exception
{
    public XtalXNoBytesException()
    {
    }

    public XtalXNoBytesException(string message)
        : base(message)
    {
    }

    public XtalXNoBytesException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Sensor instance bound to one serial number; its lifetime spans construction, streaming and
/// self-disposal.
/// </summary>
[ConfigurableDevice(DeviceConnectType.MANUAL_ADAPTER)]
public class XtalX : PressureSensorBase, IPressureSensor
{
    public delegate void RaiseNewReadingCallback(double pressure, double temperature);

    static public UsbDeviceFinder PhaseSenorsXtalXFinder = new(0x483, 0xa34e);
    /// <summary>
    /// Serials claimed by live instances, shared across all instances; added in GetXtalXSensor and
    /// removed in Dispose.
    /// </summary>
    private static readonly List<string> InstantiatedSerialList = new();

    public UsbDevice XtalXDevice;

    /// <summary>
    /// Cache rebuilt on each RefreshConnectedXtalXPressureSensors call, holding discovered serials
    /// that no instance owns yet.
    /// </summary>
    private static List<string> _availableXtalX = new();

    /// <summary>
    /// Guards Dispose so repeated calls, including the one StreamAway makes itself, do the cleanup
    /// only once.
    /// </summary>
    private bool disposed;

    public override string Type { get; protected set; } = "XtalX";

    /// <summary>
    /// The nickname embeds Type, so it is rebuilt whenever the type changes.
    /// </summary>
    public override void SetType(string type)
    {
        base.SetType(type);
        InitNickname();
    }

    internal void InitNickname()
    {
        Nickname = Type + " SN:" + SerialNumber;
    }

    /// <summary>
    /// Opens every registered USB device and collects the serial strings it can parse. Devices with
    /// no serial line are ignored.
    /// </summary>
    public static void RefreshConnectedXtalXPressureSensors()
    {
        _availableXtalX.Clear();
        AuditLogger.Debug("Generating list of avialable XtalX Sensors");
        foreach (UsbRegistry usb in UsbDevice.AllDevices)
        {
            if (usb.Open(out var device))
            {
                var usbInfo = device.Info.ToString();
                // Devices whose info text mentions TinCan are skipped even when they report a
                // serial.
                if (usbInfo.Contains("TinCan"))
                {
                    continue;
                }

                var serialString = ParseUSBInfoForSerialString(usbInfo);
                if (serialString == null)
                {
                    continue;
                }

                AuditLogger.Info("Found Serial Number: " + serialString);
                // Skips duplicates and serials already owned by an instance, so the list stays
                // unique.
                if (!_availableXtalX.Contains(serialString) && !InstantiatedSerialList.Contains(serialString))
                {
                    _availableXtalX.Add(serialString);
                }
            }
        }
    }

    /// <summary>
    /// Each read rescans the bus, so the result reflects devices attached right now, minus claimed
    /// serials.
    /// </summary>
    public static List<string> AvailableXtalX
    {
        get
        {
            RefreshConnectedXtalXPressureSensors();
            return _availableXtalX.Where(x => !InstantiatedSerialList.Contains(x)).ToList();
        }
    }

    /// <summary>
    /// Returns the text after the first line beginning with "SerialString:". For example,
    /// "SerialString:ABC" yields "ABC". It returns null when no such line exists or the input has
    /// no line of that form.
    /// </summary>
    public static string ParseUSBInfoForSerialString(string usbInfo)
    {
        var lines = usbInfo.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        foreach (var line in lines)
        {
            if (!line.StartsWith("SerialString:"))
            {
                continue;
            }

            return line.Replace("SerialString:", null);
        }

        return null;
    }

    double IPressureSensor.Pressure
    {
        get => Pressure;
        set => Pressure = value;
    }

    double IPressureSensor.DisplayPressure
    {
        get => DisplayPressure;
        set => DisplayPressure = value;
    }

    double IPressureSensor.SystemMaxPressure
    {
        get => SystemMaxPressure;
        set => SystemMaxPressure = value;
    }

    bool IPressureSensor.SystemOverPressure => SystemOverPressure;

    bool IPressureSensor.IsVirtual => IsVirtual;

    double IPressureSensor.RecipePressureSetPoint
    {
        get => RecipePressureSetPoint;
        set => RecipePressureSetPoint = value;
    }

    public bool HaveSensor => Sensor != null;

    decimal IPressureSensor.DisplayPressureSetPoint
    {
        get => DisplayPressureSetPoint;
        set => DisplayPressureSetPoint = value;
    }

    decimal IPressureSensor.DisplayTolerancePositive => DisplayTolerancePositive;

    decimal IPressureSensor.DisplayToleranceNegative => DisplayToleranceNegative;

    double IPressureSensor.RecipeTolerance
    {
        get => RecipeTolerance;
        set => RecipeTolerance = value;
    }

    bool IPressureSensor.IsWithinTolerance
    {
        get => IsWithinTolerance;
        set => IsWithinTolerance = value;
    }

    bool IPressureSensor.IsRecipeToWait
    {
        get => IsRecipeToWait;
        set => IsRecipeToWait = value;
    }
    public UsbDevice Sensor;
    public CancellationTokenSource cts = new();

    public override double Temperature { get; set; }
    /// <summary>
    /// A null serial throws before any USB access. An unmatched serial leaves Sensor null and Model
    /// and Name unset. StreamAway later logs that case and returns.
    /// </summary>
    public XtalX(string newSerialNumber)
    {
        BrandName = "Phase Sensors";
        Nickname = BrandName;

        if (newSerialNumber == null)
        {
            throw new Exception("Serial Number not Selected");
        }

        Sensor = GetXtalXSensor(newSerialNumber);
        if (Sensor != null)
        {
            Model = "XtalX";
            Name = Model + "-0-5000";
        }
    }

    /// <summary>
    /// Opens each registered device and returns the first whose parsed serial equals the request.
    /// It records the serial on this instance and in the shared claimed list, so discovery stops
    /// offering it.
    /// </summary>
    private UsbDevice GetXtalXSensor(string newSerialNumber)
    {
        foreach (UsbRegistry usb in UsbDevice.AllDevices)
        {
            if (usb.Open(out var device))
            {
                var serialNumber = ParseUSBInfoForSerialString(device.Info.ToString());

                if (serialNumber == newSerialNumber)
                {
                    AuditLogger.Info("Found Serial Number: " + serialNumber);
                    SerialNumber = serialNumber;
                    InstantiatedSerialList.Add(serialNumber);
                    return device;
                }
            }
        }

        return null;
    }

    public override string GetLogTitle()
    {
        return $"{Model}-{SerialNumber}-{Nickname}";
    }

    /// <summary>
    /// Runs StreamAway on a pool thread raised to AboveNormal priority. The task does not start if
    /// cts is already cancelled.
    /// </summary>
    public void StartStreaming()
    {
        AuditLogger.Debug("Starting Task to run while loop");
        var ct = cts.Token;
        _ = Task.Run(() =>
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            StreamAway(ct);
        }, ct);
    }

    /// <summary>
    /// Selects configuration 2 and claims interface 0, then opens endpoint 1 for reading. It
    /// retries StreamLoop until cancellation or until three consecutive no-byte failures.
    /// </summary>
    private void StreamAway(CancellationToken ct)
    {
        AuditLogger.Debug(GetLogTitle() + ": Starting Stream Away");
        if (Sensor == null)
        {
            ErrorLogger.Error(GetLogTitle() + ": Device Not Found!", null, LogCategories.PRESSURE_SENSOR, true);
            return;
        }

        //Have to check because MAKE sensor not IUsb device
        if (Sensor is IUsbDevice wholeUsbDevice)
        {
            wholeUsbDevice.SetConfiguration(2);
            wholeUsbDevice.ClaimInterface(0);
        }

        var sensorEndpoint = Sensor.OpenEndpointReader(ReadEndpointID.Ep01);
        AuditLogger.Debug(sensorEndpoint.EndpointInfo.ToString());
        // Retry budget. Only XtalXNoBytesException decrements it, and StreamLoop resets it to 3
        // after every good packet. Other exceptions, or a non-None error code, loop again without
        // using up a try.
        var tries = 3;
        while (tries > 0 && !ct.IsCancellationRequested)
        {
            try
            {
                StreamLoop(sensorEndpoint, ct, ref tries);
            }
            catch (XtalXNoBytesException ex)
            {
                tries--;
                ErrorLogger.Error(GetLogTitle() + $" Caught no Bytes Exception", ex, LogCategories.PRESSURE_SENSOR, true);
            }
            catch (ObjectDisposedException ex)
            {
                //Stop streaming should be called before this
                ErrorLogger.Error($"{GetLogTitle()}: Object Disposed Exception; Cancellation requested? {cts.IsCancellationRequested}", ex, LogCategories.PRESSURE_SENSOR, true);
            }
            catch (Exception ex)
            {
                //Stop streaming should be called before this
                ErrorLogger.Error(GetLogTitle() + ": Other Exception?", ex, LogCategories.PRESSURE_SENSOR, true);
            }
        }

        AuditLogger.Debug(GetLogTitle() + ": Done? Remove sensor...");
        // Streaming has ended for good, so the sensor releases the device and its serial here.
        this.Dispose();
    }
    
    /// <summary>
    /// Reads packets until the error code is not None or cancellation is requested. Each read waits
    /// up to 5000 ms.
    /// </summary>
    private void StreamLoop(UsbEndpointReader reader, CancellationToken ct, ref int tries)
    {
        byte[] readBytes = new byte[1024];
        int readBytesLength;
        ErrorCode ec = ErrorCode.None;
        while (ec == ErrorCode.None && !ct.IsCancellationRequested)
        {
            // A zero-length read is treated as failure regardless of the returned error code.
            ec = reader.Read(readBytes, 5000, out readBytesLength);
            if (readBytesLength == 0)
            {
                throw new XtalXNoBytesException($"{GetLogTitle()}: No more bytes!");
            }

#pragma warning disable S2184 // Math operations should be performed on the right types
            // Bytes 24–31 hold pressure in psia as a double, and bytes 32–39 hold temperature. For
            // example, 10 psia × 6.89476 gives 68.9476 kPa.
            var preasurePsia = BitConverter.ToDouble(readBytes, 24);
            var pressureKPa = preasurePsia * 6.89476;

            var temp = BitConverter.ToDouble(readBytes, 32);

            // CurrentDispatcher belongs to the calling thread, so this callback runs synchronously
            // on the streaming thread rather than the UI thread.
            Dispatcher.CurrentDispatcher.Invoke(new RaiseNewReadingCallback(DealWithReadingskPa), pressureKPa, temp);
            tries = 3;
#pragma warning restore S2184 // Math operations should be performed on the right types

        }
    }

    /// <summary>
    /// Stores the kPa reading in RawPressure, leaving the base class to derive other pressure
    /// values from it.
    /// </summary>
    private void DealWithReadingskPa(double pressure, double temperature)
    {
        RawPressure = pressure;
        Temperature = temperature;
    }

    /// <summary>
    /// Cancelling the shared token stops both loops at their next check. A read already blocking
    /// can still take up to its timeout.
    /// </summary>
    private void StopStreaming()
    {
        cts.Cancel();
        AuditLogger.Debug(GetLogTitle() + ": Cancelling Streaming");
    }

    #region Dispose stuff
    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // Cleanup runs only for explicit disposal. The flag is set either way.
        if (!disposed)
        {
            if (disposing)
            {
                // Cancels first so the streaming loops stop before the device they read from is
                // closed.
                StopStreaming();

                if (Sensor != null)
                {
                    if (Sensor.IsOpen)
                    {
                        //Have to check because MAKE sensor not IUsb device
                        if (Sensor is IUsbDevice wholeUsbDevice)
                        {
                            // Releases the interface that StreamAway claimed.
                            wholeUsbDevice.ReleaseInterface(0);
                        }
                        Sensor.Close();
                    }
                    Sensor = null;
                    UsbDevice.Exit();
                }
                // Frees the serial so a later refresh can offer it again, and notifies listeners
                // bound to AvailableXtalX.
                _availableXtalX.Remove(SerialNumber);
                InstantiatedSerialList.Remove(SerialNumber);
                NotifyStaticPropertyChanged(nameof(AvailableXtalX));

                cts?.Dispose();

                base.Dispose(disposing);
            }

            disposed = true;
        }
    }

    
    #endregion

    #region Logger Stuff

    /// <inheritdoc/>
    public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)>
        GetDetailedPropertiesList() =>
        new Dictionary<string, (bool, Units.Type, string, bool)> {
            { "Pressure", (true, Units.Type.PRESSURE, null, true) },
            { "RawPressure", (true, Units.Type.PRESSURE, null, true) },
            { "Temperature", (true, Units.Type.TEMPERATURE, null, false) },
            { "Tare", (true, Units.Type.PRESSURE, null, false) }
    };

    
    /// <inheritdoc/>
    public override double GetLogMeasurement(string key) => key switch
    {
        "Temperature" => Temperature,
        _ => base.GetLogMeasurement(key),
    };
    #endregion
    
}
