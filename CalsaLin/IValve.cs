/*
 * Declares the basic valve contract: asynchronous initialization, status and flag properties, and
 * opening.
 */
using System.Threading.Tasks;

namespace CalsaLin
{
    public interface IValve : IDeviceBase
    {
        Task InitializeValve();
        string Status { get; set; }
        bool IsEnabled { get; set; }

        bool IsOperating { get; set; }

        string IsAbort { get; set; }

        void Open();
    }
}
