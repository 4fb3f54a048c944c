// Stands in for the PVCAM SDK's readout port option: one way of reading the sensor out, as a
// port and its pixel rate.
namespace Pvcam;

public sealed class PortOption
{
    public PortOption(int port, string name, double readoutMHz)
    {
        Port = port;
        Name = name;
        ReadoutMHz = readoutMHz;
    }

    public int Port { get; }
    public string Name { get; }

    /// <summary>Pixels read out per microsecond.</summary>
    public double ReadoutMHz { get; }

    public override string ToString() => $"{Name} ({ReadoutMHz:0.#} MHz)";
}
