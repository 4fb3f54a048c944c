/*
 * Computes a clamped PID output each time ControlVariable is called, using a stopwatch to time the
 * interval between calls. The integral, and in proportional-on-measurement mode also the
 * proportional part, accumulate in OutputSum, which is clamped to the output range on every call.
 * The proportional-on-error part and a derivative on the measured change are then applied for that
 * call only. When the setpoint moves, the controller aims at intermediate targets part of the way
 * there and scales OutputSum down each time one is passed, until the input is near the setpoint.
 * Gains, noise band and cutback settings can be preset by pump brand and are saved and restored as
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GeneralServices;
using System.ComponentModel;

namespace CalsaLin
{
    public class PidController : DeviceBase, IPid
    {
        public const double DEFAULT_SCALING_FACTOR = 1e7;
        public const double DEFAULT_PID_PROPORTIONAL = 1.0e-06;
        public const double DEFAULT_PID_INTEGRAL = 1.5e-07;
        public const double DEFAULT_PID_DERIVATIVE = 6.0e-07;
        private readonly Stopwatch stopWatch = new();
        private double processVariable, gainProportional, gainIntegral, gainDerivative, averagedProcessVariable;
        private double _setPoint;
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Other;
        public override string DisplayUnits => "";
        public override string GetLogTitle() => HALib.MakeValidFileName(Type);
        public override string Type { get; protected set; } = "InterfacePIDv1";
        public bool Auto { get; set; } = true;

        private bool _PoE = true;

        //std deviation cutback parameters
        private double cutbackPercent = 80;
        private double cutbackStopBandPercent = 10; //this is the percent of the stopBand that must be reached before the cutback occurs
        private double noiseBand = 0.01;  //std deviation deadband

        public bool SetPointChange { get; private set; } = true;
        

        /// <summary>
        /// This overload sets the output range and leaves UseDeadBand false, the cutback settings
        /// at 80 and 10 percent and the noise band at 0.01.
        /// </summary>
        public PidController(double GainProportional, double GainIntegral, double GainDerivative, double OutputMax, double OutputMin, bool Proportional_on_Error = true)
        {
            BrandName = "EvleLio";
            DeviceType = EnumHelper.Description(HardwareDeviceType.PidControllerAlgorithm);
            Name = Type;
            this.GainDerivative = GainDerivative;
            this.GainIntegral = GainIntegral;
            this.GainProportional = GainProportional;
            this.OutputMax = OutputMax;
            this.OutputMin = OutputMin;
            ProportionalOnError = Proportional_on_Error;
        }

        /// <summary>
        /// Known brand names select preset gains and cutback settings and append the brand to Name;
        /// any other string keeps the defaults. OutputMax and OutputMin stay 0 here, so until they
        /// are set, Clamp turns every output into 0.
        /// </summary>
        public PidController(string pumpBrandName)
        {
            BrandName = "EvleLio";
            DeviceType = EnumHelper.Description(HardwareDeviceType.PidControllerAlgorithm);
            Name = Type;
            switch (pumpBrandName)
            {
                case "Cetoni":
                    GainProportional = 1.0e-06;
                    GainIntegral = .95e-7;
                    GainDerivative = 5.0e-9;
                    UseDeadBand = true;
                    NoiseBand = 0.01;
                    CutbackPercent = 50;
                    CutbackStopBandPercent = 10;
                    Name = Type + "_" + pumpBrandName;
                    break;
                case "Harvard":
                    GainProportional = 8.0E-07;
                    GainIntegral = 1.5E-07;
                    GainDerivative = 5.0E-08;
                    NoiseBand = 20;
                    CutbackPercent = 50;
                    CutbackStopBandPercent = 100;
                    Name = Type + "_" + pumpBrandName;
                    break;
                default:
                    GainProportional = DEFAULT_PID_PROPORTIONAL;
                    GainIntegral = DEFAULT_PID_INTEGRAL;
                    GainDerivative = DEFAULT_PID_DERIVATIVE;
                    break;
            }
            Nickname = Name;
        }

        public override void CheckAlerts()
        {

        }

        /// <summary>
        /// A NaN argument keeps the value from before. Each call also marks a time step; on the very
        /// first call UpdateInterval is still 0, so that call has no derivative term.
        /// </summary>
        public double ControlVariable(double inputVar = double.NaN, double setPointVar = double.NaN, double averagedInputVar = double.NaN)
        {
            // Setting ProcessVariable moves the previous value into ProcessVariableLast. With a
            // NaN input both values stay as they were, so pressureDelta repeats the last call's
            // change instead of being 0.
            if (!double.IsNaN(inputVar))
            { ProcessVariable = inputVar; }

            // The setpoint is set after ProcessVariable, so a changed setpoint takes the new
            // reading as SetPointChange_StartVal.
            if (!double.IsNaN(setPointVar))
            { SetPoint = setPointVar; }

            if (!double.IsNaN(averagedInputVar))
            { AveragedProcessVariable = averagedInputVar; }
            
            CalculateTime();

            double pressureDelta = processVariable - ProcessVariableLast;
            // CutbackPercent 80 gives 0.8, the factor that scales OutputSum at each cutback, and
            // 0.2, the share of the remaining distance to stop short of the setpoint. A stop band
            // of 10 gives 0.1.
            double cutbackDouble = CutbackPercent / 100d;
            double cutbackInverseDouble = (100d - CutbackPercent) / 100d;
            double cutbackStopBandDouble = CutbackStopBandPercent / 100d;

            double errorDelta;
            double error;

            //handle setpointchange
            if (SetPointChange)
            {
                // Intermediate target: with start 0, setpoint 100 and cutback 80 it is 80. The
                // formula works for steps in either direction.
                double cutbackSetPoint = SetPoint - (SetPoint - SetPointChange_StartVal) * cutbackInverseDouble;

                // The input has passed the intermediate target, so OutputSum shrinks and the
                // target is rebuilt from the current reading; a reading of 85 gives 100 − 15·0.2 =
                // 97.
                if ((cutbackSetPoint > SetPoint && processVariable < cutbackSetPoint) || (cutbackSetPoint < SetPoint && processVariable > cutbackSetPoint))
                {
                    OutputSum = OutputSum * cutbackDouble;
                    SetPointChange_StartVal = processVariable;
                    cutbackSetPoint = SetPoint - (SetPoint - SetPointChange_StartVal) * cutbackInverseDouble;
                }
                error = cutbackSetPoint - ProcessVariable;

                // When the reading is close to the intermediate target, the start moves to the
                // reading and OutputSum shrinks again. With start 85 and reading 96 the error is
                // 1, under the limit 1.5 + 0.01.
                if (Math.Abs(error) < Math.Abs((SetPoint - SetPointChange_StartVal) * cutbackStopBandDouble) + NoiseBand)
                {
                    SetPointChange_StartVal = processVariable;
                    OutputSum = OutputSum * cutbackDouble;

                    // Change mode ends once the reading is within the stop band of the setpoint
                    // itself; a reading of 96 is 4 away, under 10.01 for setpoint 100.
                    if (Math.Abs(SetPoint - SetPointChange_StartVal) < Math.Abs(SetPoint * cutbackStopBandDouble) + NoiseBand)
                    {
                        SetPointChange = false;
                        SetPointChange_StartVal = SetPoint;
                    }
                }
            }
            else
            {
                // Steady mode uses the full error and re-enters change mode when the error exceeds
                // the stop band; a reading of 88 against 100 is 12 away, beyond 10.
                error = SetPoint - ProcessVariable;
                if (Math.Abs(error) > Math.Abs(SetPoint * cutbackStopBandDouble))
                {
                    SetPointChange = true;
                    SetPointChange_StartVal = processVariable;
                    OutputSum = OutputSum * cutbackDouble;
                }
            }

            // The integral step Ki·error·dt goes into the running output and into IntegralTerm,
            // which is not clamped.
            errorDelta = (GainIntegral * error) * UpdateInterval;
            OutputSum += errorDelta;
            IntegralTerm += errorDelta;

            // In this mode the proportional action also accumulates, scaled by dt, so
            // ProportionalTerm becomes a running total rather than the per-call value set below.
            if (ProportionalOnMeasurement)
            {
                var pressureProp = (GainProportional * pressureDelta) * UpdateInterval;
                OutputSum -= pressureProp;
                ProportionalTerm -= pressureProp;
            }

            // Clamping the running sum stops it from winding up beyond OutputMin and OutputMax.
            OutputSum = Clamp(OutputSum);
            // The first call has no interval yet (UpdateInterval 0), so it gets no derivative term.
            double derivative = UpdateInterval > 0 ? (GainDerivative * pressureDelta) / UpdateInterval : 0;
            // When an averaged reading is passed, its change replaces the raw change in the
            // derivative.
            if (!double.IsNaN(averagedInputVar) && UpdateInterval > 0)
            {
                derivative = (GainDerivative * (AveragedProcessVariable - AveragedProcessVariableLast)) / UpdateInterval;
            }
            DerivativeTerm = derivative;

            double proportionalOutput;
            if (ProportionalOnError)
            {
                proportionalOutput = GainProportional * error;
                ProportionalTerm = proportionalOutput;
            }
            else
            {
                proportionalOutput = 0;
            }

            // The derivative is taken on the measured change, so a rising input lowers the output.
            double totalOutput = proportionalOutput + (OutputSum - derivative);
            totalOutput = Clamp(totalOutput);

            // Inside the noise band, a negative error takes back this call's integral step,
            // shrinks both sums by the cutback factor and returns 0. A positive error returns the
            // output with any negative value raised to 0.
            if (UseDeadBand && Math.Abs(error) < NoiseBand)
            {
                if (error < 0)
                {
                    //if the result is negative beyond the deadband, we need to account for the deadband in any future calulcations
                    OutputSum -= errorDelta;
                    IntegralTerm -= errorDelta;
                    OutputSum *= cutbackDouble;
                    IntegralTerm *= cutbackDouble;
                    return 0;
                }
                else
                {
                    return Math.Max(totalOutput, 0);
                }
            }

            return totalOutput;
        }

        /// <summary>
        /// get the time of the Pressure controller with high precision
        /// </summary>
        private void CalculateTime()
        {
            // The first call after construction or ResetPID only starts the stopwatch, so
            // UpdateInterval stays 0 for that call. Later calls store the seconds since the
            // previous call.
            if (stopWatch.IsRunning)
            {
                UpdateInterval = stopWatch.Elapsed.TotalSeconds;
                stopWatch.Restart();
            }
            else
            {
                stopWatch.Start();
            }
        }

        public void ResetPID()
        {
            // The outer assignment runs after the AveragedProcessVariable setter, so
            // AveragedProcessVariableLast ends at 0 rather than at the old average.
            // ProcessVariable, SetPoint and the setpoint-change state are kept.
            AveragedProcessVariableLast = AveragedProcessVariable = UpdateInterval = IntegralTerm = ProportionalTerm = DerivativeTerm = OutputSum = 0;
            // Resetting the stopwatch makes the next ControlVariable call a first call again, with
            // no time step.
            stopWatch.Reset();
        }

        public double UpdateInterval { get; private set; }
        public bool UseDeadBand { get; set; }

        public bool ProportionalOnError
        {
            get => _PoE;
            set => _PoE = value;
        }

        /// <summary>
        /// Both properties are views of the one _PoE flag; setting either one sets the other to the
        /// opposite value.
        /// </summary>
        public bool ProportionalOnMeasurement
        {
            get => !_PoE;
            set => _PoE = !value;
        }

        public double GainProportional
        {
            get => gainProportional;
            set => SetAndNotify(ref gainProportional, value, nameof(GainProportional));
        }
        public double GainIntegral
        {
            get => gainIntegral;
            set => SetAndNotify(ref gainIntegral, value, nameof(GainIntegral));
        }
        public double GainDerivative
        {
            get => gainDerivative;
            set => SetAndNotify(ref gainDerivative, value, nameof(GainDerivative));
        }

        public double OutputMax { get; set; }
        public double OutputMin { get; set; }

        public double CutbackPercent
        {
            get => cutbackPercent;
            set => SetAndNotify(ref cutbackPercent, value, nameof(CutbackPercent));
        }

        public double CutbackStopBandPercent
        {
            get => cutbackStopBandPercent;
            set => SetAndNotify(ref cutbackStopBandPercent, value, nameof(CutbackStopBandPercent));
        }

        /// <summary>
        /// Property to get/set NoiseBand.  Setting this property performs unit conversion
        /// </summary>
        public double PressureDisplayNoiseBand
        {
            // Shares the noiseBand field with NoiseBand, converting between display and base
            // pressure units; each property passes only its own name to SetAndNotify.
            get => Units.PressureConversionFromBase(noiseBand);
            set => SetAndNotify(ref noiseBand, Units.PressureConversionToBase(value), nameof(PressureDisplayNoiseBand));
        }
        /// <summary>
        /// Property to get/set NoiseBand.  Setting this property directly sets the noise band internally without any unit conversions
        /// </summary>
        public double NoiseBand
        {
            get => noiseBand;
            set => SetAndNotify(ref noiseBand, value, nameof(NoiseBand));
        }

        public double IntegralTerm { get; private set; }
        public double ProportionalTerm { get; private set; }
        public double DerivativeTerm { get; private set; }
        public double OutputSum { get; private set; }

        public double ProcessVariable
        {
            get => processVariable;
            set 
            {
                // The old value moves to ProcessVariableLast on every assignment, even an
                // unchanged one; ControlVariable derives the measured change from it.
                ProcessVariableLast = processVariable;
                processVariable = value;
            }
        }

        public double ProcessVariableLast{ get; private set; }

        public double AveragedProcessVariable
        {
            get => averagedProcessVariable;
            set
            {
                // Keeps the previous average for the derivative computed from averaged readings.
                AveragedProcessVariableLast = averagedProcessVariable;
                averagedProcessVariable = value;
            }
        }

        public double AveragedProcessVariableLast { get; private set; }

        public double SetPointChange_StartVal { get; private set; }

        public double SetPoint
        {
            get => _setPoint;
            set
            {
                // Only a different value starts a setpoint change, starting from the process
                // variable at that moment.
                if (_setPoint != value)
                {
                    SetPointChange = true;
                    SetPointChange_StartVal = ProcessVariable;
                }
                _setPoint = value;
            }
        }

        /// <summary>
        /// Clamp an value based on the range between OutputMin and OutputMax
        /// </summary>
        /// <param name="variableToClamp"></param>
        /// <returns></returns>
        private double Clamp(double variableToClamp)
        {
            // Both bounds are inclusive; with OutputMax and OutputMin both 0, every value maps to
            // 0.
            if (variableToClamp <= OutputMin)
            { return OutputMin; }
            else if (variableToClamp >= OutputMax)
            { return OutputMax; }
            else
            { return variableToClamp; }
        }

        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            // A null dictionary returns before the base class sees it. A value that
            // double.TryParse rejects leaves its property unchanged.
            if (propertyValues == null)
                return;

            // The base call after the loop still receives every entry, including these six.
            foreach (var kvp in propertyValues)
            {
                switch (kvp.Key)
                {
                    case nameof(GainProportional):
                        if (double.TryParse(kvp.Value, out double gp))
                        {
                            GainProportional = gp;
                        }
                        break;
                    case nameof(GainIntegral):
                        if (double.TryParse(kvp.Value, out double gi))
                        {
                            GainIntegral = gi;
                        }
                        break;
                    case nameof(GainDerivative):
                        if (double.TryParse(kvp.Value, out double gd))
                        {
                            GainDerivative = gd;
                        }
                        break;

                    case nameof(NoiseBand):
                        if (double.TryParse(kvp.Value, out double noiseBand))
                        {
                            NoiseBand = noiseBand;
                        }
                        break;
                    case nameof(CutbackPercent):
                        if (double.TryParse(kvp.Value, out double cutbackPercent))
                        {
                            CutbackPercent = cutbackPercent;
                        }
                        break;

                    case nameof(CutbackStopBandPercent):
                        if (double.TryParse(kvp.Value, out double cutbackStopBandPercent))
                        {
                            CutbackStopBandPercent = cutbackStopBandPercent;
                        }
                        break;

                }
            }

            base.ConfigureProperties(propertyValues);
        }

        /// <summary>
        /// Values are written with the current culture's ToString, matching the TryParse that reads
        /// them back.
        /// </summary>
        public override string GetSaveableValue(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(GainProportional):
                    return GainProportional.ToString();
                case nameof(GainIntegral):
                    return GainIntegral.ToString();
                case nameof(GainDerivative):
                    return GainDerivative.ToString();

                case nameof(NoiseBand):
                    return NoiseBand.ToString();
                case nameof(CutbackPercent):
                    return CutbackPercent.ToString();
                case nameof(CutbackStopBandPercent):
                    return CutbackStopBandPercent.ToString();

                default:
                    return base.GetSaveableValue(propertyName);
            }
        }

        /// <summary>
        /// All six tuning values report noUnit; other names go to the base class.
        /// </summary>
        public override Units.Type GetPropertyUnits(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(GainProportional):
                    return Units.Type.noUnit;
                case nameof(GainIntegral):
                    return Units.Type.noUnit;
                case nameof(GainDerivative):
                    return Units.Type.noUnit;

                case nameof(NoiseBand):
                    return Units.Type.noUnit;
                case nameof(CutbackPercent):
                    return Units.Type.noUnit;
                case nameof(CutbackStopBandPercent):
                    return Units.Type.noUnit;

                default:
                    return base.GetPropertyUnits(propertyName);
            }
        }
    }
}
