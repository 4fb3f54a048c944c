using System.Threading.Tasks;

namespace CalsaLin
{
    public interface IValve : IDeviceBase
    {
        Task InitializeValve();
        string Status { get; set; }
    }
}
