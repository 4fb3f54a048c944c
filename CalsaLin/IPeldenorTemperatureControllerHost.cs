using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NModbus;

namespace CalsaLin
{
    /// <summary>
    /// Interface for an PeldenorTemperatureControllerHost, the COM port-level interface to connect to a series of devices
    /// </summary>
    public interface IPeldenorTemperatureControllerHost : IDeviceBase, IModbusHost
    {
        /// <summary>
        /// True if the host device is actively setting the setpoint and reading the process value
        /// </summary>
        public bool IsStreaming { get; }

        /// <summary>
        /// Every member takes the controller it acts on, so one host serves all the controllers on
        /// its port.
        /// </summary>
        public bool EnableCommunication(PeldenorTemperatureController controller);
        public void Autotune(PeldenorTemperatureController controller);
        /// <summary>
        /// The force flag defaults to false, so callers must opt in to pass true.
        /// </summary>
        public bool ReadPID(PeldenorTemperatureController controller, bool force = false);
        /// <summary>
        /// The parameter argument is optional and defaults to null.
        /// </summary>
        public bool SetPID(PeldenorTemperatureController controller, string parameter = null);
        public double GetCalibration(PeldenorTemperatureController controller);
        public bool SetCalibration(PeldenorTemperatureController controller, double offset);
        /// <summary>
        /// Returns a double as well as taking the requested value.
        /// </summary>
        public double SetTemperatureSetPoint(PeldenorTemperatureController controller, double value);
        public void Start(PeldenorTemperatureController controller);
        public void Stop(PeldenorTemperatureController controller);
    }

}
