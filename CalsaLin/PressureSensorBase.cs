/*
 * Abstract base for a pressure sensor that turns incoming raw readings into a tared pressure with
 * running extremes, an over-pressure flag and a sampled history log. Readings enter through
 * RawPressure, which forwards values within plus or minus 10,000,000 to Pressure. Pressure
 * discards the first value it receives; after that it stores each value, updates the extremes
 * relative to the tare and compares the untared value to SystemMaxPressure. Display properties
 * convert base-unit values to the selected units and are refreshed by notifications raised from
 * setters and from UnitsChanged. The tare command copies the raw reading into Tare and resets the
 * extremes, and AddLog feeds only Pressure values into the history.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GeneralServices;


namespace CalsaLin;

public abstract class PressureSensorBase : DeviceBase
{
    #region Fields
    private readonly ObservableCollection<AlertedProperty> _alertableProperties;
    private DataLog _historicPressures;
    private decimal _recipeWaitTime;
    private double _recipeTolerance;
    private bool _isWithinTolerance;
    private bool _isRecipeToWait;
    /// <summary>
    /// Cleared by the first assignment to Pressure, which is otherwise discarded, so _pressure
    /// stays 0 until the second reading.
    /// </summary>
    private bool firstUpdate = true;
    private double _pressure = 0, _rawpressure = 0;
    protected double _setRecipePressure = 100;
    private double maxPressure = 0;
    /// <summary>
    /// Min starts at positive infinity so the first accepted reading becomes the minimum; max
    /// starts at 0, so all-negative readings leave MaxPressure at 0.
    /// </summary>
    private double minPressure = double.PositiveInfinity;
    private double systemMaxPressure=38500;
    private bool systemOverPressure = false;
    protected double calibrationOffset = double.NaN;
    protected double calibrationSlope = double.NaN;
    private double tare=0;
    #endregion
    #region Public Properties
    public bool IsVirtual { get; protected set; } = false;
    #endregion

    #region Constructor
    protected PressureSensorBase() : base()
    {
        DeviceType = HardwareDeviceType.Pressure.Description();
        // Built once from the numeric alert attributes on this instance, such as the one on
        // DisplayPressure; AlertableProperties falls back to the base list only while this is
        // null.
        _alertableProperties = new ObservableCollection<AlertedProperty>(this.GetNumericAlertableProperties());
        HistoricPressures = new DataLog(DataLogDesiredPointCount, Units.Type.Pressure);
    }
    #endregion
    
    #region Public Properties
    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Pressure;
    public override ObservableCollection<AlertedProperty> AlertableProperties => _alertableProperties?? base.AlertableProperties;

    public override int DataLogDesiredPointCount
    {
        get => base.DataLogDesiredPointCount;
        set
        {
            base.DataLogDesiredPointCount = value;
            // Keeps the history log's target point count in step with the base setting.
            HistoricPressures.TargetPoints = base.DataLogDesiredPointCount;
        }
    }

    public DataLog HistoricPressures
    {
        get => _historicPressures;
        set => SetAndNotify(ref _historicPressures, value);
    }
    /// <summary>
    /// Pressure measured by the pressure sensor.
    /// </summary>
    
    public double Pressure
    {
        // The setter receives untared values and the getter subtracts the tare. For example, a
        // reading of 1200 with a tare of 200 reads back as 1000, and 1000 is what the extremes are
        // compared against.
        get => _pressure - Tare;
        set
        {
            if (firstUpdate)
            {
                firstUpdate = false; 
            }
            else
            {
                SetAndNotify(ref _pressure, value, ignoreEquals: true);
                // DisplayPressure is derived from _pressure, so its change is raised by hand.
                OnPropertyChanged(nameof(DisplayPressure));
                MaxPressure = Math.Max((value - Tare), MaxPressure);
                MinPressure = Math.Min((value - Tare), MinPressure);
                // The over-pressure test uses the untared value, so taring does not shift the
                // limit; the flag clears as soon as a reading is at or below SystemMaxPressure.
                if (value > SystemMaxPressure)
                    SystemOverPressure = true;
                else
                {
                    SystemOverPressure = false;
                }
            }
        }
    }
	/// <summary>
	/// Pressure measured by the pressure sensor.
	/// </summary>
	
	public double RawPressure
	{
		get => _rawpressure;
		set
		{
			_rawpressure = value;
			// A value such as 20,000,000 is kept and announced as RawPressure but never reaches
			// Pressure, so Pressure, the extremes and the over-pressure flag hold their last
			// accepted values.
			if (_rawpressure > 10000000 || _rawpressure < -10000000)
			{
				OnPropertyChanged(nameof(RawPressure));
			}
			else
			Pressure = value;
		}
	}
    /// <summary>
    /// PSI setting this recures Pressure setting the value according to the offset
    /// </summary>
    
    public double Tare
    {
        get
        {
            return tare;
        }
        set
        {
            // Only Tare and DisplayTare are announced; the Pressure getter reflects the new tare
            // at once, but its notification waits for the next reading.
            SetAndNotify(ref tare, value);
            OnPropertyChanged(nameof(DisplayTare));
        }
    }

    public double RecipePressureSetPoint
    {
        get => _setRecipePressure;
        set
        {
            SetAndNotify(ref _setRecipePressure, value);
            OnPropertyChanged(nameof(DisplayPressureSetPoint));
        }
    }

    public decimal DisplayPressureSetPoint
	{
		get
		{
			// Converted from base units and rounded to 8 significant digits; the setter converts
			// back to base units before storing.
			return (decimal)(HALib.RoundToSignificantDigits(RecipePressureSetPoint.PressureConversionFromBase(), 8));
		}
		set { RecipePressureSetPoint = ((double)value).PressureConversionToBase(); }
	}

	/// <summary>
	/// The band is the setpoint plus or minus the tolerance in display units; a setpoint of 100
	/// with a tolerance of 5 gives 105 and 95.
	/// </summary>
	public decimal DisplayTolerancePositive { get => DisplayPressureSetPoint + (decimal)(DisplayRecipeTolerance); }
    public decimal DisplayToleranceNegative { get => DisplayPressureSetPoint - (decimal)DisplayRecipeTolerance; }
    public decimal RecipeWaitTime
    { 
        get => _recipeWaitTime;
        set => SetAndNotify(ref _recipeWaitTime, value);
    }
    public double RecipeTolerance
    {
        get => _recipeTolerance;
        set => SetAndNotify(ref _recipeTolerance, value);
    }
    public double DisplayRecipeTolerance
    {
        get
        {
            return HALib.RoundToSignificantDigits(RecipeTolerance.PressureConversionFromBase(), 8);
        }
        // Setting the tolerance refreshes both band edges and the setpoint through
        // UpdateDisplayValues.
        set { RecipeTolerance = ((double)value).PressureConversionToBase(); UpdateDisplayValues(); }
    }

    public bool IsWithinTolerance
    {
        get => _isWithinTolerance;
        set => SetAndNotify(ref _isWithinTolerance, value);
    }
    public bool IsRecipeToWait
    {
        get => _isRecipeToWait;
        set => SetAndNotify(ref _isRecipeToWait, value);
    }

    private void UpdateDisplayValues()
    {
        OnPropertyChanged(nameof(DisplayTolerancePositive));
        OnPropertyChanged(nameof(DisplayPressureSetPoint));
        OnPropertyChanged(nameof(DisplayToleranceNegative));
    }

	public double DisplayTare 
	{ 
		get 
		{
			return Tare.PressureConversionFromBase();
		} 
	}
    public double MaxPressure { get => maxPressure;
        set
        {
            SetAndNotify(ref maxPressure, value);
            OnPropertyChanged(nameof(DisplayMaxPressure));
        }
    }
    public double MinPressure { get => minPressure; 
        set
        {
            SetAndNotify(ref minPressure, value);
            OnPropertyChanged(nameof(DisplayMinPressure));
        }
    }
    public double DisplayMaxPressure { get => MaxPressure.PressureConversionFromBase(); }
    public double DisplayMinPressure { get => MinPressure.PressureConversionFromBase(); }

    public double SystemMaxPressure { get => systemMaxPressure; 
        set => SetAndNotify(ref systemMaxPressure, value); 
    }

    public bool SystemOverPressure { get => systemOverPressure; 
        set => SetAndNotify(ref systemOverPressure, value); }
    /// <summary>
    /// Both flags default to false; subclasses override them.
    /// </summary>
    public virtual bool NeedsCalibration => false;
    public virtual bool UsesLabjack => false;

    /// <summary>
    /// The display values derived from base units are re-announced before the base handler runs.
    /// </summary>
    protected override void UnitsChanged(object sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(DisplayPressure));
        OnPropertyChanged(nameof(DisplayMinPressure));
        OnPropertyChanged(nameof(DisplayMaxPressure));
        OnPropertyChanged(nameof(DisplayTare));
        OnPropertyChanged(nameof(DisplayCalibrationSlope));
        base.UnitsChanged(sender, e);
    }

    /// <summary>
    /// The alert attribute ties DisplayPressure to Pressure; the empty setter makes it effectively
    /// read-only.
    /// </summary>
    [NumericAlertProperty(nameof(Pressure))]
    public double DisplayPressure
    {
        get => ((double)Pressure).PressureConversionFromBase();
        set { }
    }

    /// <summary>
    /// Both getters return NaN unless a subclass writes the protected fields, and the empty setters
    /// discard values, so the DisplayCalibrationSlope setter does nothing unless CalibrationSlope
    /// is overridden.
    /// </summary>
    public virtual double CalibrationOffset { get => calibrationOffset; set { } }

    public virtual double CalibrationSlope { get => calibrationSlope; set { } }


    public double DisplayCalibrationSlope
    {
        get => ((double)CalibrationSlope).VoltsPerPressureConversionFromBase();
        set { CalibrationSlope = ((double)value).VoltsPerPressureConversionToBase(); }
    }
    public override string DisplayUnits => Units.PressureUnitsSelected;


    /// <summary>
    /// Temperature, PressureVoltage and VoltageRange are placeholders that return NaN or null;
    /// their setters ignore the value or only write an audit notice.
    /// </summary>
    public virtual double Temperature { get => double.NaN; set { } }



	#endregion
	public virtual double PressureVoltage { get => double.NaN; set { } }

	public virtual string VoltageRange
    {
        get
        {
            return null;
        }
        set
        {
            AuditLogger.Notice("Trying to set VoltageRange to " + value, category: "GENERAL");
        }
    }
    #region ICommands
    #region TareCommand

    /// <summary>
    /// Tare the pressure. Sets the tare to the current pressure.
    /// </summary>
    [Loggable(Message = "PressureSensorBase : Tare pressure sensor", Severity = LoggingSeverity.Verbose)]
    public ICommand TareCommand
    {
        get
        {
            _tareCommand ??= new RelayCommand(param => DoTare(), nameof(TareCommand));
            return _tareCommand;
        }
    }
    /// <summary>
    /// The tare is taken from RawPressure, the latest untared input, which can include an
    /// out-of-range value that never reached Pressure.
    /// </summary>
    void DoTare()
    {
            Tare = RawPressure;           
            // The extremes are reset through the fields rather than the properties, so
            // MaxPressure, MinPressure and their display values raise no change notification here.
            maxPressure = 0;
            minPressure = double.PositiveInfinity;

    }
    #endregion
    private ICommand _tareCommand;
    #endregion
    #region IDeviceBase Methods

  

    /// <summary>
    /// Replaces the base list rather than extending it, while GetLogMeasurement still falls back to
    /// the base for keys other than these three.
    /// </summary>
    public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
    {
        return new Dictionary<string, (bool, Units.Type, string, bool)>()
        {
            {nameof(Pressure),(true, Units.Type.Pressure,null, true) },
            {nameof(RawPressure),(true, Units.Type.Pressure,null, true) },
            {nameof(Tare),(true, Units.Type.Pressure,null, false) },
        };
    }

    public override double GetLogMeasurement(string key)
    {
        return key switch
        {
            nameof(Pressure) => Pressure,
            nameof(RawPressure) => RawPressure,
            nameof(Tare) => Tare,
            //Default
            _ => base.GetLogMeasurement(key),
        };
    }
    /// <summary>
    /// Only Pressure values are appended to the history; every other property is ignored and the
    /// base AddLog is not called.
    /// </summary>
    public override void AddLog(string property, double value)
    {
        if(property == nameof(Pressure))
        {
			HistoricPressures.Add(value);
		}
    }
    /// <summary>
    /// The base history is cleared first, then the pressure log is reset.
    /// </summary>
    public override void ClearHistoricValues()
    {
        base.ClearHistoricValues();
        HistoricPressures.Reset();
    }
    #endregion

    public virtual Dictionary<string, string> VoltageRanges
    {
        // Each read returns a new empty dictionary; the setter only writes an audit notice.
        get => new Dictionary<string, string>();
        set
        {
            AuditLogger.Notice($"Trying to set {nameof(VoltageRanges)} to {value}", category: "GENERAL");
        }
    }
}
