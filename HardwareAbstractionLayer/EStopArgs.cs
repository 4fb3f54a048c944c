/*
 * Event data carrying a device id, a device type id and a message.
 */
using System;

namespace CalsaLin
{
    public class EStopArgs : EventArgs
    {
        public int DeviceId { get; set; }
        public int DeviceTypeId { get; set; }
        public string Message { get; set; }
    }
}
