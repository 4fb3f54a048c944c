/*
 * Declares a Modbus slave with a byte unit id and calls to queue stream reads.
 */
namespace CalsaLin;

public interface IModbusSlave : IDeviceBase
{
    byte SlaveId { get; }
    /// <summary>
    /// Its signature matches the System.Threading.TimerCallback delegate.
    /// </summary>
    void QueueComReadToStream(object? state);
    int QueueComStreamInterval { get; }
    void StartStreaming();
}
