// Stands in for the members that the Peldenor USB SDK's PX409Usbh and PX51Usbh share: one
// transducer found by DetectDevices, answering from a simulated unit (SimulatedUsbhUnit).
using System.Globalization;

namespace Peldenor.Products.Usb;

/// <summary>Sample rates of the transducer, in samples per second.</summary>
public enum UsbhSampleRate
{
    Sps5,
    Sps10,
    Sps20,
    Sps40,
    Sps80,
    Sps160,
    Sps320,
    Sps640,
    Sps1000
}

public class ReadingsReceivedEventArgs : EventArgs
{
    public ReadingsReceivedEventArgs(List<double> readings)
    {
        Readings = readings;
    }

    public List<double> Readings { get; }
}

public abstract class UsbhTransducer : IDisposable
{
    private static readonly int[] samplesPerSecond = [5, 10, 20, 40, 80, 160, 320, 640, 1000];
    private const int StreamIntervalMs = 100;

    private readonly SimulatedUsbhUnit unit;
    private readonly object filterLock = new();
    private readonly Queue<double> movingWindow = new();
    private double iirState = double.NaN;
    private Timer streamTimer;
    private double samplesDue;

    private protected UsbhTransducer(SimulatedUsbhUnit unit)
    {
        this.unit = unit;
    }

    public string SerialNumber => unit.SerialNumber;
    public string Units => unit.Units;
    public string Range => unit.Range;
    public string FirmwareVersion => unit.FirmwareVersion;
    public string FirmwareName => unit.FirmwareName;

    /// <summary>Samples averaged into each streamed reading (1 = none).</summary>
    public int BoxcarFilter { get; set; } = 1;
    /// <summary>Weight of the low-pass filter: each sample moves the output 1/IirFilter of the way (1 = none).</summary>
    public int IirFilter { get; set; } = 1;
    /// <summary>Number of the latest filtered samples averaged (1 = none).</summary>
    public int MovingAverageFilter { get; set; } = 1;
    public UsbhSampleRate SampleRate { get; set; } = UsbhSampleRate.Sps10;

    public bool IsInitialized { get; private set; }
    public bool IsStreaming => streamTimer != null;

    /// <summary>Raised on a timer thread while streaming, with the readings taken since the last time.</summary>
    public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

    /// <summary>Opens the transducer; throws IOException when it has been unplugged.</summary>
    public void Initialize()
    {
        if (!unit.IsAttached)
        {
            throw new IOException($"Transducer {SerialNumber} is not connected.");
        }
        IsInitialized = true;
    }

    /// <summary>One reading in the units the transducer reports, to the six significant digits of its display.</summary>
    public double ReadPressure()
    {
        return double.Parse(ReadPressureFullPrecision().ToString("E5", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    public float ReadPressureFullPrecision()
    {
        MustBeReady();
        return (float)NextSample();
    }

    public void StartStreaming()
    {
        MustBeReady();
        lock (filterLock)
        {
            if (streamTimer != null)
            {
                return;
            }
            samplesDue = 0;
            streamTimer = new Timer(_ => Stream(), null, StreamIntervalMs, StreamIntervalMs);
        }
    }

    public void StopStreaming()
    {
        lock (filterLock)
        {
            streamTimer?.Dispose();
            streamTimer = null;
        }
    }

    public void Close()
    {
        StopStreaming();
        IsInitialized = false;
    }

    public void Dispose() => Close();

    private protected static IEnumerable<T> Detect<T>(Func<SimulatedUsbhUnit, T> open) where T : UsbhTransducer
        => SimulatedUsbhUnit.AttachedOf(typeof(T)).Select(open).ToList();

    private void MustBeReady()
    {
        if (!IsInitialized)
        {
            throw new InvalidOperationException($"Transducer {SerialNumber} must be initialized first.");
        }
        if (!unit.IsAttached)
        {
            throw new IOException($"Transducer {SerialNumber} is not connected.");
        }
    }

    /// <summary>Takes one sample of the applied pressure through the IIR and moving-average filters.</summary>
    private double NextSample()
    {
        lock (filterLock)
        {
            double raw = unit.Pressure;
            iirState = double.IsNaN(iirState) ? raw : iirState + (raw - iirState) / Math.Max(1, IirFilter);
            movingWindow.Enqueue(iirState);
            while (movingWindow.Count > Math.Max(1, MovingAverageFilter))
            {
                movingWindow.Dequeue();
            }
            return movingWindow.Average();
        }
    }

    /// <summary>Timer tick: the samples the rate gives for the interval, grouped by the boxcar into readings.</summary>
    private void Stream()
    {
        var readings = new List<double>();
        lock (filterLock)
        {
            if (streamTimer == null || !unit.IsAttached)
            {
                return;
            }
            samplesDue += samplesPerSecond[(int)SampleRate] * StreamIntervalMs / 1000.0;
            int boxcar = Math.Max(1, BoxcarFilter);
            while (samplesDue >= boxcar)
            {
                double sum = 0;
                for (int i = 0; i < boxcar; i++)
                {
                    sum += NextSample();
                }
                readings.Add(sum / boxcar);
                samplesDue -= boxcar;
            }
        }
        if (readings.Count > 0)
        {
            ReadingsReceived?.Invoke(this, new ReadingsReceivedEventArgs(readings));
        }
    }
}

/// <summary>Stands in for the SDK's PX409-USBH transducer.</summary>
public class PX409Usbh : UsbhTransducer
{
    private PX409Usbh(SimulatedUsbhUnit unit) : base(unit) { }

    /// <summary>The PX409-USBH transducers attached now.</summary>
    public static IEnumerable<PX409Usbh> DetectDevices() => Detect(u => new PX409Usbh(u));
}

/// <summary>Stands in for the SDK's PX51 USB transducer.</summary>
public class PX51Usbh : UsbhTransducer
{
    private PX51Usbh(SimulatedUsbhUnit unit) : base(unit) { }

    /// <summary>The PX51 USB transducers attached now.</summary>
    public static IEnumerable<PX51Usbh> DetectDevices() => Detect(u => new PX51Usbh(u));
}
