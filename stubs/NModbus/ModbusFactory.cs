// Stands in for NModbus's ModbusFactory: builds a serial Modbus master with RTU or ASCII framing.
using NModbus.IO;

namespace NModbus;

public class ModbusFactory
{
    public IModbusMaster CreateRtuMaster(IStreamResource streamResource) => new ModbusSerialMaster(new RtuTransport(streamResource));

    public IModbusMaster CreateAsciiMaster(IStreamResource streamResource) => new ModbusSerialMaster(new AsciiTransport(streamResource));
}
