// Stands in for NModbus's IModbusMaster: the reads and writes of a Modbus master that the device
// hosts call.
namespace NModbus;

public interface IModbusMaster : IDisposable
{
    /// <summary>Function 02: discrete inputs.</summary>
    bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    /// <summary>Function 03.</summary>
    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    /// <summary>Function 04.</summary>
    ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    /// <summary>Function 05.</summary>
    void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
    /// <summary>Function 06.</summary>
    void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    /// <summary>Function 16.</summary>
    void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
}
