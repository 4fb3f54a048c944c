namespace CalsaLin
{
    /// <summary>
    /// The connected density/viscosity sensors, with the base behaviour: grid placement,
    /// add/remove events and device logging.
    /// </summary>
    public class DensityViscositySensorManagedEventCollection : ManagedEventCollection<IDensityViscositySensor>
    {
    }
}
