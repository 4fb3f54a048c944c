// Stands in for NModbus's serial master: builds the request PDUs of the functions the hosts call,
// sends them through a transport and checks and decodes the replies.
namespace NModbus;

internal sealed class ModbusSerialMaster : IModbusMaster
{
    private readonly ModbusSerialTransport transport;
    private readonly object lineLock = new();

    internal ModbusSerialMaster(ModbusSerialTransport transport)
    {
        this.transport = transport;
    }

    /// <summary>
    /// Any numberOfPoints is sent, zero included, whereas NModbus's master throws ArgumentException
    /// unless the count is 1 to 2000.
    /// </summary>
    public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        byte[] data = ReadData(slaveAddress, 2, startAddress, numberOfPoints, (numberOfPoints + 7) / 8);
        var bits = new bool[numberOfPoints];
        for (int i = 0; i < numberOfPoints; i++)
        {
            // Bits come least significant first within each byte.
            bits[i] = (data[i / 8] & (1 << (i % 8))) != 0;
        }
        return bits;
    }

    /// <summary>
    /// Neither this method nor ReadInputRegisters checks the count, whereas NModbus accepts 1 to
    /// 125 registers and throws ArgumentException otherwise.
    /// </summary>
    public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        => ToRegisters(ReadData(slaveAddress, 3, startAddress, numberOfPoints, numberOfPoints * 2));

    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        => ToRegisters(ReadData(slaveAddress, 4, startAddress, numberOfPoints, numberOfPoints * 2));

    public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        => WriteAndCheckEcho(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0x0000, []);

    public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        => WriteAndCheckEcho(slaveAddress, 6, registerAddress, value, []);

    /// <summary>
    /// data is not checked here, so a null array throws NullReferenceException at the first line;
    /// NModbus throws ArgumentNullException for null and ArgumentException unless data holds 1 to
    /// 123 registers.
    /// </summary>
    public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
    {
        var extra = new byte[1 + data.Length * 2];
        extra[0] = (byte)(data.Length * 2);
        for (int i = 0; i < data.Length; i++)
        {
            extra[1 + 2 * i] = (byte)(data[i] >> 8);
            extra[2 + 2 * i] = (byte)data[i];
        }
        // The reply echoes the start address and the number of registers written.
        WriteAndCheckEcho(slaveAddress, 16, startAddress, (ushort)data.Length, extra);
    }

    public void Dispose() => transport.Dispose();

    /// <summary>Sends a read request and returns the data bytes of the reply, checking their count.</summary>
    private byte[] ReadData(byte slaveAddress, byte function, ushort startAddress, ushort numberOfPoints, int expectedBytes)
    {
        byte[] reply = Execute(slaveAddress, Pdu(function, startAddress, numberOfPoints, []));
        if (reply.Length < 2 || reply[1] != expectedBytes || reply.Length != 2 + expectedBytes)
        {
            throw new IOException($"Modbus reply to function {function} holds {(reply.Length < 2 ? 0 : reply[1])} data bytes, expected {expectedBytes}.");
        }
        return reply[2..];
    }

    private void WriteAndCheckEcho(byte slaveAddress, byte function, ushort address, ushort value, byte[] extra)
    {
        byte[] request = Pdu(function, address, value, extra);
        byte[] reply = Execute(slaveAddress, request);
        if (reply.Length != 5 || !reply.AsSpan(1, 4).SequenceEqual(request.AsSpan(1, 4)))
        {
            throw new IOException($"Modbus reply to function {function} does not echo address {address} and value {value}.");
        }
    }

    private static byte[] Pdu(byte function, ushort address, ushort value, byte[] extra)
    {
        var pdu = new byte[5 + extra.Length];
        pdu[0] = function;
        pdu[1] = (byte)(address >> 8);
        pdu[2] = (byte)address;
        pdu[3] = (byte)(value >> 8);
        pdu[4] = (byte)value;
        extra.CopyTo(pdu, 5);
        return pdu;
    }

    /// <summary>One request and its reply at a time on the line; an exception reply becomes a SlaveException.</summary>
    private byte[] Execute(byte slaveAddress, byte[] requestPdu)
    {
        byte[] reply;
        lock (lineLock)
        {
            reply = transport.Exchange(slaveAddress, requestPdu);
        }
        if (reply[0] == (requestPdu[0] | 0x80))
        {
            throw new SlaveException(slaveAddress, requestPdu[0], reply[1]);
        }
        if (reply[0] != requestPdu[0])
        {
            throw new IOException($"Modbus reply has function {reply[0]}, request had {requestPdu[0]}.");
        }
        return reply;
    }

    private static ushort[] ToRegisters(byte[] data)
    {
        var registers = new ushort[data.Length / 2];
        for (int i = 0; i < registers.Length; i++)
        {
            registers[i] = (ushort)(data[2 * i] << 8 | data[2 * i + 1]);
        }
        return registers;
    }
}
