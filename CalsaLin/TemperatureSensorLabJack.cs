#define Thermocouple
#nullable enable

using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows.Input;
using Newtonsoft.Json;
using LabJack.LabJackUD;
using GeneralServices;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.Serial)]
    public class TemperatureSensorLabJack : TemperatureControllerBase, ITemperatureController, IDeviceBase, INotifyPropertyChanged
    {
        public override string Type { get; protected set; } = "TemperatureSensor";

        protected LabJackHost LabJack;
        private int LabJackAnalogPort;
        private int LabJackAnalogPortReference;

        public int GroupWeight { get => 0; set { } }
        public bool IsErroredInGroup { get => false; set { } }

        public override string GetLogTitle()
        {
            return string.Format("TempLabJack-{0}",this.Nickname);
        }

        /// <summary>
        /// Volts to degrees of a linear sensor on the input: 10 mV per °C.
        /// </summary>
        private const double DegreesPerVolt = 100;

        /// <summary>
        /// Takes this input's voltage when the host has a new set of readings: Temperature = volts ×
        /// 100 °C/V plus the calibration offset.
        /// </summary>
        private void LabJackUpdated(object Sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(LabJackHost.RequestedAnalogResults)) return;
            var volts = LabJack.GetAnalogPortValue(LabJackAnalogPort);
            if (!double.IsNaN(volts)) Temperature = volts * DegreesPerVolt + TempOffsetCalibration;
        }

        public TemperatureSensorLabJack(LabJackHost labjack, int labJackAnalogPort = 0) 
        { 
            LabJack = labjack;
            Initialize(labJackAnalogPort);
        }

        public TemperatureSensorLabJack(LabJackHost labjack, string labJackAnalogPort = "AIN0")
        {
            LabJack = labjack;
            Initialize((int)Enum.Parse(typeof(AnalogIn), labJackAnalogPort));
        }
        public TemperatureSensorLabJack(LabJackHost labjack, Tuple<int,int> labJackAnalogPair)
        {
            LabJack = labjack;
            Initialize(labJackAnalogPair.Item1, labJackAnalogPair.Item2);
        }
        public TemperatureSensorLabJack(LabJackHost labjack, Tuple<string, string> labJackAnalogPair)
        {
            LabJack = labjack;
            Initialize((int)Enum.Parse(typeof(AnalogIn), labJackAnalogPair.Item1), (int)Enum.Parse(typeof(AnalogIn), labJackAnalogPair.Item2));
        }

        private void Initialize(int labJackAnalogPort = 0, int labJackAnalogReference = -1)
        {
            LabJackAnalogPort = labJackAnalogPort;
            LabJackAnalogPortReference = labJackAnalogReference;
            Nickname = "Analog " + LabJackAnalogPort.ToString() + ":";
#if Thermocouple
            GeneralServices.AuditLogger.Notice($"Connected DJLabJack on {(AnalogIn)labJackAnalogPort} on SN: {LabJack.SerialNumber}", "GENERAL");
#endif
            LabJack.SetupAnalogPort(LabJackAnalogPort, LabJackAnalogPortReference);
            if(LabJackAnalogPortReference >= 0 && LabJackAnalogPortReference != LabJackAnalogPort)
            {
                LabJack.SetAnalogPortContinuousDifferential(LabJackAnalogPort, LabJackAnalogPortReference);
            }
            else
            {
                LabJack.SetAnalogPortContinuous(LabJackAnalogPort);
            }
            LabJack.PropertyChanged += LabJackUpdated;
            StartNewLog();
        }

        #region Interface Implementations
        string ITemperatureController.Status { get => Status; set => Status = value; }
        double ITemperatureController.Temperature => Temperature;
        double ITemperatureController.MaxTemperature => MaxTemperature;
        double ITemperatureController.MinTemperature => MinTemperature;
        bool ITemperatureController.SystemOverTemperature => SystemOverTemperature;

        decimal ITemperatureController.DisplayLocalMaxTemperatureStpt { get => DisplayLocalMaxTemperatureStpt; set => DisplayLocalMaxTemperatureStpt = value; }
        double ITemperatureController.DisplayTemperature => DisplayTemperature;
        double ITemperatureController.DisplayTemperatureSetPoint { get => DisplayTemperatureSetPoint; set => DisplayTemperatureSetPoint = value; }
        double ITemperatureController.DisplayMaxTemperature => DisplayMaxTemperature;
        double ITemperatureController.DisplayMinTemperature => DisplayMinTemperature;
        decimal ITemperatureController.DisplayFinalTemperatureSetPoint { get => DisplayFinalTemperatureSetPoint; set => DisplayFinalTemperatureSetPoint = value; }
        decimal ITemperatureController.DisplayTemperatureSPRampRate { get => DisplayTemperatureSPRampRate; set => DisplayTemperatureSPRampRate = value; }
        double ITemperatureController.SystemMaxTemperature { get => SystemMaxTemperature; set => SystemMaxTemperature = value; }

        bool ITemperatureController.Running { get => Running; set => Running = value; }
        ICommand ITemperatureController.StartCommand => StartCommand;
        ICommand ITemperatureController.StopCommand => StopCommand;

        bool ITemperatureController.RampControl { get => RampControl; set => RampControl = value; }
        double ITemperatureController.FinalTemperatureSetPoint { get => FinalTemperatureSetPoint; set => FinalTemperatureSetPoint = value; }
        double ITemperatureController.TemperatureSPRampRate { get => TemperatureSPRampRate; set => TemperatureSPRampRate = value; }

        ICommand ITemperatureController.AutotuneCommand => AutotuneCommand;
        ICommand ITemperatureController.RemoveExternalSensorCommand => RemoveExternalSensorCommand;

        bool ITemperatureController.Autotuning => Autotuning;
        decimal ITemperatureController.DisplayTolerancePositive => DisplayTolerancePositive;
        decimal ITemperatureController.DisplayToleranceNegative => DisplayToleranceNegative;
        double ITemperatureController.RecipeTolerance { get => RecipeTolerance; set => RecipeTolerance = value; }
        bool ITemperatureController.IsWithinTolerance { get => IsWithinTolerance; set => IsWithinTolerance = value; }
        bool ITemperatureController.IsRecipeToWait { get => IsRecipeToWait; set => IsRecipeToWait = value; }
        bool ITemperatureController.UseExternalSensor { get => UseExternalSensor; set => UseExternalSensor = value; }
        bool ITemperatureController.HasExternalSensor => HasExternalSensor;
        ITemperatureSensor? ITemperatureController.ExternalSensor
        {
            get => ExternalSensor;
            set => ExternalSensor = value;
        }
        #endregion
    }
}
