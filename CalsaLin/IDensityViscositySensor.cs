/*
 * Declares a density and viscosity sensor with streaming and temperature-monitoring switches, a
 * stability flag, point-collection counters and an optional attached pressure sensor.
 */
using System.Windows.Threading;

namespace CalsaLin
{
    public interface IDensityViscositySensor : IDeviceBase
    {
        double Density { get; set; }
        double Viscosity { get; set; }

        void StartStreaming();
        void StopStreaming();
        void StartTemperatureMonitoring();
        void StopTemperatureMonitoring();

        bool IsStreaming { get; }
        bool IsStable { get; }
        int NumberOfPointsCollected { get; set; }
        int NumberOfPointsToCollect { get; set; }

        IPressureSensor PressureSensor { get; set; }
        bool HasPressureSensor { get; }
    }
}
