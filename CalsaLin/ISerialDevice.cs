/*
 * Declares the serial port name and baud rate a device uses.
 */
using Newtonsoft.Json;

namespace CalsaLin
{
    /// <summary>
    /// OptIn means Newtonsoft.Json serializes only members marked for it, and neither property here
    /// is marked.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public interface ISerialDevice
    {
        string ComPort { get; }
        int BaudRate { get; }
    }
}
