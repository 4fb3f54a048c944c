// Stands in for the neMESYS pump hardware behind the Cetoni SDK: simulated syringe drives held in
// memory. A test or a bench without pumps attaches a drive by name; the piston then moves at the
// velocity it was told, stops at either end of the syringe, and a reference move drives it to the
// empty end. The drives on the bus when the SDK is first used come from the environment:
//   CETONI_DRIVES  name:inner diameter mm:stroke mm of each drive's syringe, comma separated
using System.Globalization;

namespace CetoniSDK;

public sealed class SimulatedDrive
{
    private static readonly List<SimulatedDrive> attached = new();
    private readonly object motionLock = new();
    private DateTime lastUpdate = DateTime.UtcNow;
    private double position;   // piston travel from the empty end, mm
    private double velocity;   // mm/s, positive draws fluid in
    private bool referencing;

    static SimulatedDrive()
    {
        foreach (var f in (Environment.GetEnvironmentVariable("CETONI_DRIVES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(d => d.Split(':')))
            Attach(f[0], innerDiameter: double.Parse(f[1], CultureInfo.InvariantCulture), pistonStroke: double.Parse(f[2], CultureInfo.InvariantCulture));
    }

    private SimulatedDrive(string name, double maxVelocity, double maxForce)
    {
        Name = name;
        MaxVelocity = maxVelocity;
        MaxForce = maxForce;
    }

    public string Name { get; }
    /// <summary>Fastest piston speed, mm/s.</summary>
    public double MaxVelocity { get; }
    /// <summary>Largest force the drive pushes with, N.</summary>
    public double MaxForce { get; }
    public bool IsAttached { get; private set; }
    internal bool IsOpen { get; set; }

    /// <summary>
    /// Plugs in a drive; its piston starts at pistonPosition mm from the empty end. A syringe bore
    /// and stroke in mm stand for the syringe the drive was set up with (0: none yet).
    /// </summary>
    public static SimulatedDrive Attach(string name, double maxVelocity = 5.0, double maxForce = 1000, double pistonPosition = 0,
        double innerDiameter = 0, double pistonStroke = 0)
    {
        var drive = new SimulatedDrive(name, maxVelocity, maxForce)
        {
            IsAttached = true, position = pistonPosition, InnerDiameter = innerDiameter, Stroke = pistonStroke > 0 ? pistonStroke : double.MaxValue
        };
        lock (attached)
        {
            attached.Add(drive);
        }
        return drive;
    }

    /// <summary>Unplugs it: no longer on the bus, and a pump opened on it throws IOException.</summary>
    public void Detach()
    {
        lock (attached)
        {
            attached.Remove(this);
            IsAttached = false;
        }
    }

    internal static List<SimulatedDrive> Attached()
    {
        lock (attached)
        {
            return attached.ToList();
        }
    }

    /// <summary>The syringe set up on the drive, mm; the stroke bounds the piston's travel.</summary>
    internal double InnerDiameter { get; set; }
    internal double Stroke { get; set; } = double.MaxValue;
    internal bool IsReferenced { get; private set; }

    /// <summary>Piston travel from the empty end, mm, as of now.</summary>
    internal double Position
    {
        get { lock (motionLock) { Advance(); return position; } }
    }

    internal double Velocity
    {
        get { lock (motionLock) { Advance(); return velocity; } }
    }

    internal bool IsReferencing
    {
        get { lock (motionLock) { Advance(); return referencing; } }
    }

    internal void Move(double newVelocity)
    {
        lock (motionLock)
        {
            Advance();
            referencing = false;
            velocity = Math.Clamp(newVelocity, -MaxVelocity, MaxVelocity);
            // Already against the end it would move towards.
            if ((velocity < 0 && position <= 0) || (velocity > 0 && position >= Stroke))
                velocity = 0;
        }
    }

    internal void Reference()
    {
        Move(-MaxVelocity);
        lock (motionLock)
        {
            referencing = true;
            if (velocity == 0) FinishReference();
        }
    }

    /// <summary>Moves the piston by the time passed since the last look, stopping at either end.</summary>
    private void Advance()
    {
        var now = DateTime.UtcNow;
        var next = position + velocity * (now - lastUpdate).TotalSeconds;
        lastUpdate = now;
        if (next <= 0 || next >= Stroke)
        {
            next = Math.Clamp(next, 0, Stroke);
            velocity = 0;
            if (referencing && next == 0) FinishReference();
        }
        position = next;
    }

    private void FinishReference()
    {
        referencing = false;
        IsReferenced = true;
    }
}
