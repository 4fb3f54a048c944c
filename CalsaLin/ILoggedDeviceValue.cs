/*
 * Implementing devices expose a DataLog of their past values.
 */
namespace CalsaLin
{
    public interface ILoggedDeviceValue : IDeviceBase
    {
        DataLog HistoricValues { get; }
    }

}
