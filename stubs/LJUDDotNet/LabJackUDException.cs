// Stands in for the LabJack UD driver's LabJackUDException: the error a driver call raises.
namespace LabJack.LabJackUD;

public class LabJackUDException : Exception
{
    public LabJackUDException(LJUD.LJUDERROR error)
        : base($"LabJack UD error {error}")
    {
        LJUDError = error;
    }

    public LJUD.LJUDERROR LJUDError { get; }
}
