// Stands in for the U6 hardware behind the LabJack UD driver: simulated units held in memory.
// A test attaches a unit by serial number, sets the voltages on its analog inputs and reads back
// what was written to its digital lines; LJUD and U6 answer from this state. The units plugged in
// when the driver is first used come from the environment:
//   LJUD_U6  serial:AIN0 volts:AIN1 volts:… of each unit, comma separated
using System.Globalization;

namespace LabJack.LabJackUD;

public sealed class SimulatedU6
{
    private const int AnalogChannels = 15;   // AIN0–AIN14
    private const int DigitalLines = 23;     // FIO0–7, EIO0–7, CIO0–3, MIO0–2
    private const int MaxResolutionIndex = 12;

    private static readonly object registryLock = new();
    private static readonly List<SimulatedU6> attached = new();
    private static readonly Dictionary<int, SimulatedU6> openHandles = new();
    private static int nextHandle = 1;

    private readonly object unitLock = new();
    private readonly double[] analogVolts = new double[AnalogChannels];
    private readonly LJUD.RANGES[] ranges = new LJUD.RANGES[AnalogChannels];
    private readonly bool[] isOutput = new bool[DigitalLines];
    private readonly bool[] outputHigh = new bool[DigitalLines];
    private readonly bool[] inputHigh = new bool[DigitalLines];
    private readonly List<Request> pending = new();
    private List<Request> results = new();
    private int nextResult;

    static SimulatedU6()
    {
        foreach (var f in (Environment.GetEnvironmentVariable("LJUD_U6") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(u => u.Split(':')))
        {
            var unit = Attach(int.Parse(f[0]), attached.Count + 1);
            for (int i = 1; i < f.Length; i++)
                unit.SetAnalogInput(i - 1, double.Parse(f[i], CultureInfo.InvariantCulture));
        }
    }

    private SimulatedU6(int serialNumber, int localId)
    {
        SerialNumber = serialNumber;
        LocalId = localId;
        Array.Fill(inputHigh, true);   // unconnected inputs are pulled up
        ResetPins();
    }

    public int SerialNumber { get; }
    public int LocalId { get; }
    internal int Handle { get; private set; }

    /// <summary>Plugs a simulated U6 in: ListAll lists it and U6 can open it.</summary>
    public static SimulatedU6 Attach(int serialNumber, int localId = 1)
    {
        lock (registryLock)
        {
            var unit = new SimulatedU6(serialNumber, localId);
            attached.Add(unit);
            return unit;
        }
    }

    /// <summary>Unplugs the unit: it is no longer listed, and calls on its handle raise INVALID_HANDLE.</summary>
    public static void Detach(int serialNumber)
    {
        lock (registryLock)
        {
            foreach (var unit in attached.Where(u => u.SerialNumber == serialNumber).ToList())
            {
                attached.Remove(unit);
                openHandles.Remove(unit.Handle);
                unit.Handle = 0;
            }
        }
    }

    /// <summary>The voltage applied to an analog input (AIN0–AIN14).</summary>
    public void SetAnalogInput(int channel, double volts)
    {
        lock (unitLock)
        {
            analogVolts[CheckChannel(channel, AnalogChannels)] = volts;
        }
    }

    /// <summary>The level applied to a digital line while it is an input.</summary>
    public void SetDigitalInput(int line, bool high)
    {
        lock (unitLock)
        {
            inputHigh[CheckChannel(line, DigitalLines)] = high;
        }
    }

    /// <summary>The level of a digital line: what was written while it is an output, else the applied input level.</summary>
    public bool GetDigital(int line)
    {
        lock (unitLock)
        {
            int l = CheckChannel(line, DigitalLines);
            return isOutput[l] ? outputHigh[l] : inputHigh[l];
        }
    }

    /// <summary>The range an analog input was set to.</summary>
    public LJUD.RANGES GetRange(int channel)
    {
        lock (unitLock)
        {
            return ranges[CheckChannel(channel, AnalogChannels)];
        }
    }

    internal record Request(LJUD.IO IoType, int Channel, double Value, int X1, double UserData);

    internal static List<SimulatedU6> Attached(LJUD.DEVICE deviceType, LJUD.CONNECTION connection)
    {
        lock (registryLock)
        {
            return deviceType == LJUD.DEVICE.U6 && connection == LJUD.CONNECTION.USB ? attached.ToList() : new List<SimulatedU6>();
        }
    }

    internal static SimulatedU6 Open(LJUD.CONNECTION connection, string address, bool firstFound)
    {
        lock (registryLock)
        {
            var unit = Attached(LJUD.DEVICE.U6, connection)
                .FirstOrDefault(u => firstFound || u.SerialNumber.ToString() == address?.Trim())
                ?? throw new LabJackUDException(LJUD.LJUDERROR.LABJACK_NOT_FOUND);
            // A unit opened again keeps its handle.
            if (unit.Handle == 0)
            {
                unit.Handle = nextHandle++;
                openHandles[unit.Handle] = unit;
            }
            return unit;
        }
    }

    internal static SimulatedU6 FromHandle(int handle)
    {
        lock (registryLock)
        {
            return openHandles.TryGetValue(handle, out var unit) ? unit : throw new LabJackUDException(LJUD.LJUDERROR.INVALID_HANDLE);
        }
    }

    internal void AddRequest(Request request)
    {
        lock (unitLock)
        {
            pending.Add(request);
        }
    }

    /// <summary>Runs the queued requests in order; the first that fails throws and the queue is dropped.</summary>
    internal void GoOne()
    {
        lock (unitLock)
        {
            var requests = pending.ToList();
            pending.Clear();
            results = new List<Request>();
            nextResult = 0;
            foreach (var request in requests)
            {
                results.Add(Execute(request));
            }
        }
    }

    internal Request Result(bool first)
    {
        lock (unitLock)
        {
            if (first)
            {
                nextResult = 0;
            }
            if (nextResult >= results.Count)
            {
                throw new LabJackUDException(LJUD.LJUDERROR.NO_MORE_DATA_AVAILABLE);
            }
            return results[nextResult++];
        }
    }

    /// <summary>Carries out one request and returns it with the value read (a write returns the value written).</summary>
    internal Request Execute(Request r)
    {
        lock (unitLock)
        {
            switch (r.IoType)
            {
                case LJUD.IO.PIN_CONFIGURATION_RESET:
                    ResetPins();
                    return r;
                case LJUD.IO.PUT_CONFIG:
                    if (r.Channel != (int)LJUD.CHANNEL.AIN_RESOLUTION || r.Value < 0 || r.Value > MaxResolutionIndex)
                    {
                        throw new LabJackUDException(LJUD.LJUDERROR.INVALID_CONFIG);
                    }
                    return r;
                case LJUD.IO.PUT_AIN_RANGE:
                    if (!Enum.IsDefined(typeof(LJUD.RANGES), (int)r.Value))
                    {
                        throw new LabJackUDException(LJUD.LJUDERROR.INVALID_RANGE);
                    }
                    ranges[CheckChannel(r.Channel, AnalogChannels)] = (LJUD.RANGES)(int)r.Value;
                    return r;
                case LJUD.IO.GET_AIN:
                    return r with { Value = Measure(r.Channel, analogVolts[CheckChannel(r.Channel, AnalogChannels)]) };
                case LJUD.IO.GET_AIN_DIFF:
                    // X1 is the negative input; the positive input's range applies to the difference.
                    double difference = analogVolts[CheckChannel(r.Channel, AnalogChannels)] - analogVolts[CheckChannel(r.X1, AnalogChannels)];
                    return r with { Value = Measure(r.Channel, difference) };
                case LJUD.IO.PUT_DIGITAL_BIT:
                    int line = CheckChannel(r.Channel, DigitalLines);
                    isOutput[line] = true;
                    outputHigh[line] = r.Value != 0;
                    return r;
                case LJUD.IO.GET_DIGITAL_BIT:
                    // Reading a line makes it an input.
                    return r with { Value = ReadInput(CheckChannel(r.Channel, DigitalLines)) };
                case LJUD.IO.GET_DIGITAL_PORT:
                    // Channel is the first line, X1 the number of lines; line n of the port is bit n.
                    CheckChannel(r.Channel + Math.Max(r.X1, 1) - 1, DigitalLines);
                    int bits = 0;
                    for (int i = 0; i < r.X1; i++)
                    {
                        bits |= (int)ReadInput(CheckChannel(r.Channel + i, DigitalLines)) << i;
                    }
                    return r with { Value = bits };
                default:
                    // Counters are never enabled on a simulated unit.
                    throw new LabJackUDException(LJUD.LJUDERROR.INVALID_IO_TYPE);
            }
        }
    }

    private double ReadInput(int line)
    {
        isOutput[line] = false;
        return inputHigh[line] ? 1 : 0;
    }

    /// <summary>The converter reads its rail when the voltage is outside the channel's range.</summary>
    private double Measure(int channel, double volts)
    {
        var range = ranges[channel];
        double fullScale = ((int)range % 100) switch { 2 => 10, 3 => 5, 4 => 2, 5 => 1, 6 => 0.1, _ => 0.01 };
        bool unipolar = (int)range > 100;
        return Math.Clamp(volts, unipolar ? 0 : -fullScale, fullScale);
    }

    /// <summary>Every line an input, every input on the ±10 V range.</summary>
    private void ResetPins()
    {
        Array.Fill(isOutput, false);
        Array.Fill(outputHigh, false);
        Array.Fill(ranges, LJUD.RANGES.BIP10V);
    }

    private static int CheckChannel(int channel, int count)
        => channel >= 0 && channel < count ? channel : throw new LabJackUDException(LJUD.LJUDERROR.INVALID_CHANNEL_NUMBER);
}
