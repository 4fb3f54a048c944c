/*
 * Base class for temperature controller devices. It holds the measured temperature, the set point,
 * PID gains, limits and the recipe tolerance, each in base units with a Display counterpart
 * converted through Units. Setting Temperature updates the min/max tracking and the
 * over-temperature flag, and set point writes above the local or system maximum are refused.
 * DoTemperatureRamp is meant to be called repeatedly: while RampControl and Running are both true,
 * it steps TemperatureSetPoint toward FinalTemperatureSetPoint and clears RampControl once it
 * arrives. The logging overrides map property names to values and feed two DataLogs, while Start,
 * Stop, Autotune, SetPID and SetCalibration are empty hooks that derived controllers override and
 * the commands invoke.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GeneralServices;
using static GeneralServices.NumericAlertPropertyExtensions;

namespace CalsaLin;

public abstract class TemperatureControllerBase : DeviceBase, ILoggedDeviceValue, ILoggedDeviceSetpoint
{
    /// <summary>
    /// Target that DoTemperatureRamp moves toward, in base units. Writes through
    /// DisplayFinalTemperatureSetPoint are clamped to the limits, but direct writes here are not.
    /// </summary>
    public double FinalTemperatureSetPoint { get; set; } = 0;
    /// <summary>
    /// Change per unit of HALib.UnixTime, in base units. A positive rate heats and a negative rate
    /// cools. A rate within double.Epsilon of zero leaves the set point where it is.
    /// </summary>
    public double TemperatureSPRampRate { get; set; } = 0;

    // TemperatureControllerBase is a sort of poorly named base class that
    // I've extended to include useful devices that measure temperature
    //  onboard some bigger other device, like the flow cell

    private readonly ObservableCollection<AlertedProperty>
        _alertableProperties;

    /// <summary>
    /// Last reading in base units. The setter turns readings below -200 into NaN.
    /// </summary>
    private double temperature = 0;
    private double _tempOffsetCalibration;
    private bool _hasExternalSensor; // Does this Temp Controller have an option for an external temperature sensor?
    private bool _useExternalSensor; // Enable external sensor for this Temp Controller
    private ITemperatureSensor? _externalSensor; // The external temperature sensor in use


    /// <summary>
    /// These gain fields are protected internal, so derived controllers can store gains read back
    /// from hardware without going through the setters that call SetPID.
    /// </summary>
    protected internal double gainProportional;
    protected internal double gainIntegral;
    protected internal double gainDerivative;
    private bool systemOverTemperature = false;
    private double temperatureSetPoint = 0;

    /// <summary>
    /// A ramp time of zero means no ramp is in progress, so a ramp can start from a setpoint of 0.
    /// </summary>
    private double lastTemperatureSP = 0;
    /// <summary>
    /// Zero means no ramp is running. Otherwise it holds the HALib.UnixTime of the last ramp step,
    /// and the next step's increment is measured from it.
    /// </summary>
    private double lastTemperatureSPTime = 0;

    /// <summary>
    /// The extremes start at opposite infinities, so the first finite reading becomes both the max
    /// and the min.
    /// </summary>
    private double maxTemperature = double.NegativeInfinity;
    private double minTemperature = double.PositiveInfinity;

    private bool running = false;
    private bool autotuning = false;

    /// <summary>
    /// The default equals the 250 cap that the SystemMaxTemperature setter enforces.
    /// </summary>
    private double systemMaxTemperature = 250;

    private string status = "Unknown";
    private bool _rampControl = false;

    protected TemperatureControllerBase()
    {
        DeviceType = EnumHelper.Description(HardwareDeviceType.TemperatureController);
        _alertableProperties = new ObservableCollection<AlertedProperty>(
            this.GetNumericAlertableProperties());

        HistoricTemperature = new DataLog(DataLogDesiredPointCount, Units.Type.Temperature);
        HistoricTemperatureSetPoints = new DataLog(DataLogDesiredPointCount, Units.Type.Temperature);
        // Seeds the local limit with the system limit, so a new controller starts at 250 rather
        // than NaN.
        LocalMaxTemperatureStpt = SystemMaxTemperature;
    }


    #region UnregisteredNotifiers

    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.TemperatureController;

    public override string DisplayUnits => Units.TemperatureDisplay;

    /// <summary>
    /// Goes through the ExternalSensor setter, so HasExternalSensor and UseExternalSensor are
    /// cleared as well.
    /// </summary>
    private void RemoveExternalSensor()
    {
        ExternalSensor = null;
    }

    /// <summary>
    /// The tolerance band and display set point are computed properties with no setters, so
    /// listeners must be told to re-read them after RecipeTolerance changes.
    /// </summary>
    private void UpdateDisplayValues()
    {
        OnPropertyChanged(nameof(DisplayTolerancePositive));
        OnPropertyChanged(nameof(DisplayTemperatureSetPoint));
        OnPropertyChanged(nameof(DisplayToleranceNegative));
    }

    #endregion

    #region cannedmethods


    public override void ClearHistoricValues()
    {
        base.ClearHistoricValues();
        // Empties both DataLogs along with whatever the base class clears.
        HistoricTemperature.Reset();
        HistoricTemperatureSetPoints.Reset();
    }


    /// <summary>
    /// Example: set point 20, rate 0.5, final 25. The first call records 20 and time t. A call at
    /// t+1 returns early. A call at t+3 sets min(25, 20 + 3 × 0.5) = 21.5, and later calls keep
    /// stepping until 25 is reached and RampControl turns off.
    /// </summary>
    public void DoTemperatureRamp()
    {
        // Turning the ramp off, or stopping, zeroes both values so the next ramp starts again from
        // the current set point.
        if (!RampControl || !Running)
        {
            lastTemperatureSP = 0;
            lastTemperatureSPTime = 0;
        }
        else if (lastTemperatureSPTime == 0)
        {
            // Starting ramp, initialize values
            lastTemperatureSP = TemperatureSetPoint;
            // This first call only records the start point and time. The set point first moves on
            // a later call.
            lastTemperatureSPTime = HALib.UnixTime();
        }
        else
        {
            double time = lastTemperatureSPTime;
            // An early return leaves lastTemperatureSPTime untouched, so the elapsed time keeps
            // growing until a step is taken.
            if (HALib.UnixTime() - time < 2)
            {
                // Only update the temperature SP every 2 seconds
                return;
            }

            lastTemperatureSPTime = HALib.UnixTime();
            // The step is elapsed seconds times the rate. Math.Min or Math.Max clamps it so it
            // never overshoots the final value.
            if (TemperatureSPRampRate > double.Epsilon)
            {
                // heating
                TemperatureSetPoint = lastTemperatureSP =
                    Math.Min(FinalTemperatureSetPoint,
                        lastTemperatureSP + (lastTemperatureSPTime - time) * TemperatureSPRampRate);
            }
            else if (TemperatureSPRampRate < -double.Epsilon)
            {
                // cooling
                TemperatureSetPoint = lastTemperatureSP =
                    Math.Max(FinalTemperatureSetPoint,
                        lastTemperatureSP + (lastTemperatureSPTime - time) * TemperatureSPRampRate);
            }

            // Exact equality works because the clamp returns FinalTemperatureSetPoint itself on
            // the last step. With a zero rate, the ramp stops only if the set point already equals
            // the final value.
            if (TemperatureSetPoint == FinalTemperatureSetPoint)
            {
                RampControl = false;
            }
        }
    }

    #endregion


    #region abstracts

    public virtual void Start()
    {
    }

    public virtual void Stop()
    {
    }

    public virtual void Autotune()
    {
    }

    #endregion


    #region notifiers

    /// <summary>
    /// Falls back to the base collection whenever the field is still null, for example if it is
    /// read before this constructor body has assigned it.
    /// </summary>
    public override ObservableCollection<AlertedProperty> AlertableProperties => _alertableProperties ?? base.AlertableProperties;

    public double Temperature
    {
        get => temperature;
        set
        {
            // Readings below -200 are treated as invalid and stored as NaN.
            if (value < -200.0) value = double.NaN;
            temperature = value;
            OnPropertyChanged(nameof(Temperature));
            OnPropertyChanged(nameof(DisplayTemperature));
            MaxTemperature = Math.Max(value, MaxTemperature);
            MinTemperature = Math.Min(value, MinTemperature);
            // The flag is raised strictly above the limit and cleared at or below it. A NaN
            // reading fails both tests and leaves the flag unchanged.
            if (value > SystemMaxTemperature)
            {
                SystemOverTemperature = true;
            }
            else if (SystemOverTemperature && value <= SystemMaxTemperature)
            {
                SystemOverTemperature = false;
            }
        }
    }

    /// <summary>
    /// Reads the count back from the base class, so both logs get whatever value the base actually
    /// stored.
    /// </summary>
    public override int DataLogDesiredPointCount
    {
        get => base.DataLogDesiredPointCount;
        set
        {
            base.DataLogDesiredPointCount = value;
            HistoricTemperature.TargetPoints = base.DataLogDesiredPointCount;
            HistoricTemperatureSetPoints.TargetPoints = base.DataLogDesiredPointCount;
        }
    }

    public bool SystemOverTemperature
    {
        get => systemOverTemperature;
        set => SetAndNotify(ref systemOverTemperature, value);
    }

    public virtual double TemperatureSetPoint
    {
        get => temperatureSetPoint;
        set
        {
            // If LocalMaxTemperatureStpt is NaN, its comparison is false and only the system limit
            // applies.
            if (value > LocalMaxTemperatureStpt || value > systemMaxTemperature)
            {
                // A rejected value is not stored. The notification makes bound views re-read
                // DisplayTemperatureSetPoint, which still returns the old set point.
                OnPropertyChanged(nameof(DisplayTemperatureSetPoint));
            }
            else
            {
                // The previous value is kept so the display notification fires only when the set
                // point really changed.
                double oldTemperatureSetPoint = temperatureSetPoint;
                SetAndNotify(ref temperatureSetPoint, value);
                if (value != oldTemperatureSetPoint)
                {
                    OnPropertyChanged(nameof(DisplayTemperatureSetPoint));
                }
            }
        }
    }

    // Temperature Controller-specific notifiers

    [NumericAlertProperty("Temperature")]
    public double DisplayTemperature =>
        Temperature > 3000 ? double.NaN : Units.TemperatureConversionFromBase(Temperature);

    /// <summary>
    /// The setter converts to base units and goes through TemperatureSetPoint, so display entries
    /// face the same limit check.
    /// </summary>
    [NumericAlertProperty("Temperature Set Point")]
    public double DisplayTemperatureSetPoint
    {
        get => Units.TemperatureConversionFromBase(TemperatureSetPoint);
        set => TemperatureSetPoint = Units.TemperatureConversionToBase(value);
    }

    public double MaxTemperature
    {
        get => maxTemperature;
        set
        {
            SetAndNotify(ref maxTemperature, value);
            OnPropertyChanged(nameof(DisplayMaxTemperature));
        }
    }

    public double MinTemperature
    {
        get => minTemperature;
        set
        {
            SetAndNotify(ref minTemperature, value);
            OnPropertyChanged(nameof(DisplayMinTemperature));
        }
    }

    [NumericAlertProperty("Max Temperature")]
    public double DisplayMaxTemperature => Units.TemperatureConversionFromBase(MaxTemperature);

    [NumericAlertProperty("Min Temperature")]
    public double DisplayMinTemperature => Units.TemperatureConversionFromBase(MinTemperature);

    public bool Running
    {
        get => running;
        set => SetAndNotify(ref running, value);
    }

    public bool Autotuning
    {
        get => autotuning;
        set => SetAndNotify(ref autotuning, value);
    }

    public double SystemMaxTemperature
    {
        get => systemMaxTemperature;
        // Caps the limit at 250. For example, 300 is stored as 250 and 180 as 180. The current set
        // point is not rechecked.
        set => SetAndNotify(ref systemMaxTemperature, Math.Min(250.0, value));
    }

    public string Status
    {
        get => status;
        set => SetAndNotify(ref status, value);
    }


    public bool RampControl
    {
        get => _rampControl;
        set
        {
            SetAndNotify(ref _rampControl, value);
        }
    }

    #endregion

    public virtual void SetCalibration(double value)
    {
    }

    public double TempOffsetCalibration
    {
        get => _tempOffsetCalibration;
        set
        {
            double old = _tempOffsetCalibration;
            SetAndNotify(ref _tempOffsetCalibration, value);
            // The display offset is notified only on a real change.
            if (value != old) OnPropertyChanged(nameof(DisplayTempOffsetCalibration));
        }
    }

    public double DisplayTempOffsetCalibration
    {
        // Subtracting the conversion of 0 removes any constant term in the unit conversion,
        // leaving only the scale of the difference. For example, with a 1.8×+32 conversion, an
        // offset of 2 shows as 3.6.
        get => HALib.RoundToSignificantDigits(Units.TemperatureConversionFromBase(TempOffsetCalibration) - Units.TemperatureConversionFromBase(0), 5);
        set
        {
            // From 999.0 to 0.0., negatives are within [-999, 0]
            if (value < 0.0)
                value = Math.Max(-999.0, value);
            else if (value > 0.0)
                value = Math.Min(999.0, value);

            // Converts back the same way, so the stored offset is a base-unit difference, not an
            // absolute temperature.
            TempOffsetCalibration = Units.TemperatureConversionToBase(value) - Units.TemperatureConversionToBase(0);
            // Passes the stored base-unit offset to the device hook after the property has been
            // updated.
            SetCalibration(TempOffsetCalibration);
        }
    }

    public bool HasExternalSensor
    {
        get => _hasExternalSensor;
        set
        {
            SetAndNotify(ref _hasExternalSensor, value);
        }
    }

    public bool UseExternalSensor
    {
        get => _useExternalSensor;
        set
        {
            SetAndNotify(ref _useExternalSensor, value);
        }
    }

    [ConfigurableProperty]
    public ITemperatureSensor? ExternalSensor
    {
        get => _externalSensor;
        set
        {
            // Assigning a sensor always turns both flags on, and assigning null turns both off, so
            // enabling follows attaching.
            SetAndNotify(ref _externalSensor, value);

            if (value == null)
            {
                // Gone from ExternalSensor to None
                HasExternalSensor = false;
                UseExternalSensor = false;
            }
            else
            {
                HasExternalSensor = true;
                UseExternalSensor = true;
            }

            // Both flags are notified again unconditionally after the setters above.
            OnPropertyChanged(nameof(HasExternalSensor));
            OnPropertyChanged(nameof(UseExternalSensor));
        }
    }

    public decimal DisplayFinalTemperatureSetPoint
    {
        get => (decimal)Units.TemperatureConversionFromBase(FinalTemperatureSetPoint);
        set
        {
            double conv = Units.TemperatureConversionToBase((double)value);
            // The value is clamped to the lower of the two limits in base units. For example, with
            // system 250 and local 200, an entry of 300 becomes 200. A NaN local limit is ignored.
            if (conv > LocalMaxTemperatureStpt || conv > SystemMaxTemperature)
            {
                if (conv > SystemMaxTemperature)
                    conv = SystemMaxTemperature;

                if (conv > LocalMaxTemperatureStpt)
                    conv = LocalMaxTemperatureStpt;
            }

            FinalTemperatureSetPoint = conv;
        }
    }

    public decimal DisplayTemperatureSPRampRate
    {
        get => (decimal)Units.TemperatureRampConversionFromBase(TemperatureSPRampRate);
        // The display rate converts through the ramp-specific conversion, not the temperature one.
        set => TemperatureSPRampRate = Units.TemperatureRampConversionToBase((double)value);
    }

    /// <summary>
    /// NaN until the constructor copies the system limit into it.
    /// </summary>
    private double _localMaxTemperatureStpt = double.NaN;

    public double LocalMaxTemperatureStpt
    {
        get => _localMaxTemperatureStpt;
        set => SetAndNotify(ref _localMaxTemperatureStpt, value);
    }

    public decimal DisplayLocalMaxTemperatureStpt
    {
        get => (decimal)HALib.RoundToSignificantDigits(Units.TemperatureConversionFromBase(LocalMaxTemperatureStpt), 5);
        // The getter rounds to five significant digits, but the setter stores the converted value
        // unrounded.
        set => LocalMaxTemperatureStpt = Units.TemperatureConversionToBase((double)value);
    }

    #region actuallyvirtuals

    /// <summary>
    /// Receives the name of the gain that changed, so an override can send just that one term.
    /// </summary>
    public virtual void SetPID(string parameter)
    {
    }

    public virtual double GainProportional
    {
        get => gainProportional;
        set
        {
            SetAndNotify(ref gainProportional, value);
            // The field is assigned before SetPID runs, so an override reads the new gain.
            SetPID("GainProportional");
        }
    }

    public virtual double GainIntegral
    {
        get => gainIntegral;
        set
        {
            SetAndNotify(ref gainIntegral, value);
            SetPID("GainIntegral");
        }
    }

    public virtual double GainDerivative
    {
        get => gainDerivative;
        set
        {
            SetAndNotify(ref gainDerivative, value);
            SetPID("GainDerivative");
        }
    }

    /// <summary>
    /// The band is set point ± tolerance in display units. For example, 100 with a tolerance of 2
    /// gives 102 and 98.
    /// </summary>
    public decimal DisplayTolerancePositive => (decimal)DisplayTemperatureSetPoint + (decimal)DisplayRecipeTolerance;
    public decimal DisplayToleranceNegative => (decimal)DisplayTemperatureSetPoint - (decimal)DisplayRecipeTolerance;

    private decimal _recipeWaitTime;

    public decimal RecipeWaitTime
    {
        get => _recipeWaitTime;
        set => SetAndNotify(ref _recipeWaitTime, value);
    }

    private double _recipeTolerance;

    public double RecipeTolerance
    {
        get => _recipeTolerance;
        set => SetAndNotify(ref _recipeTolerance, value);
    }

    public double DisplayRecipeTolerance
    {
        // The tolerance is a temperature difference, so the conversion of 0 is subtracted, as for
        // the calibration offset.
        get => HALib.RoundToSignificantDigits(Units.TemperatureConversionFromBase(RecipeTolerance) - Units.TemperatureConversionFromBase(0), 5);
        set
        {
            // Refreshes the tolerance band and display set point that depend on the new tolerance.
            RecipeTolerance = Units.TemperatureConversionToBase(value) - Units.TemperatureConversionToBase(0);
            UpdateDisplayValues();
        }
    }

    private bool _isWithinTolerance;

    public bool IsWithinTolerance
    {
        get => _isWithinTolerance;
        set => SetAndNotify(ref _isWithinTolerance, value);
    }

    private bool _isRecipeToWait;

    public bool IsRecipeToWait
    {
        get => _isRecipeToWait;
        set => SetAndNotify(ref _isRecipeToWait, value);
    }

    private DataLog _historicTemperature;

    public DataLog HistoricTemperature
    {
        get => _historicTemperature;
        set => SetAndNotify(ref _historicTemperature, value);
    }

    /// <summary>
    /// An alias of HistoricTemperature under the generic name, presumably for the logged-value
    /// interface.
    /// </summary>
    public DataLog HistoricValues
    {
        get => HistoricTemperature;
        set => HistoricTemperature = value;
    }

    private DataLog _historicTemperatureSetPoints;

    public DataLog HistoricTemperatureSetPoints
    {
        get => _historicTemperatureSetPoints;
        set => SetAndNotify(ref _historicTemperatureSetPoints, value);
    }

    public DataLog HistoricSetpointValues
    {
        get => HistoricTemperatureSetPoints;
        set => HistoricTemperatureSetPoints = value;
    }


    #endregion

    #region Datalogging

    /// <summary>
    /// Only the local limit gets special handling here. Every other name is delegated to the base
    /// class.
    /// </summary>
    public override string GetSaveableValue(string propertyName) =>
        propertyName switch
        {
            "LocalMaxTemperatureStpt" => LocalMaxTemperatureStpt.ToString(),
            _ => base.GetSaveableValue(propertyName)
        };

    public override Units.Type GetPropertyUnits(string propertyName) =>
        propertyName switch
        {
            "LocalMaxTemperatureStpt" => Units.Type.Temperature,
            _ => base.GetPropertyUnits(propertyName)
        };

    public override void ConfigureProperties(Dictionary<string, string>? propertyValues)
    {
        if (propertyValues == null)
        {
            return;
        }

        foreach ((string key, string value) in propertyValues)
        {
            switch (key)
            {
                case "LocalMaxTemperatureStpt":
                    // Values that fail to parse are skipped, and the limit keeps its previous
                    // value.
                    if (double.TryParse(value, out double dv))
                        LocalMaxTemperatureStpt = dv;
                    break;
                default:
                    base.ConfigureProperties(propertyValues);
                    break;
            }
        }
    }

    public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)>
        GetDetailedPropertiesList()
    {
        // The keys match those handled in GetLogMeasurement. The tuple order is default-active,
        // units, display name and particular-instrument-source.
        Dictionary<string, (bool, Units.Type, string, bool)> dict = new()
        {
            { "Running", (false, Units.Type.None, null, false) },
            { "Temperature", (true, Units.Type.Temperature, null, true) },
            { "TemperatureSetPoint", (true, Units.Type.Temperature, null, true) },
            { "TempOffsetCalibration", (true, Units.Type.Temperature, null, false) },
            { "LocalMaxTemperatureStpt", (true, Units.Type.Temperature, null, false) }
        };
        return dict;
    }

    public override double GetLogMeasurement(string key)
    {
        // Running is logged as 1 or 0 so it fits the numeric log.
        return key switch
        {
            "Running" => Running ? 1 : 0,
            "Temperature" => Temperature,
            "TemperatureSetPoint" => TemperatureSetPoint,
            "TempOffsetCalibration" => TempOffsetCalibration,
            "LocalMaxTemperatureStpt" => LocalMaxTemperatureStpt,
            _ => base.GetLogMeasurement(key),
        };
    }

    public override void AddLog(string property, double value)
    {
        // Only temperature and set point are kept in history. Values for any other property are
        // dropped.
        if (property == "Temperature")
            HistoricTemperature.Add(value);
        else if (property == "TemperatureSetPoint")
            HistoricTemperatureSetPoints.Add(value);
    }

    #endregion

    #region commands

    /// <summary>
    /// Each command is created on first access via ??= and cached in the fields below, so bindings
    /// always get the same instance.
    /// </summary>
    [Loggable(Message = "TemperatureControllerBase : Start Temp Controller", Severity = LoggingSeverity.Medium)]
    public ICommand StartCommand => _start ??= new RelayCommand(_ => Start());

    [Loggable(Message = "TemperatureControllerBase : Stop Temp Controller", Severity = LoggingSeverity.Medium)]
    public ICommand StopCommand => _stop ??= new RelayCommand(_ => Stop());

    [Loggable(Message = "TemperatureControllerBase : Autotune Temp Controller", Severity = LoggingSeverity.Medium)]
    public ICommand AutotuneCommand => _autotune ??= new RelayCommand(_ => Autotune());

    [Loggable(Message = "PumpBase : Remove external Temp sensor from Temp Controller", Severity = LoggingSeverity.Medium)]
    public ICommand RemoveExternalSensorCommand =>
        _removeExternalSensor ??= new RelayCommand(_ => RemoveExternalSensor());

    private ICommand? _start;
    private ICommand? _stop;
    private ICommand? _autotune;
    private ICommand? _removeExternalSensor;

    #endregion
}
