/*
 * Presents two pressure sensors as one virtual sensor whose Pressure is the first sensor's reading
 * minus the second's. The constructor stores both sources, builds a name from them and subscribes
 * to their PropertyChanged events, so a change on either source recomputes the difference. The
 * nickname and log title are built from the two sources' nicknames. The explicit IPressureSensor
 * members forward to the same-named properties inherited from PressureSensorBase.
 */
using System;
using System.ComponentModel;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.NamedPipes)]
    public class VirtualRelativePressureSensor : PressureSensorBase,IPressureSensor
    {
        [ConfigurableProperty]
        public IPressureSensor SensorA { get; set; }

        [ConfigurableProperty]
        public IPressureSensor SensorB { get; set; }

        public override string Type { get; protected set; } = "Virtual Relative Pressure Sensor";
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.PressureSensor;

        public VirtualRelativePressureSensor(IPressureSensor sensor1, IPressureSensor sensor2)
        {
            BrandName = "Northwind Instruments";
            SensorA = sensor1;
            SensorB = sensor2;
            IsVirtual = true;
            // Each side uses the serial number, or the name when the serial is null or empty;
            // serials "A1" and "" with name "Gauge" give "(A1-Gauge)".
            Name = $"({(string.IsNullOrEmpty(sensor1.SerialNumber) ? sensor1.Name : sensor1.SerialNumber)}-" +
                        $"{(string.IsNullOrEmpty(sensor2.SerialNumber) ? sensor2.Name : sensor2.SerialNumber)})";

            // Any property change on either source triggers a recompute, not only a change of
            // Pressure.
            SensorA.PropertyChanged += UpdatePressure;
            SensorB.PropertyChanged += UpdatePressure;
        }

        void UpdatePressure(object? sender, PropertyChangedEventArgs e)
        {
            // Both sources are read fresh on each event; A at 5.0 and B at 1.2 give 3.8, and a
            // negative result is kept as it is.
            Pressure = SensorA.Pressure - SensorB.Pressure;
        }

        public override string GetLogTitle()
        {
            return HALib.MakeValidFileName("Virtual_" + SensorA.Nickname + "-" + SensorB.Nickname);
        }

        public override void SetType(string type)
        {
            base.SetType(type);
            // The nickname is rebuilt only after the base type handling has run.
            InitNickname();
        }

         internal void InitNickname()
        {
            // Removing "Virtual: " from both sources keeps nested virtual sensors from repeating
            // it; "Virtual: (X - Y)" and "Z" give "Virtual: ((X - Y) - Z)".
            Nickname = "Virtual: ("+SensorA.Nickname.Replace("Virtual: ", null) + " - " + SensorB.Nickname.Replace("Virtual: ", null) + ")" ;
        }

        public void StartStreaming()
        {

        }

        double IPressureSensor.Pressure
        {
            get => Pressure;
            set => Pressure = value;
        }

        double IPressureSensor.DisplayPressure
        {
            get => DisplayPressure;
            set => DisplayPressure = value;
        }

        double IPressureSensor.SystemMaxPressure
        {
            get => SystemMaxPressure;
            set => SystemMaxPressure = value;
        }

        bool IPressureSensor.SystemOverPressure => SystemOverPressure;

        bool IPressureSensor.IsVirtual => IsVirtual;

        double IPressureSensor.RecipePressureSetPoint
        {
            get => RecipePressureSetPoint;
            set => RecipePressureSetPoint = value;
        }

        decimal IPressureSensor.DisplayPressureSetPoint
        {
            get => DisplayPressureSetPoint;
            set => DisplayPressureSetPoint = value;
        }

        decimal IPressureSensor.DisplayTolerancePositive => DisplayTolerancePositive;

        decimal IPressureSensor.DisplayToleranceNegative => DisplayToleranceNegative;

        double IPressureSensor.RecipeTolerance
        {
            get => RecipeTolerance;
            set => RecipeTolerance = value;
        }

        bool IPressureSensor.IsWithinTolerance
        {
            get => IsWithinTolerance;
            set => IsWithinTolerance = value;
        }

        bool IPressureSensor.IsRecipeToWait
        {
            get => IsRecipeToWait;
            set => IsRecipeToWait = value;
        }
    }
}
