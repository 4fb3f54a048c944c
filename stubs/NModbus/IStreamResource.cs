// Stands in for NModbus's IStreamResource: the byte stream a master talks over (a serial port, or
// any other stream that is wrapped in it).
namespace NModbus.IO;

public interface IStreamResource : IDisposable
{
    /// <summary>Milliseconds a Read may wait for a byte before it throws TimeoutException.</summary>
    int ReadTimeout { get; set; }
    int WriteTimeout { get; set; }
    /// <summary>Drops bytes already received and not yet read.</summary>
    void DiscardInBuffer();
    /// <summary>Reads at least one byte, throws TimeoutException when none comes in time, 0 at the end of the stream.</summary>
    int Read(byte[] buffer, int offset, int count);
    void Write(byte[] buffer, int offset, int count);
}
