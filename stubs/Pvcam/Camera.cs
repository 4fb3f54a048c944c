// Stands in for a camera opened through the PVCAM SDK: its identity, settings (readout port,
// exposure, binning, region, gain) and frame acquisition. Frames are computed from the simulated
// camera's scene: each output pixel sums its binned sensor pixels' light over the exposure, is
// divided by the gain's electrons per count, gets an offset and shot noise, and is clipped to the
// bit depth.
namespace Pvcam;

public sealed class Camera : IDisposable
{
    private const double Offset = 100;
    private static readonly List<string> openCameras = new();
    private readonly SimulatedCamera unit;
    private readonly object settingsLock = new();
    private double exposureMs = 10;
    private ushort binning = 1;
    private int gain = 1;
    private PortOption port;
    private (ushort X0, ushort Y0, ushort Width, ushort Height) region;

    private Camera(SimulatedCamera unit)
    {
        this.unit = unit;
        port = PortOptions[0];
        region = (0, 0, unit.SensorWidth, unit.SensorHeight);
    }

    /// <summary>Serial numbers of the cameras plugged in.</summary>
    public static List<string> GetCameraNames() => SimulatedCamera.SerialNumbers();

    /// <summary>Opens the camera; throws PvcamException when it is not there or already open.</summary>
    public static Camera Open(string serialNumber)
    {
        var unit = SimulatedCamera.Find(serialNumber) ?? throw new PvcamException($"No camera {serialNumber}");
        lock (openCameras)
        {
            if (openCameras.Contains(serialNumber))
                throw new PvcamException($"Camera {serialNumber} is already open");
            openCameras.Add(serialNumber);
        }
        return new Camera(unit);
    }

    public bool IsOpen { get; private set; } = true;
    public string SerialNumber => unit.SerialNumber;
    public string ProductName => unit.ProductName;
    public string ChipName => $"SIM{unit.SensorWidth}x{unit.SensorHeight}";
    public ushort FirmwareVersion => unit.FirmwareVersion;
    public ushort SensorWidth => unit.SensorWidth;
    public ushort SensorHeight => unit.SensorHeight;
    /// <summary>Pixel size in nanometres.</summary>
    public ushort PixelSize => unit.PixelSize;
    public short BitDepth => unit.BitDepth;
    public IReadOnlyList<PortOption> PortOptions => unit.Ports;
    /// <summary>Frames acquired since the camera was opened.</summary>
    public long FrameNumber { get; private set; }

    public PortOption Port
    {
        get => port;
        set => port = PortOptions.Contains(value) ? value : throw new ArgumentException("Not a port of this camera");
    }

    public double ExposureMs
    {
        get => exposureMs;
        set => exposureMs = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>Sensor pixels summed into one frame pixel along each side.</summary>
    public ushort Binning
    {
        get => binning;
        set { lock (settingsLock) binning = value >= 1 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
    }

    /// <summary>Gain state: 1 counts 2 electrons as one count, 2 counts each electron.</summary>
    public int Gain
    {
        get => gain;
        set => gain = value is 1 or 2 ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    /// <summary>The sensor area read out, clipped to the sensor.</summary>
    public (ushort X0, ushort Y0, ushort Width, ushort Height) Region
    {
        get => region;
        set
        {
            ushort x0 = Math.Min(value.X0, (ushort)(SensorWidth - 1)), y0 = Math.Min(value.Y0, (ushort)(SensorHeight - 1));
            lock (settingsLock)
                region = (x0, y0, (ushort)Math.Clamp(value.Width, 1, SensorWidth - x0), (ushort)Math.Clamp(value.Height, 1, SensorHeight - y0));
        }
    }

    public int FrameWidth { get { lock (settingsLock) return Math.Max(1, region.Width / binning); } }
    public int FrameHeight { get { lock (settingsLock) return Math.Max(1, region.Height / binning); } }

    /// <summary>
    /// Exposes and reads out one frame, taking the exposure plus the readout time, and returns
    /// width × height 16-bit pixels, row by row, low byte first.
    /// </summary>
    public byte[] AcquireFrame(out int width, out int height)
    {
        if (!IsOpen) throw new PvcamException("Camera is closed");
        (ushort X0, ushort Y0, ushort Width, ushort Height) roi;
        int bin;
        lock (settingsLock)
        {
            roi = region;
            bin = binning;
            width = FrameWidth;
            height = FrameHeight;
        }
        double exposure = exposureMs, electronsPerCount = gain == 1 ? 2 : 1, light = unit.LightLevel;
        Thread.Sleep(TimeSpan.FromMilliseconds(exposure + width * height / (port.ReadoutMHz * 1000)));
        if (!unit.IsAttached) throw new PvcamException($"Camera {SerialNumber} was lost");

        var random = new Random((int)(++FrameNumber * 7919));
        int max = (1 << BitDepth) - 1;
        var frame = new byte[width * height * 2];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double electrons = 0;
                for (int by = 0; by < bin; by++)
                    for (int bx = 0; bx < bin; bx++)
                        electrons += unit.Scene[(roi.Y0 + y * bin + by) * unit.SensorWidth + roi.X0 + x * bin + bx];
                electrons *= exposure * light;
                // Shot noise of √N electrons around N: three uniforms less 1.5 spread by 1/2, doubled.
                electrons += (random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) * 2 * Math.Sqrt(electrons);
                int counts = (int)Math.Clamp(Offset + electrons / electronsPerCount, 0, max);
                frame[(y * width + x) * 2] = (byte)counts;
                frame[(y * width + x) * 2 + 1] = (byte)(counts >> 8);
            }
        return frame;
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        lock (openCameras)
            openCameras.Remove(SerialNumber);
    }

    public void Dispose() => Close();
}
