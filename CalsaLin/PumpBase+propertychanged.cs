using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using GeneralServices;
using System.Collections.Generic;
using System.Linq;

namespace CalsaLin
{
	public abstract partial class PumpBase
	{
		#region IPump Info for the pump that doesn't involve setting or getting variables

		public double DispenseVolume { get; set; } = double.NaN;

        /// <summary>
        ///   The flow rate of the pump.
        /// </summary>
        protected double _flow = 0;

		private double pumpMaxAspirateFlow = double.NaN;
		private double pumpMaxDispenseFlow = double.NaN;
		private double pumpMaxFlow = double.NaN;

		#endregion IPump Info for the pump that doesn't involve setting or getting variables

		#region constructors

		private readonly ObservableCollection<GeneralServices.AlertedProperty> _alertableProperties;

		/// <summary>
		/// The history logs are created before anything can add to them. LocalMaxPressureStpt
		/// starts equal to SystemMaxPressure, so it does not tighten the limit until it is
		/// configured.
		/// </summary>
		protected PumpBase()
		{
			DeviceType = EnumHelper.Description(HardwareDeviceType.Pump);
			_alertableProperties = new ObservableCollection<GeneralServices.AlertedProperty>(this.GetNumericAlertableProperties());
			HistoricFlows = new DataLog(DataLogDesiredPointCount, Units.Type.FlowVolumetric);
			HistoricFlowSetpoints = new DataLog(DataLogDesiredPointCount, Units.Type.FlowVolumetric);
			HistoricPressureSetpoints = new DataLog(DataLogDesiredPointCount, Units.Type.Pressure);
			Units.BaseUnitsChanged += Units_BaseUnitsChanged;

			LocalMaxPressureStpt = SystemMaxPressure;
		}

        #endregion constructors

        #region properties

		public override ObservableCollection<GeneralServices.AlertedProperty> AlertableProperties => _alertableProperties ?? base.AlertableProperties;

        /// <summary>
        /// the Syringe object that represents the currently installed syringe
        /// </summary>
        private Syringe currentSyringe;

		/// <summary>
		///   Gets or sets the current syringe.
		/// </summary>
		/// <value>
		///   The current syringe.
		/// </value>
		public Syringe CurrentSyringe
		{
			get => currentSyringe;
			set
			{
				// Assigning the same syringe again neither re-sends it to the hardware nor changes
				// CanOperate.
				if (currentSyringe == value)
					return;

				if (currentSyringe != null)
					currentSyringe.PropertyChanged -= SyringeChanged;
				SetAndNotify(ref currentSyringe, value);

				// A null syringe leaves CanOperate as it was. A non-null one is pushed to the pump
				// before operation is allowed.
				if (value == null)
					return;
				value.PropertyChanged += SyringeChanged;
				foreach (var name in SyringeSaveableNames)
					OnPropertyChanged(name);
				UpdateSyringe();

				CanOperate = true;
			}
		}

		private KeyValuePair<int, string>? selectedSyringe;

		/// <summary>
		///   Gets or sets the selected syringe.
		/// </summary>
		public KeyValuePair<int, string>? SelectedSyringe
		{
			get => selectedSyringe;
			set
			{
				SetAndNotify(ref selectedSyringe, value);
			}
		}

        /// <summary>
        ///   Represents the proposed new pump volume
        /// </summary>
        /// <value>
        ///   The new volume.
        /// </value>
        protected double newVolume = 0;

		/// <summary>
		///   Gets or sets the unitful new volume.
		///   Represents the unitful amount by value of the pump
		/// </summary>
		/// <value>
		///   The unitful new volume.
		/// </value>
		protected double NewVolume
		{
			get => newVolume;
			set
			{
				// Clamped to the syringe's capacity and requires CurrentSyringe. For example,
				// MaxVolume 10 turns 12 into 10 and -1 into 0.
				value = Math.Max(0, Math.Min(CurrentSyringe.MaxVolume, value));
				SetAndNotify(ref newVolume, value);
				OnPropertyChanged("HasVolume");
			}
		}

		private int? pressureSensorDeviceId = null;

		/// <summary>
		///   the DeviceId of the associated pressure sensor
		/// </summary>
		public int? PressureSensorDeviceId
		{
			get => pressureSensorDeviceId;
			set => SetAndNotify(ref pressureSensorDeviceId, value);
		}

		/// <summary>
		///   the pressure sensor object that is attached to this pump (or null if there is no pressure sensor attached)
		/// </summary>
		private IPressureSensor pressureSensor;

		/// <summary>
		///   Gets or sets the pressure sensor.
		/// </summary>
		/// <value>
		///   The pressure sensor.
		/// </value>
		[ConfigurableProperty]
		public IPressureSensor PressureSensor
		{
			get
			{
				return pressureSensor;
			}
			set
			{
				//remove property changed if we've got an old one
				if (pressureSensor != null)
				{
					pressureSensor.PropertyChanged -= PressureSensorUpdated;
				}

				//if value is null, we're removing a pressure sensor
				if (value == null)
				{
					// Removing the sensor also disables pressure control and drops the PID and the
					// stored sensor id.
					HasPressureSensor = false;
					SetAndNotify(ref pressureSensor, value);
					AuditLogger.Info("Removed Pressure Sensor?", "GENERAL");
					IsPressureControl = false;
					PID = null;
					PressureSensorDeviceId = null;
					OnPropertyChanged("PressureSensor");
				}
				else
				{
					// Attaching a sensor turns pressure control on. The PID band is set before
					// updates are subscribed.
					HasPressureSensor = true;
					IsPressureControl = true;
					SetAndNotify(ref pressureSensor, value);
					PressureSensorDeviceId = pressureSensor.DeviceId;
					AuditLogger.Info("Assigned " + pressureSensor.Nickname + " to " + Nickname, "GENERAL");

					SetPIDOutputLimits();

					pressureSensor.PropertyChanged += PressureSensorUpdated;
				}
			}
		}

		/// <summary>
		///   Gets or sets the set volume remaining in the a set volume set-up in litres
		/// </summary>
		/// <value>
		///   The set volume remaining.
		/// </value>
		private double? setVolumeRemaining = 0;

		public double? SetVolumeRemaining
		{
			get => setVolumeRemaining;
			set
			{
				SetAndNotify(ref setVolumeRemaining, value);
				UpdateDisplayValues();
			}
		}

		/// <summary>
		///   Gets or sets the set volume set in litres
		/// </summary>
		/// <value>
		///   The set volume.
		/// </value>
		private double? setVolume = null;

		public double? SetVolume
		{
			get => setVolume;
			set
			{
				// A new target resets the remaining volume. Setting the same value again keeps the
				// progress.
				if (setVolume != value)
				{
					SetVolumeRemaining = value;
				}

				SetAndNotify(ref setVolume, value);
				UpdateDisplayValues();
			}
		}

		/// <summary>
		///   the volume dispensed by the pump in mL
		/// </summary>
		private double volumeDispensed = 0;

		/// <summary>
		///   A way to track how much has been dispensed by the pump (as read directly from the pump)
		/// </summary>
		public double VolumeDispensed
		{
			get => volumeDispensed;
			set
			{
				SetAndNotify(ref volumeDispensed, value);
				UpdateDisplayValues();
			}
		}

		/// <summary>
		///   Gets a value indicating whether this pump has a volume available
		/// </summary>
		/// <value>
		///   <c>true</c> if [has volume]; otherwise, <c>false</c>.
		/// </value>
		public bool HasVolume => Math.Abs(NewVolume) > double.Epsilon;
        /// <summary>
        /// True if the displayed volume is nonzero
        /// </summary>
        public bool HasDispenseTarget => DisplaySetVolume.HasValue && Math.Abs(DisplaySetVolume.Value) > double.Epsilon;

        #endregion properties

        /// <summary>
        /// Listen to DeviceBase property changed event messages and do work if necessary
        /// </summary>
        protected override void UnitsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// We're assuming that the only time this event handler is called is a units changed event
			OnPropertyChanged("DisplayFlow");
			OnPropertyChanged("DisplayFlowSetPoint");
			OnPropertyChanged("DisplayPIDFlow");
			OnPropertyChanged("DisplayPressure");
			OnPropertyChanged("DisplayInternalPressure");
			OnPropertyChanged("DisplayPressureSetPoint");
			OnPropertyChanged("DisplaySetVolume");
			OnPropertyChanged("DisplayVolumeDispensed");
			OnPropertyChanged("DisplayFinalPressureSetPoint");
			OnPropertyChanged("DisplayPressureSPRampRate");
			OnPropertyChanged("DisplayPumpMaxAspirateFlow");
			OnPropertyChanged("DisplayPumpMaxDispenseFlow");
			OnPropertyChanged("NewDisplayVolume");
			OnPropertyChanged("DisplaySetVolumeRemaining");
			OnPropertyChanged(nameof(DisplaySetpoint));
			OnPropertyChanged(nameof(DisplayTolerancePositive));
			OnPropertyChanged(nameof(DisplayToleranceNegative));
			// Complete it by calling the base class.
			base.UnitsChanged(sender, e);
		}
		
		public override void ConfigureProperties(Dictionary<string, string> propertyValues)
		{
			// Values that fail to parse are ignored. The base class processes the dictionary after
			// this loop.
			if (propertyValues == null) return;
			foreach(var kvp in propertyValues)
			{
				if (kvp.Key == "PumpMaxAspirateFlow")
				{
					if (double.TryParse(kvp.Value, out double v))
						PumpMaxAspirateFlow = v;
				}
				else if (kvp.Key == "PumpMaxDispenseFlow")
				{
					if (double.TryParse(kvp.Value, out double v))
						PumpMaxDispenseFlow = v;
				}
				else if (kvp.Key == "LocalMaxPressureStpt")
				{
					if (double.TryParse(kvp.Value, out double v))
						LocalMaxPressureStpt = v;
				}
				else if (kvp.Key == "PressureSensorDeviceId")
				{
					if (kvp.Value != null && int.TryParse(kvp.Value, out int v))
					{
						// No request is raised when the sensor is already assigned.
						if (PressureSensorDeviceId == v)
						{
							continue;
						}
						// The sensor and PID are resolved by listeners of these events, not here.
						RequestPressureSensor?.Invoke(this, new DeviceRequestEventArgs() { DeviceId = v });
					}
				}
				else if (kvp.Key == "PidId")
				{
					// An empty value clears the PID link.
					if (kvp.Value == null || kvp.Value == "")
					{
						PidId = null;
					}
					else if (int.TryParse(kvp.Value, out int v))
					{
						InvokeRequestPID(v);
					}
				}
				else if (kvp.Key == "PumpLoopWait")
				{
					if (int.TryParse(kvp.Value, out int v))
						PumpLoopWait = v;
				}
				else if (kvp.Key == "HistoryPoints")
				{
					if (int.TryParse(kvp.Value, out int v))
						HistoryPoints = v;
				}
				else if (kvp.Key == "SyringeModelType")
				{
					if (kvp.Value != null)
					{
						// Syringe settings are ignored when no syringe is installed.
						if (CurrentSyringe != null)
							CurrentSyringe.SyringeModelType = kvp.Value;
					}
				}
				else if (kvp.Key == "InnerDiameter")
				{
					if (kvp.Value != null && double.TryParse(kvp.Value, out double v))
					{
						if (CurrentSyringe != null)
							CurrentSyringe.InnerDiameter = v;
					}
				}
				else if (kvp.Key == "PistonStroke")
				{
					if (kvp.Value != null && double.TryParse(kvp.Value, out double v))
					{
						if (CurrentSyringe != null)
							CurrentSyringe.PistonStroke = v;
					}
				}
				else if (kvp.Key == "MaxVolume")
				{
					if (kvp.Value != null && double.TryParse(kvp.Value, out double v))
					{
						if (CurrentSyringe != null)
							CurrentSyringe.MaxVolume = v;
					}
				}
			}
			base.ConfigureProperties(propertyValues);
		}
		/// <summary>
		/// The syringe's values that GetSaveableValue saves; the pump raises them when its syringe
		/// is set or one of them changes.
		/// </summary>
		private static readonly string[] SyringeSaveableNames = ["InnerDiameter", "PistonStroke", "SyringeModelType", "MaxVolume"];

		public override string GetSaveableValue(string propertyName)
		{
			// "N/A" is written when no syringe is installed. It fails to parse in
			// ConfigureProperties and is therefore skipped on load.
			return propertyName switch
			{
				"PumpMaxAspirateFlow" => PumpMaxAspirateFlow.ToString(),
				"PumpMaxDispenseFlow" => PumpMaxDispenseFlow.ToString(),
				"PressureSensorDeviceId" => PressureSensorDeviceId.ToString(),
				"InnerDiameter" => CurrentSyringe?.InnerDiameter.ToString() ?? "N/A",
				"PistonStroke" => CurrentSyringe?.PistonStroke.ToString() ?? "N/A",
				"SyringeModelType" => CurrentSyringe?.SyringeModelType,
				"MaxVolume" => CurrentSyringe?.MaxVolume.ToString() ?? "N/A",
				"LocalMaxPressureStpt" => LocalMaxPressureStpt.ToString(),
				"PidId" => PidId.ToString(),
				"PumpLoopWait" => PumpLoopWait.ToString(),
				"HistoryPoints" => HistoryPoints.ToString(),
				_ => base.GetSaveableValue(propertyName),
			};
		}

		public override Units.Type GetPropertyUnits(string propertyName)
		{
			return propertyName switch
			{
				"PumpMaxAspirateFlow" => Units.Type.FlowVolumetric,
				"PumpMaxDispenseFlow" => Units.Type.FlowVolumetric,
				"PressureSensorDeviceId" => Units.Type.None,
				"PidId" => Units.Type.None,
				"PumpLoopWait" => Units.Type.None,
				"HistoryPoints" => Units.Type.None,
				"LocalMaxPressureStpt" => Units.Type.Pressure,
				"InnerDiameter" => Units.Type.Length,
				"PistonStroke" => Units.Type.Length,
				"SyringeModelType" => Units.Type.None,
				"MaxVolume" => Units.Type.Volume,
				_ => base.GetPropertyUnits(propertyName),
			};
		}

		#region IDeviceBase

		public override void CheckAlerts()
		{
			// Syringe-valued properties are compared by DisplayVolume. Other non-double values
			// become NaN and are skipped.
			if (DeviceAlerts is null || !DeviceAlerts.Any()) return;
			foreach(var alert in DeviceAlerts.OfType<ISystemAlert<double>>())
			{
				var val = alert.CompareProperty.Property.GetValue(this);
				var dblVal = val is Syringe s ? (double)s.DisplayVolume : (val as double?) ?? double.NaN; // Accepts either double or Syringe
				if (double.IsNaN(dblVal)) continue;
				if (alert.AlertCondition(dblVal)) OnAlertRaised(new RaisedAlertEventArgs(alert));
			}
		}

		#endregion IDeviceBase
	}
}
