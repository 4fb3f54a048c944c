namespace CalsaLin
{
    /* After using this light source, it is recommended (best practice) to turn the lamp off. */
    public interface ILightSource : IDeviceBase
    {
        /* Intensity has value between 0 and 255. 0 is off */
        string? Status { get; set; }
        double Intensity { get; }
        bool Lamp { get; }
        string? LampStatus { get; }
        int LampHours { get; }
        bool UVMode { get; }
        double SoftwareVersion { get; }
        double ManufactureDate { get; }
        bool Shutter { get; }
        string? ShutterStatus { get; }
        double LED1Temperature { get; }
        double LED2Temperature { get; }

        string? GetSerialNumber();
        void StartStreaming();
        int? GetUnitStatus();
        void UpdateUnit();
        int GetIntensity();
        bool SetIntensity(int value);
        int GetLampHours();
        double GetSoftwareVersion();
        /* Array Tuple format is: LED1, LED2 */
        Tuple<double, double> GetTemperatures();
        bool LampToggleEnabled { get; }
        bool IsOpeningShutter { get; }
        /// <summary>
        /// Return whether the lamp command succeeded.
        /// </summary>
        bool TurnLampOn();
        bool TurnLampOff();
        void OpenShutter();
        void CloseShutter();

        /// <summary>
        /// Shutter timing is tracked as TimeSpans so open duration can be measured.
        /// </summary>
        TimeSpan LastCloseShutterTime { get; }
        TimeSpan LastOpenShutterTime { get; }
        TimeSpan OpenShutterTime { get; }
    }
}
