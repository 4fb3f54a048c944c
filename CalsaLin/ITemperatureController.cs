/*
 * Declares a temperature controller with readings, limits, setpoints and their display forms. It
 * offers start, stop and autotune as methods plus commands, along with ramp settings, PID gains,
 * recipe tolerance flags, group state and an optional external sensor.
 */
using System.Windows.Input;

namespace CalsaLin
{
    public interface ITemperatureController : IDeviceBase
    {
        /// <summary>
        /// As an interface constant it is reached as
        /// ITemperatureController.EXTERNAL_TEMP_UPDATE_THRESHOLD, because implementing classes
        /// don't inherit it into their own scope.
        /// </summary>
        public const double EXTERNAL_TEMP_UPDATE_THRESHOLD = 0.5;
        string? Status { get; set; }
        double Temperature { get; }
        double MaxTemperature { get; }
        double MinTemperature { get; }
        bool SystemOverTemperature { get; }
        double TemperatureSetPoint { get; set; }
        /// <summary>
        /// The display members mix decimal and double, so setting the decimal ones from double
        /// setpoints needs an explicit conversion.
        /// </summary>
        decimal DisplayLocalMaxTemperatureStpt { get; set; }
        double DisplayTemperature { get; }
        double DisplayTemperatureSetPoint { get; set; }
        double DisplayMaxTemperature { get; }
        double DisplayMinTemperature { get; }
        decimal DisplayFinalTemperatureSetPoint { get; set; }
        decimal DisplayTemperatureSPRampRate { get; set; }
        double SystemMaxTemperature { get; set; }
        bool Running { get; set; }
        void Start();
        ICommand StartCommand { get; }
        void Stop();
        ICommand StopCommand { get; }
        public bool RampControl { get; set; }

        public double FinalTemperatureSetPoint { get; set; }

        public double TemperatureSPRampRate { get; set; }

        double GainProportional { get; }
        double GainIntegral { get; }
        double GainDerivative { get; }
        int GroupWeight { get; set; }
        ICommand AutotuneCommand { get; }
        ICommand RemoveExternalSensorCommand { get; }
        void Autotune();

        bool Autotuning { get; }

        decimal DisplayTolerancePositive { get; }

        decimal DisplayToleranceNegative { get; }

        double RecipeTolerance { get; set; }

        bool IsWithinTolerance { get; set; }

        bool IsRecipeToWait { get; set; }

        bool IsErroredInGroup { get; set; }

        bool UseExternalSensor { get; set; }
        bool HasExternalSensor { get; }

        /// <summary>
        /// ExternalSensor is nullable and settable, while HasExternalSensor is read-only and
        /// UseExternalSensor is a separate flag.
        /// </summary>
        ITemperatureSensor? ExternalSensor { get; set; }


    }
}
