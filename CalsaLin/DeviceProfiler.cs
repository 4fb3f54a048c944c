using System.Diagnostics;
using GeneralServices;

namespace CalsaLin;

/// <summary>
/// Times the passes of a device's polling loop: LoopProfiler marks the start of each pass,
/// StopProfiler ends the last pass when the loop leaves, and UpdateStats turns the recent pass
/// times into AvgTime and StdDevTime, in milliseconds.
/// </summary>
public class DeviceProfiler
{
    private readonly Stopwatch passWatch = new();
    private readonly FixedSizeConcurrentQueue<double> passTimes = new(100);

    public decimal AvgTime { get; private set; }

    public decimal StdDevTime { get; private set; }

    public void LoopProfiler()
    {
        if (passWatch.IsRunning)
            passTimes.Enqueue(passWatch.Elapsed.TotalMilliseconds);
        passWatch.Restart();
    }

    public void StopProfiler()
    {
        if (passWatch.IsRunning)
            passTimes.Enqueue(passWatch.Elapsed.TotalMilliseconds);
        passWatch.Reset();
    }

    public void UpdateStats()
    {
        AvgTime = (decimal)passTimes.Average();
        StdDevTime = (decimal)passTimes.StdDev();
    }
}
