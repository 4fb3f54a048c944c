// Stands in for the LabJack UD driver's U6 class: opens a U6 by its serial number and holds the
// handle that every LJUD call takes (here a simulated unit, see SimulatedU6).
namespace LabJack.LabJackUD;

public class U6
{
    /// <summary>Opens the unit; throws LabJackUDException(LABJACK_NOT_FOUND) when no unit has that serial (or, with firstFound, when none is attached).</summary>
    public U6(LJUD.CONNECTION connection, string address, bool firstFound)
    {
        ljhandle = SimulatedU6.Open(connection, address, firstFound).Handle;
    }

    public int ljhandle { get; }
}
