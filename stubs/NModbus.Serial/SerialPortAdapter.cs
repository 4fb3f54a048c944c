// Stands in for NModbus.Serial's SerialPortAdapter: lets a Modbus master talk over a
// System.IO.Ports.SerialPort.
using System.IO.Ports;
using NModbus.IO;

namespace NModbus.Serial;

public class SerialPortAdapter : IStreamResource
{
    private readonly SerialPort serialPort;

    public SerialPortAdapter(SerialPort serialPort)
    {
        // The port's NewLine is left as it is, whereas NModbus's adapter sets it to CR LF here.
        this.serialPort = serialPort;
    }

    public int ReadTimeout
    {
        get => serialPort.ReadTimeout;
        set => serialPort.ReadTimeout = value;
    }

    public int WriteTimeout
    {
        get => serialPort.WriteTimeout;
        set => serialPort.WriteTimeout = value;
    }

    public void DiscardInBuffer() => serialPort.DiscardInBuffer();

    public int Read(byte[] buffer, int offset, int count) => serialPort.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count) => serialPort.Write(buffer, offset, count);

    public void Dispose() => serialPort.Dispose();
}
