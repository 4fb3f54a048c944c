using System;
using GeneralServices;

namespace CalsaLin
{
	public abstract partial class PumpBase
	{
		#region Units

		[NumericAlertProperty("Flow")]
		public decimal DisplayFlow
		{
			// Flow is shown at 9 significant digits, pressure at 8 and volume at 6.
			get => (decimal)HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(Flow), 9);
			set
			{
				Flow = Units.FlowConversionToBase((double)value);
			}
		} // ties views (StringFormat=0.##########} to DeviceBase.Flow)

		public decimal DisplayFlowSetPoint
		{
			get => (decimal)HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(FlowSetPoint), 9);
			set
			{
				FlowSetPoint = Units.FlowConversionToBase((double)value);
			}
		} // ties views (StringFormat=0.##########} to DeviceBase.FlowSetPoint

		[NumericAlertProperty("PID Flow")]
		public double DisplayPIDFlow
		{
			get => HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(PIDFlow), 9);
			set
			{
				PIDFlow = Units.FlowConversionToBase(value);
			}
		} // ties views (StringFormat=0.##########} to DeviceBase.PidFlow

		public double DisplayFinalPressureSetPoint
		{
			get => HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(FinalPressureSetPoint), 8);
			set
			{
				FinalPressureSetPoint = Units.PressureConversionToBase(value);
			}
		} // ties views (StringFormat=0.##########} to DeviceBase.FinalPressureSetPoint

		public double DisplayPressureSPRampRate
		{
			get => HALib.RoundToSignificantDigits(Units.PressureRampConversionFromBase(PressureSPRampRate), 8);
			set
			{
				PressureSPRampRate = Units.PressureRampConversionToBase(value);
			}
		} // ties views (StringFormat=0.##########} to DeviceBase.PressureSPRampRate

		[NumericAlertProperty("Pressure")]
		public decimal DisplayPressure
		{
			get => (decimal)HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(Pressure), 8);
			set
			{
				Pressure = Units.PressureConversionToBase((double)value);
			}
		}

		[NumericAlertProperty("Internal Pressure")]
		public decimal DisplayInternalPressure
		{
			get => (decimal)HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(InternalPressure), 8);
			set
			{
				InternalPressure = Units.PressureConversionToBase((double)value);
			}
		}

		public decimal DisplayPressureSetPoint
		{
			get => (decimal)HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(PressureSetPoint), 8);
			set
			{
				PressureSetPoint = Units.PressureConversionToBase((double)value);
			}
		}

		public double DisplayPumpMaxDispenseFlow
		{
			get => HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(PumpMaxDispenseFlow), 9);
			set => PumpMaxDispenseFlow = Units.FlowConversionToBase(value);
		}

		public double DisplayPumpMaxAspirateFlow
		{
			get => HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(PumpMaxAspirateFlow), 9);
			set => PumpMaxAspirateFlow = Units.FlowConversionToBase(value);
		}

		public override string DisplayUnits => Units.VolumeDisplay;

		public double? DisplaySetVolume
		{
			get => (SetVolume is not null) ? HALib.RoundToSignificantDigits(Units.VolumeConversionFromBase(SetVolume.Value), 6) : null;
			set
			{
				// Null or 0 clears the target. Otherwise the ending volume is computed in display
				// units. For example, DisplayVolume 10 with value 3 gives an ending volume of 7.
				if (value is null || value == 0)
					SetVolume = null;
				else
				{
					double val = value.Value;
					SetVolume = Units.VolumeConversionToBase(val);
					CurrentSyringe.TargetDispenseEndingVolume = (double)CurrentSyringe.DisplayVolume - val;
					CurrentSyringe.TargetDispenseStartingVolume = (double)CurrentSyringe.DisplayVolume;
					UpdateDisplayValues();
				}
			}
		}

		public double? DisplaySetVolumeRemaining
		{
			get => (SetVolumeRemaining is not null) ? HALib.RoundToSignificantDigits(Units.VolumeConversionFromBase(SetVolumeRemaining.Value), 6) : null;
			set
			{
				// Requires a value; null throws.
				SetVolumeRemaining = Units.VolumeConversionToBase(value.Value);
				UpdateDisplayValues();
			}
		}

		public double NewDisplayVolume
		{
			get => HALib.RoundToSignificantDigits(Units.VolumeConversionFromBase(NewVolume), 6);
			set
			{
				NewVolume = Units.VolumeConversionToBase(value);
				// The syringe volume is written unless the new volume equals MaxVolume.
				if (Math.Abs(NewVolume - CurrentSyringe.MaxVolume) > double.Epsilon)
				{
					CurrentSyringe.Volume = NewVolume; //set the currentsyringe's volume to match the NewVolume
				}

				UpdateDisplayValues();
			}
		}

		[NumericAlertProperty("Volume Dispensed")]
		public decimal DisplayVolumeDispensed
		{
			get => (decimal)HALib.RoundToSignificantDigits(Units.VolumeConversionFromBase(VolumeDispensed), 6);
			set
			{
				VolumeDispensed = Units.VolumeConversionToBase((double)value);
				UpdateDisplayValues();
			}
		}
        /// <summary>
        /// Flow or Pressure setpoint, depending on whether the pump is in pressure control
        /// </summary>
        public decimal DisplaySetpoint => IsPressureControl ? DisplayPressureSetPoint : DisplayFlowSetPoint;
        /// <summary>
        /// Setpoint plus tolerance for the pump
        /// </summary>
        public decimal DisplayTolerancePositive => IsPressureControl ? DisplaySetpoint + (decimal)DisplayRecipePressureTolerance : DisplaySetpoint + (decimal)DisplayRecipeFlowTolerance;
        /// <summary>
        /// Setpoint minus tolerance for the pump
        /// </summary>
        public decimal DisplayToleranceNegative => IsPressureControl ? DisplaySetpoint - (decimal)DisplayRecipePressureTolerance : DisplaySetpoint - (decimal)DisplayRecipeFlowTolerance;

        private decimal _recipeWaitTime;

        /// <summary>
        ///   Gets  or sets a value stating how long the recipe will wait after the target is reached.
        /// </summary>
        public decimal RecipeWaitTime
        {
			get => _recipeWaitTime;
            set => SetAndNotify(ref _recipeWaitTime, value);
        }

        private double _recipeTolerance;

        /// <summary>
        ///   A value properties for the tolerance around the when the setpoint is being reached for flow.
        /// </summary>
        public double RecipeTolerance
        {
            get => _recipeTolerance;
            set => SetAndNotify(ref _recipeTolerance, value);
        }

        /// <summary>
        ///   A display value for the flow tolerance.
        /// </summary>
        public double DisplayRecipeFlowTolerance
        {
            get => HALib.RoundToSignificantDigits(Units.FlowConversionFromBase(RecipeTolerance), 6);
            set
            {
                RecipeTolerance = Units.FlowConversionToBase(value);
                UpdateDisplayValues();
            }
        }

        /// <summary>
        ///   A display value for the tolerance setpoint.
        /// </summary>
        public double DisplayRecipePressureTolerance
        {
            get => HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(RecipeTolerance), 8);
            set
            {
                RecipeTolerance = Units.PressureConversionToBase(value);
                UpdateDisplayValues();
            }
        }

        private bool _isWithinTolerance;

        /// <summary>
        ///   A value that represents whether the pump is within tolerance of the set session.
        /// </summary>
        public bool IsWithinTolerance
        {
            get => _isWithinTolerance;
            set => SetAndNotify(ref _isWithinTolerance, value);
        }

        private bool _isRecipeToWait;

        /// <summary>
        ///   A value states whether the pump should wait after a value has been reached.
        /// </summary>
        public bool IsRecipeToWait
        {
            get => _isRecipeToWait;
            set => SetAndNotify(ref _isRecipeToWait, value);
        }

        public decimal ProfilerLoopAverage => Profiler.AvgTime;
		public decimal ProfilerLoopStdDev => Profiler.StdDevTime;

		private FlowModes flowMode;
		public FlowModes FlowMode
		{
			get => flowMode;
			set => SetAndNotify(ref flowMode, value);
		}

		public enum FlowModes
		{
			Stopped,
			Idle,
			Dispensing,
			Withdrawing,
		}
		/// <summary>
		///   The flow rate of the pump.
		/// </summary>
		public virtual double Flow { get => _flow; set { if (value == 0) { FlowMode = FlowModes.Idle; } else if (value > 0) { FlowMode = FlowModes.Dispensing; } else if (value < 0) { FlowMode = FlowModes.Withdrawing; } SetAndNotify(ref _flow, value); OnPropertyChanged("DisplayFlow"); } }


		/// <summary>
		///   Gets or sets the pump max aspirate flow rate in m3/s.
		/// </summary>
		/// <value>
		///   The pump max aspirate flow rate. This value is negative or zero.
		/// </value>
		public virtual double PumpMaxAspirateFlow
		{
			get => pumpMaxAspirateFlow;
			set
			{ 
				// Stored at or below zero and capped by PumpMaxFlow. For example, with PumpMaxFlow
				// 2, 3 becomes -2 and -1 stays -1.
				if(!double.IsNaN(PumpMaxFlow))
					value = -1 * Math.Min(PumpMaxFlow, Math.Abs(value));
				else
					value = -1 * Math.Abs(value);
				SetAndNotify(ref pumpMaxAspirateFlow, value);
				OnPropertyChanged("DisplayPumpMaxAspirateFlow");
			}
		}

		/// <summary>
		///   Gets or sets the pump max dispense flow rate in m3/s.
		/// </summary>
		/// <value>
		///   The pump max dispense flow rate. This value is positive or zero.
		/// </value>
		public virtual double PumpMaxDispenseFlow
		{
			get => pumpMaxDispenseFlow;
			set
			{
				AuditLogger.Info($"Pump MaxDispenseFlow set: {value}", "GENERAL");
				// Stored at or above zero and capped by PumpMaxFlow.
				if(!double.IsNaN(PumpMaxFlow))
					value = Math.Min(PumpMaxFlow, Math.Abs(value));
				else
					value = Math.Abs(value);
				SetAndNotify(ref pumpMaxDispenseFlow, value);
				OnPropertyChanged("DisplayPumpMaxDispenseFlow");
			}
		}
		/// <summary>
		/// The maximum ALLOWED flow through the pump, not to be confused with PumpMaxDispenseFlow; it caps both PumpMaxDispenseFlow and PumpMaxAspirateFlow.
		/// </summary>
		public double PumpMaxFlow
        {
            get => pumpMaxFlow;
            set
            {
				AuditLogger.Info($"Pump MaxFlow set: {value}", "GENERAL");
				// The value is taken as a magnitude. It tightens both limits and is adopted by any
				// limit that is NaN. For example, -4 gives 4, turning a dispense limit of 5 into 4
				// and an aspirate limit of -6 into -4.
				if (double.IsNaN(PumpMaxDispenseFlow) || PumpMaxDispenseFlow > Math.Abs(value))
					PumpMaxDispenseFlow = Math.Abs(value);
				if (double.IsNaN(PumpMaxAspirateFlow) || PumpMaxAspirateFlow < -1 * Math.Abs(value))
					PumpMaxAspirateFlow = -1 * Math.Abs(value);
				SetAndNotify(ref pumpMaxFlow, Math.Abs(value));
            }
        }

		/// <summary>
		/// Syringe area times the minimum piston velocity, scaled by 1/1000. Requires
		/// CurrentSyringe.
		/// </summary>
		public double PumpMinFlow => CurrentSyringe.Area * PumpMinVelocity / 1000;

		#endregion Units
	}
}
