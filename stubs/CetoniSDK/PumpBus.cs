// Stands in for the Cetoni SDK's device bus and its syringe pump drive: the pumps the bus knows
// by name, and one opened pump that takes flows in mL/s and reports its fill level, flow and
// dosed volume from the syringe it was given.
namespace CetoniSDK;

public static class PumpBus
{
    /// <summary>Names of the pumps on the bus now.</summary>
    public static IReadOnlyList<string> PumpNames => SimulatedDrive.Attached().Select(d => d.Name).ToList();

    /// <summary>Opens the named pump; IOException when the bus has none by that name or it is open already.</summary>
    public static SyringePump OpenPump(string name)
    {
        var drive = SimulatedDrive.Attached().FirstOrDefault(d => d.Name == name)
            ?? throw new IOException($"No pump named {name} on the bus.");
        lock (drive)
        {
            if (drive.IsOpen) throw new IOException($"Pump {name} is open already.");
            drive.IsOpen = true;
        }
        return new SyringePump(drive);
    }
}

public sealed class SyringePump : IDisposable
{
    private SimulatedDrive drive;
    private double dosedFrom;

    internal SyringePump(SimulatedDrive drive)
    {
        this.drive = drive;
        Name = drive.Name;
        dosedFrom = FillLevel;
    }

    public string Name { get; }
    public bool IsEnabled { get; private set; }

    /// <summary>Syringe bore, mm.</summary>
    public double InnerDiameter => Drive.InnerDiameter;
    /// <summary>Syringe piston stroke, mm.</summary>
    public double PistonStroke => Drive.Stroke == double.MaxValue ? 0 : Drive.Stroke;
    private double Area => Math.PI * Drive.InnerDiameter * Drive.InnerDiameter / 4;

    /// <summary>Fastest flow with this syringe, mL/s.</summary>
    public double MaxFlow => Area * Drive.MaxVelocity / 1000;
    /// <summary>Largest force of the drive, N.</summary>
    public double MaxForce => Drive.MaxForce;
    /// <summary>Fluid in the syringe, mL.</summary>
    public double FillLevel => Area * Drive.Position / 1000;
    /// <summary>Flow now, mL/s; positive dispenses.</summary>
    public double ActualFlow => -Area * Drive.Velocity / 1000;
    /// <summary>Net volume dispensed since the syringe was set, mL.</summary>
    public double DosedVolume => dosedFrom - FillLevel;
    public bool IsPumping => Drive.Velocity != 0;
    public bool IsPositionReferenced => Drive.IsReferenced;
    public bool IsCalibrationFinished => !Drive.IsReferencing;

    private SimulatedDrive Drive => drive is { IsAttached: true } d ? d
        : throw new IOException(drive == null ? "Pump closed." : $"Pump {Name} is no longer on the bus.");

    public void Enable(bool enable)
    {
        if (!enable) Drive.Move(0);
        IsEnabled = enable;
    }

    /// <summary>Sets the syringe in mm; the fill level then follows from the piston's place.</summary>
    public void SetSyringeParameters(double innerDiameterMm, double pistonStrokeMm)
    {
        Drive.InnerDiameter = innerDiameterMm;
        Drive.Stroke = pistonStrokeMm > 0 ? pistonStrokeMm : double.MaxValue;
        dosedFrom = FillLevel;
    }

    /// <summary>Moves the piston to give the flow in mL/s, positive dispensing, capped at MaxFlow, until stopped or the syringe end.</summary>
    public void GenerateFlow(double flow)
    {
        if (!IsEnabled) throw new InvalidOperationException($"Pump {Name} is not enabled.");
        if (Area <= 0) throw new InvalidOperationException($"Pump {Name} has no syringe set.");
        Drive.Move(-flow * 1000 / Area);
    }

    public void StopPumping() => Drive.Move(0);

    /// <summary>Starts the reference move: the piston runs to the empty end at full speed.</summary>
    public void CalibrationMove()
    {
        if (!IsEnabled) throw new InvalidOperationException($"Pump {Name} is not enabled.");
        Drive.Reference();
    }

    public void Dispose()
    {
        if (drive == null) return;
        if (drive.IsAttached) drive.Move(0);
        lock (drive)
        {
            drive.IsOpen = false;
        }
        drive = null;
    }
}
