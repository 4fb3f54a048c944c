// Stands in for the camera hardware behind the PVCAM SDK: simulated cameras held in memory. A
// camera is attached by its serial number and looks at a fixed scene (a lit background with a few
// round bright spots); its frames are that scene as the sensor would count it for the settings it
// was given. Detaching it unplugs it: an open camera then fails its next frame. The cameras plugged
// in when the SDK is first used come from the environment:
//   PVCAM_CAMERAS  serial:width:height:bit depth:pixel size nm:firmware major.minor:port@MHz/port@MHz:product name
//                  of each camera, comma separated
using System.Globalization;

namespace Pvcam;

public sealed class SimulatedCamera
{
    private static readonly object registryLock = new();
    private static readonly List<SimulatedCamera> attached = new();

    static SimulatedCamera()
    {
        foreach (var f in (Environment.GetEnvironmentVariable("PVCAM_CAMERAS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(c => c.Split(':', 8)))
        {
            var firmware = Version.Parse(f[5]);
            var ports = f[6].Split('/').Select((p, i) => new PortOption(i, p.Split('@')[0], double.Parse(p.Split('@')[1], CultureInfo.InvariantCulture)));
            Attach(f[0], ushort.Parse(f[1]), ushort.Parse(f[2]), short.Parse(f[3]), ushort.Parse(f[4]), (ushort)(firmware.Major << 8 | firmware.Minor), f[7], ports.ToList());
        }
    }

    private SimulatedCamera(string serialNumber, ushort width, ushort height, short bitDepth, ushort pixelSize, ushort firmwareVersion, string productName, IReadOnlyList<PortOption> ports)
    {
        SerialNumber = serialNumber;
        SensorWidth = width;
        SensorHeight = height;
        BitDepth = bitDepth;
        PixelSize = pixelSize;
        FirmwareVersion = firmwareVersion;
        ProductName = productName;
        Ports = ports;
        Scene = new float[width * height];
        // Background of 2 e⁻/ms per pixel with spots up to 40 e⁻/ms more.
        (double X, double Y, double R)[] spots = [(0.3, 0.35, 0.08), (0.62, 0.55, 0.12), (0.8, 0.2, 0.05)];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double light = 2;
                foreach (var (sx, sy, r) in spots)
                {
                    double dx = (double)x / width - sx, dy = (double)y / height - sy;
                    light += 40 * Math.Exp(-(dx * dx + dy * dy) / (2 * r * r));
                }
                Scene[y * width + x] = (float)light;
            }
    }

    public string SerialNumber { get; }
    public ushort SensorWidth { get; }
    public ushort SensorHeight { get; }
    public short BitDepth { get; }
    /// <summary>Pixel size in nanometres.</summary>
    public ushort PixelSize { get; }
    /// <summary>Major version in the high byte, minor in the low byte.</summary>
    public ushort FirmwareVersion { get; }
    public string ProductName { get; }
    /// <summary>The readout ports, the first one in use when the camera is opened.</summary>
    public IReadOnlyList<PortOption> Ports { get; }
    public bool IsAttached { get; private set; }

    /// <summary>Light reaching each sensor pixel, in electrons per millisecond of exposure.</summary>
    internal float[] Scene { get; }

    /// <summary>Scales the scene's light, e.g. 0 for a dark frame.</summary>
    public double LightLevel { get; set; } = 1;

    /// <summary>Plugs in a camera with a sensor of the given size, bit depth and pixel size, its firmware, name and readout ports (by default Sensitivity at 10 MHz and Speed at 40 MHz).</summary>
    public static SimulatedCamera Attach(string serialNumber, ushort sensorWidth = 1392, ushort sensorHeight = 1040, short bitDepth = 14,
        ushort pixelSize = 6450, ushort firmwareVersion = 0x0102, string productName = "PVCAM camera", IReadOnlyList<PortOption> ports = null)
    {
        var camera = new SimulatedCamera(serialNumber, sensorWidth, sensorHeight, bitDepth, pixelSize, firmwareVersion, productName,
            ports ?? [new PortOption(0, "Sensitivity", 10), new PortOption(1, "Speed", 40)]) { IsAttached = true };
        lock (registryLock)
            attached.Add(camera);
        return camera;
    }

    public void Detach()
    {
        lock (registryLock)
        {
            attached.Remove(this);
            IsAttached = false;
        }
    }

    internal static SimulatedCamera Find(string serialNumber)
    {
        lock (registryLock)
            return attached.FirstOrDefault(c => c.SerialNumber == serialNumber);
    }

    internal static List<string> SerialNumbers()
    {
        lock (registryLock)
            return attached.Select(c => c.SerialNumber).ToList();
    }
}
