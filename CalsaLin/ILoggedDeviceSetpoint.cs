/*
 * Implementing devices expose a DataLog of their past setpoint values.
 */
namespace CalsaLin
{
    public interface ILoggedDeviceSetpoint : IDeviceBase
    {
        DataLog HistoricSetpointValues { get; }

    }

}
