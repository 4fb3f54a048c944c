// Stands in for NModbus's SlaveException: a slave answered with an exception reply (function code
// with bit 0x80 set).
namespace NModbus;

public class SlaveException : Exception
{
    public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
        : base($"Modbus slave {slaveAddress} answered function {functionCode} with exception code {slaveExceptionCode}.")
    {
        SlaveAddress = slaveAddress;
        FunctionCode = functionCode;
        SlaveExceptionCode = slaveExceptionCode;
    }

    public byte SlaveAddress { get; }
    public byte FunctionCode { get; }
    /// <summary>1 illegal function, 2 illegal data address, 3 illegal data value, 4 slave device failure, …</summary>
    public byte SlaveExceptionCode { get; }
}
