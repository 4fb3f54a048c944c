/*
 * Declares a pressure sensor with raw and display readings, an over-pressure flag, recipe setpoint
 * and tolerance values, and streaming.
 */
namespace CalsaLin
{
	public interface IPressureSensor : IDeviceBase
    {
        double Pressure { get; set; }
        double DisplayPressure { get; set; }

        /* The maximum pressure possible for the pump system and all the upstream tubing / valves. */
        double SystemMaxPressure { get; set; }

        bool SystemOverPressure { get; }

        void StartStreaming();

        bool NeedsCalibration { get; }
        bool IsVirtual { get; }

        /// <summary>
        /// The recipe setpoint and tolerance are double, while the display setpoint and tolerances
        /// are decimal, so moving between them needs an explicit conversion.
        /// </summary>
        double RecipePressureSetPoint { get; set; }
        decimal DisplayPressureSetPoint { get; set; }
        decimal DisplayTolerancePositive { get; }
        decimal DisplayToleranceNegative { get; }
        double RecipeTolerance { get; set; }
        bool IsWithinTolerance { get; set; }
        bool IsRecipeToWait { get; set; }

    }
}
