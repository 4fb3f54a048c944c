/*
 * Declares a Modbus host that owns an NModbus master, streams from its slaves, queues requests for
 * them, and reads their stream data and device info.
 */
using NModbus;

namespace CalsaLin;

public interface IModbusHost : IHostDevice<IModbusSlave>, IDeviceBase
{
    IModbusMaster Master { get; }
    void StartStreaming();
    void AddQueueToStream(IModbusSlave controller, QueuedComRequest comRequest);
    bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration);
    bool ReadModbusDeviceInfo(IModbusSlave controller);
}
