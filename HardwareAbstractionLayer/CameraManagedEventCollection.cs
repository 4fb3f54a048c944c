namespace CalsaLin
{
    /// <summary>
    /// The connected cameras, with the base behaviour: grid placement, add/remove events and
    /// device logging.
    /// </summary>
    public class CameraManagedEventCollection : ManagedEventCollection<ICamera>
    {
    }
}
