/*
 * Defines pump status codes and the pump contract. IPump pairs Pump and Stop with matching
 * ICommand properties and exposes flow, pressure and volume setpoints and limits, along with a
 * syringe. It also has optional PID and pressure sensor links, each next to a RequestPID or
 * RequestPressureSensor event, plus ramp and recipe tolerance settings.
 */
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalsaLin
{
    /// <summary>
    /// NotConnected is 0, so an unassigned PumpStatus reads as NotConnected. Aliases reuse values
    /// (READY and Connected are both Idle), so Enum.ToString may return an alias. Description gives
    /// stable text where present, and members without one have only their name.
    /// </summary>
    public enum PumpStatus
    {
        [Description("Not Connected")]
        NotConnected,
        Unknown,
        Pumping,
        Stopped,
        Resuming,
        Idle,
        [Description("Failed Pressure Sensor")]
        FailedPressureSensor,
        [Description("Over Pressure")]
        OverPressure,
        [Description("Device Failure")]
        DeviceFailure,
        Busy,
        [Description("Not Active")]
        NotActive,
        Invalid,
        [Description("Initializing Error")]
        InitializingError,
        [Description("Emergency Stop")]
        EmergencyStop,

        // Other names callers use for the members above.
        [Description("Idle")]
        READY = Idle,
        [Description("Idle")]
        Connected = Idle,
        [Description("Stopped")]
        STOPPED = Stopped,
        [Description("Pumping")]
        Dispensing = Pumping,
        [Description("Device Failure")]
        PUMP_FAILURE = DeviceFailure,
        [Description("Device Failure")]
        Error = DeviceFailure,
    }

    public interface IPump : IDeviceBase
    {
        #region Exposed Functions
        void Pump();
        ICommand PumpCommand { get; }
        void Stop();

        ICommand StopCommand { get; }
        #endregion

        #region Exposed Parameters
        PumpStatus Status { get; set; }
        string StatusString { get; set; }
        /// <summary>
        /// Flow and Pressure are read-only, while their setpoints can be set.
        /// </summary>
        double FlowSetPoint { get; set; }
        double Flow { get; }
        double PressureSetPoint { get; set; }
        double Pressure { get; }
        double DispenseVolume { get; set; }
        double VolumeDispensed { get; }
        double SystemMaxFlow { get; set; }
        double DisplayPumpMaxDispenseFlow { get; set; }
        double DisplayPumpMaxAspirateFlow { get; set; }
        double PumpMaxDispenseFlow { get; set; }
        double PumpMaxAspirateFlow { get; set; }
        double SystemMaxPressure { get; set; }
        bool HasReferenceMove { get; }
        bool HasPressureSensor { get; }
        bool UseInternalPID { get; set; }
        bool AtFlowLimit { get; }
        bool AtPressureLimit { get; }
        double PumpStallPressure { get; }
        bool CanOperate { get; }
        bool IsEditSyringe { get; }
        /// <summary>
        /// This bool sits alongside Status, which also has a Stopped value.
        /// </summary>
        bool Stopped { get; }
        double PumpMinFlow { get; }
        #endregion

        #region Exposed Devices / Objects
        /// <summary>
        /// PID and PressureSensor are nullable, while GetInternalPressureSensor is declared
        /// non-null.
        /// </summary>
        Syringe CurrentSyringe { get; set; }
        int PumpLoopWait { get; set; }
        IPid? PID { get; set; }
        event EventHandler<DeviceRequestEventArgs> RequestPID;
        double PIDFlow { get; }
        bool CanPID { get; }
        bool CanInternalPID { get; }
        bool IsPressureControl { get; set; }
        void SetPIDOutputLimits();

        IPressureSensor GetInternalPressureSensor();

        IPressureSensor? PressureSensor { get; set; }
        event EventHandler<DeviceRequestEventArgs> RequestPressureSensor;
        #endregion

        /// <summary>
        /// FlowModes is nested in PumpBase, so this interface depends on that class.
        /// </summary>
        PumpBase.FlowModes FlowMode { get; set; }
        double NewDisplayVolume { get; set; }

        ICommand ManualSetSyringeVolumeCommand { get; }
        ICommand ToggleEditSyringeCommand { get; }


        #region Ramped Operations

        /// <summary>
        /// The explicit public modifiers match the default access of interface members.
        /// </summary>
        public bool RampControl { get; set; }

        public double FinalPressureSetPoint { get; set; }

        public double PressureSPRampRate { get; set; }

        /// <summary>
        /// The display setpoint and tolerances are decimal, while RecipeTolerance is double.
        /// </summary>
        decimal DisplaySetpoint { get; }
        decimal DisplayTolerancePositive { get; }
        decimal DisplayToleranceNegative { get; }

        double RecipeTolerance { get; set; }
        bool IsWithinTolerance { get; set; }
        bool IsRecipeToWait { get; set; }
        bool IsDisconnected { get; }
        #endregion
    }
}
