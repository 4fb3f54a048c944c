using System;
using System.Collections.Generic;

namespace Peldenor.Products
{
    /// <summary>
    ///   The pressure readings parsed from one pass over the streamed data.
    /// </summary>
    public class ReadingsReceivedEventArgs : EventArgs
    {
        public ReadingsReceivedEventArgs(List<double> readings)
        {
            this.Readings = readings;
        }

        public List<double> Readings { get; private set; }
    }
}
