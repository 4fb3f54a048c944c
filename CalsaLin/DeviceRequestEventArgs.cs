using System;
using System.Reflection.Metadata.Ecma335;

namespace CalsaLin
{
    /// <summary>
    /// Used to fire an event when the device needs a Device Configured. The int property DeviceId is used to create a request reference in 
    /// a device for a client to fill. This is mostly used for pressure devices that are calibrated based on calibration files for their
    /// hardware setup
    /// </summary>
    public class DeviceRequestEventArgs:EventArgs
    {
        /// <summary>
        /// Stays 0 unless the raiser sets it, since an int defaults to zero.
        /// </summary>
        public int DeviceId { get; set; }
    }
}
