using System;
using GeneralServices;
using System.Windows;
using System.Linq;
using System.Windows.Threading;

namespace CalsaLin
{
	public abstract partial class PumpBase
	{
		#region pressure pressure

		private double pressure;

		public virtual bool HasPressureSensor
		{
			get => hasPressureSensor;
			protected set
			{
				SetAndNotify(ref hasPressureSensor, value);
				OnPropertyChanged(nameof(CanPID));
			}
		}
		/// <summary>
		/// PID control is possible with an external sensor or with the pump's internal controller.
		/// </summary>
		public bool CanPID => HasPressureSensor || UseInternalPID;
		public bool CanInternalPID => GetInternalPressureSensor() != null;
		bool hasPressureSensor = false;

		private double lastPressureUpdateTime = 0;

		/// <summary>
		///   Gets the pressure sensor built into the pump, or null if there is none.
		/// </summary>
		public virtual IPressureSensor GetInternalPressureSensor()
		{
			return null;
		}

		private void PressureSensorUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// The hard stop is checked on every sensor update rather than in the pump loop, so it
			// does not wait for the loop timing. It fires only while dispensing.
			if (e.PropertyName == "Pressure" && sender is IPressureSensor sensor)
			{
				Pressure = sensor.Pressure;

				/* * Moved this pressure limit check into here so we don't have to rely on the stop-watch mechanism * */
				if (Pressure > SystemMaxPressure && Flow > 0)
				{
					Stop();
				}
			}
		}

		/// <summary>
		///   Rounds a value to three decimals.
		/// </summary>
		protected static Func<double, double> R3 => HALib.RoundToThreeDecimals;

		/// <summary>
		///   Gets or sets the pressure.
		/// </summary>
		/// <value>
		///   The pressure.
		/// </value>
		public double Pressure
		{
			get => pressure;
			set
			{
				SetAndNotify(ref pressure, value);
				OnPropertyChanged("DisplayPressure"); // ties the view elements for VM.Pressure to VM.DisplayPressure

				// Each reading feeds the moving average. The timestamp drives the pump loop's 1 s
				// staleness check.
				MakeAveragePressureArray(value);
				lastPressureUpdateTime = HALib.UnixTime();
			}
		}

		/// <summary>
		///   Gets the internal pressure. The raw pressure value read direct from the pump.
		/// </summary>
		/// <value>
		///   The internal pressure.
		/// </value>
		private double internalPressure = 0;
		public double InternalPressure
		{
			get => internalPressure;
			set
			{
				SetAndNotify(ref internalPressure, value);
				OnPropertyChanged("DisplayInternalPressure");
			}
		}

		public double[] HistoryPoints_lastN = new double[200];
		int historyPoints = 200;
		double historyPoints_avg = 0;
		int historyPoints_head = 0;
		int historyPoints_total = 0;

		public double HistoryPoints_Average()
		{
			return historyPoints_avg;
		}
		private void MakeAveragePressureArray(double value)
		{
			// The running sum is rebuilt from the average times the count. When the buffer is
			// full, the slot at the head holds the oldest value and is dropped. For example, count
			// 200 and average 10 give a sum of 2000. Dropping 8 and adding 12 gives 2004 / 200 =
			// 10.02.
			double sum = historyPoints_total * historyPoints_avg;
			if (historyPoints_total == historyPoints)
			{
				//buffer is full, let's subtract the last value being removed and decrement the total
				sum -= HistoryPoints_lastN[historyPoints_head];
				historyPoints_total--;
			}

			//move the head forward
			historyPoints_head = (historyPoints_head + 1) % HistoryPoints;
			//calculate where we're going to add the new value into the array
			int prev = (HistoryPoints + historyPoints_head - 1) % HistoryPoints;
			HistoryPoints_lastN[prev] = value;
			double addedsum = sum + value;
			historyPoints_total++;
			historyPoints_avg = addedsum / historyPoints_total;
		}


		public int HistoryPoints
		{
			get => historyPoints;
			set
			{
				if (value > historyPoints)
				{
					HistoryPoints_lastN = new double[value];
					SetAndNotify(ref historyPoints, value);
				}
				else
				{
					SetAndNotify(ref historyPoints, value);
					HistoryPoints_lastN = new double[value];
				}
				historyPoints_head = 0;
				historyPoints_total = 0;
				historyPoints_avg = 0;
			}
		}

		/// <summary>
		///   the pressure requested by the pressure setpoint
		/// </summary>
		protected double _setPressure = 100;

		private double _localMaxPressureStpt;
		public double LocalMaxPressureStpt
		{
			get => _localMaxPressureStpt;
			set
			{
				SetAndNotify(ref _localMaxPressureStpt, value);
			}
		}

		public decimal DisplayLocalMaxPressure
		{
			// Shown in the user's pressure unit at 8 significant digits.
			get => (decimal)HALib.RoundToSignificantDigits(Units.PressureConversionFromBase(LocalMaxPressureStpt), 8);
			set
			{
				LocalMaxPressureStpt = Units.PressureConversionToBase((double)value);
			}
		}

		#region lowlevel pressure management

		/// <summary>
		///   Gets a value indicating whether this pump has a pressure sensor of its own
		/// </summary>
		public virtual bool HasInternalPressure => GetInternalPressureSensor() != null;

		/// <summary>
		///   Gets or sets a value indicating whether this instance pressure will be controlled internally or using the pressure
		///   sensor
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance use internal pid; otherwise, <c>false</c>.
		/// </value>
		public virtual bool UseInternalPID { get => false; set { return; } }

		public bool NotUseInternalPID => !UseInternalPID;

		public virtual bool SetPressureWithInternalPID(double set_pressure)
		{
			return false;
		}

		#endregion lowlevel pressure management

		#region PID

		/// <summary>
		///   Represents the current PID
		/// </summary>
		/// <value>
		///   The PID output.
		/// </value>
		private IPid pID;

		public IPid PID
		{
			get => pID;
			set
			{
				// Moves the change subscription from the old controller to the new one, so only
				// the current PID raises PIDChanged.
				if (pID != null)
				{
					PID.PropertyChanged -= PIDChanged;
				}

				SetAndNotify(ref pID, value);
				if (pID != null)
				{
					PID.PropertyChanged += PIDChanged;
				}

				// PidId follows the controller's DeviceId whenever the controller has one.
				if (PID?.DeviceId is not null)
					PidId = PID.DeviceId;
			}
		}

		/// <summary>
		///   Event Handler that is called when the {PID} PID changes
		/// </summary>
		/// <param name="sender">The sender. Expected to be our PID</param>
		/// <param name="e">Arguments of the event.</param>
		protected void PIDChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged("PID");
			if (e.PropertyName == "DeviceId")
			{
				PidId = PID.DeviceId;
			}
		}

		private int? pidId = null;

		public int? PidId
		{
			get => pidId;
			protected set
			{
				SetAndNotify(ref pidId, value);
				// With a sensor attached, the output band is reloaded. SetPIDOutputLimits creates
				// a default controller when PidId or PID is missing.
				if (PressureSensor != null)
				{
					SetPIDOutputLimits();
				}
			}
		}

		private double _PIDFlow = double.NaN;

		/// <summary>
		///   The flow requested by the PID controller
		/// </summary>
		public double PIDFlow
		{
			get => _PIDFlow;
			protected set
			{
				SetAndNotify(ref _PIDFlow, value);
				OnPropertyChanged("DisplayPIDFlow");
			}
		}

		public event EventHandler<DeviceRequestEventArgs> RequestPressureSensor;

		public event EventHandler<DeviceRequestEventArgs> RequestPID;

		public void InvokeRequestPID(int? deviceId)
		{
			// A null id is sent as null event arguments.
			if (!deviceId.HasValue)
				RequestPID.Invoke(this, null);
			else
				RequestPID.Invoke(this, new DeviceRequestEventArgs() { DeviceId = deviceId.Value });
		}

		private void Units_BaseUnitsChanged(object sender, EventArgs e)
		{
			// Only a PidController exposes this display property. The notification is raised on
			// the UI thread.
			if (PID is not PidController pid)
				return;
			Application.Current.Dispatcher.Invoke(() =>
			{
				pid.OnPropertyChanged("PressureDisplayNoiseBand");
			});
		}

		/// <summary>
		///   The pump pid loop wait time (at the very least, monitor loop wait time)
		/// </summary>
		private int pIDLoopWait = 250;
		[ConfigurableProperty]
		public virtual int PumpLoopWait
		{
			get => pIDLoopWait;
			set
			{
				// Values below 50 are rejected. Notifying anyway makes a bound view fall back to
				// the stored value.
				if (value < 50)
				{
					AuditLogger.Warning("Cannot set Pump Loop time below 250ms", "PUMP");
					OnPropertyChanged("PumpLoopWait");
				}
				else
					SetAndNotify(ref pIDLoopWait, value);
			}
		}

		public void SetPIDOutputLimits()
		{
			if (!PidId.HasValue || PID == null)
			{
				// only load this once ...
				// either Id or PID (device) will trigger, but not both
				PID = new PidController(BrandName);
			}

			//Ensure that the PID output is just +/- Flowsetpoint
			PID.OutputMin = HALib.ClosestToZero(-1 * Math.Abs(FlowSetPoint), CalculateFlowLimit(FlowModes.Withdrawing));
			PID.OutputMax = HALib.ClosestToZero(Math.Abs(FlowSetPoint), CalculateFlowLimit(FlowModes.Dispensing));
		}

		public override int DataLogDesiredPointCount
		{
			get => base.DataLogDesiredPointCount;
			set
			{
				base.DataLogDesiredPointCount = value;
				// Keeps the pump's charts at the same point count as the base logs.
				HistoricFlowSetpoints.TargetPoints = DataLogDesiredPointCount;
				HistoricFlows.TargetPoints = DataLogDesiredPointCount;
				HistoricPressureSetpoints.TargetPoints = DataLogDesiredPointCount;
			}
		}
		DataLog _historicFlows;
		public DataLog HistoricFlows
		{
			get => _historicFlows;
			set => SetAndNotify(ref _historicFlows, value);
		}
		DataLog _historicFlowSetpoints;
		public DataLog HistoricFlowSetpoints
		{
			get => _historicFlowSetpoints;
			set => SetAndNotify(ref _historicFlowSetpoints, value);
		}

		DataLog _historicPressureSetpoints;
		public DataLog HistoricPressureSetpoints
		{
			get => _historicPressureSetpoints;
			set => SetAndNotify(ref _historicPressureSetpoints, value);
		}
		public override void ClearHistoricValues()
		{
			base.ClearHistoricValues();
			HistoricFlows.Reset();
			HistoricFlowSetpoints.Reset();
			HistoricPressureSetpoints.Reset();
		}

		public override void AddLog(string property, double value)
		{
			switch (property)
			{
				// These three properties go to the pump's own logs, and everything else goes to
				// the base class.
				case "Flow":
					HistoricFlows.Add(value);
					break;
				case "FlowSetPoint":
					HistoricFlowSetpoints.Add(value);
					break;
				case "PressureSetPoint":
					HistoricPressureSetpoints.Add(value);
					break;
				default:
					base.AddLog(property, value);
					break;
			}
		}
		public override System.Collections.Generic.Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
		{
			return new System.Collections.Generic.Dictionary<string, (bool enabled, Units.Type units, string subobject, bool setpoint)>()
			{
				 // The keys must match GetLogMeasurement, or the base lookup handles them.
				 ["Stopped"] = (false, Units.Type.None, null, false)
				,["Flow"] = (true, Units.Type.FlowVolumetric, null, true)
				,["FlowSetPoint"] = (true, Units.Type.FlowVolumetric, null, true)
				,["VolumeDispensed"] = (true, Units.Type.Volume, null, false)
				,["Volume"] = (true, Units.Type.Volume, nameof(CurrentSyringe), false)
				,["Pressure"] = (true, Units.Type.Pressure, nameof(PressureSensor), false)
				,["PressureSetPoint"] = (true, Units.Type.Pressure, null, true)
				,["PIDFlow"] = (true, Units.Type.FlowVolumetric, null, false)
				,["GainProportional"] = (true, Units.Type.None, nameof(PID), false)
				,["GainIntegral"] = (true, Units.Type.None, nameof(PID), false)
				,["GainDerivative"] = (true, Units.Type.None, nameof(PID), false)
				,["ProportionalTerm"] = (true, Units.Type.None, nameof(PID), false)
				,["IntegralTerm"] = (true, Units.Type.None, nameof(PID), false)
				,["DerivativeTerm"] = (true, Units.Type.None, nameof(PID), false)
				,["RampControl"] = (true, Units.Type.None, null, false)
				,["PressureSPRampRate"] = (true, Units.Type.None, null, false)
				,["FinalPressureSetPoint"] = (true, Units.Type.None, null, false)
				,["FlowMode"] = (true, Units.Type.None, null, false)
				,["PumpLoop"] = (true, Units.Type.None, null, false)
			};
		}
		public override double GetLogMeasurement(string key)
		{
			// Missing syringe, sensor or PID objects give NaN instead of throwing.
			return key switch
			{
				"Stopped" => Stopped ? 1 : 0,
				"Flow" => Flow,
				"FlowSetPoint" => FlowSetPoint,
				"VolumeDispensed" => VolumeDispensed,
				"Volume" => CurrentSyringe?.Volume ?? double.NaN,
				"Pressure" => PressureSensor?.Pressure ?? double.NaN,
				"PressureSetPoint" => PressureSetPoint,
				"PIDFlow" => PIDFlow,
				"GainProportional" => PID?.GainProportional ?? double.NaN,
				"GainIntegral" => PID?.GainIntegral ?? double.NaN,
				"GainDerivative" => PID?.GainDerivative ?? double.NaN,
				"ProportionalTerm" => PID?.ProportionalTerm ?? double.NaN,
				"IntegralTerm" => PID?.IntegralTerm ?? double.NaN,
				"DerivativeTerm" => PID?.DerivativeTerm ?? double.NaN,
				"RampControl" => RampControl ? 1 : 0,
				"PressureSPRampRate" => PressureSPRampRate,
				"FinalPressureSetPoint" => FinalPressureSetPoint,
				"FlowMode" => (int)FlowMode,
				"PumpLoop" => PumpLoop,
				_ => base.GetLogMeasurement(key),
			};
		}

		#endregion PID

		public double PressureSetPoint
		{
			get => _setPressure;
			set
			{
				// Clamped to the combined syringe, stall, local and system limit.
				if (value > CalculatePressureLimit())
				{
					value = CalculatePressureLimit();
					AuditLogger.Info($"Limited pressureSetPoint to {value}", "GENERAL");
				}

				SetAndNotify(ref _setPressure, value);
				OnPropertyChanged("DisplayPressureSetPoint");
			}
		}

		#endregion pressure pressure
	}
}
