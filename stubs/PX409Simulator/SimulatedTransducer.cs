// Stands in for the PX409 RS-485 pressure transducer: the state of one simulated unit, set by the
// caller and changed by the commands the bus sends.
using System.Collections.Generic;

namespace PX409Simulator
{
    public class SimulatedTransducer
    {
        public SimulatedTransducer(string serialNumber, double pressure, int? multidropAddress = null)
        {
            this.SerialNumber = serialNumber;
            this.Pressure = pressure;
            this.Settings["UADR"] = multidropAddress ?? 1;
            this.Settings["RSMODE"] = multidropAddress.HasValue ? 1 : 0;
        }

        public string SerialNumber { get; }

        public double Pressure { get; set; }

        public string Units { get; set; } = "PSI";

        /// <summary>The settings the unit reads and writes as "NAME = value", by command name.</summary>
        public Dictionary<string, int> Settings { get; } = new Dictionary<string, int>
        {
            ["UADR"] = 1, ["RSMODE"] = 0, ["IFILTER"] = 0, ["MFILTER"] = 0, ["AVG"] = 1,
            ["RATE"] = 10, ["ANAEN"] = 0, ["TERM"] = 0,
        };

        public bool IsMultidrop => this.Settings["RSMODE"] == 1;

        public int UnitAddress => this.Settings["UADR"];
    }
}
