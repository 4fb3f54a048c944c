/*
 * Models a density and viscosity sensor. It holds the latest density, viscosity and temperature in
 * base units, exposes unit-converted display values and tolerances for binding, and keeps three
 * DataLog histories sized by DataLogDesiredPointCount. Logging code gets its keys from
 * GetDetailedPropertiesList and reads values through GetLogMeasurement, while AddLog routes
 * recorded values into the matching history. Start and Stop commands call virtual streaming
 * methods. Each write to NumberOfPointsCollected counts toward NumberOfPointsToCollect, and
 * streaming stops once the target is reached. CheckAlerts evaluates double-valued alerts against
 * this instance's own properties.
 */
using GeneralServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace CalsaLin
{
    public abstract class DensityViscositySensorBase : DeviceBase
    {

        /// <summary>
        /// Filled once in the constructor from the properties this type marks as numeric alertable.
        /// It is still null while the base constructor runs, so AlertableProperties falls back to
        /// the base value until then.
        /// </summary>
        private ObservableCollection<AlertedProperty> _alertableProperties;
        private DataLog _historicDensities;
        private DataLog _historicViscosities;
        private DataLog _historicTemperatures;
        public bool IsVirtual { get; protected set; } = false;
        /// <summary>
        /// Density, temperature and viscosity start as NaN, which CheckAlerts skips, so no alert
        /// fires before a first reading. Writing these public fields directly raises no change
        /// notification.
        /// </summary>
        public double density = double.NaN;
        public double temperature = Double.NaN;
        public double viscosity = Double.NaN;

        public double PressureTolerance { get; set; } = 25;
        public double TemperatureTolerance { get; set; } = .5;
        public double StabilityTime { get; set; } = 10; //in seconds

        public long StabilityStarted = 0;

        private ICommand _stop;
        private ICommand _start;

        bool isStreaming = false;
        int numberOfPointsCollected = 0;
        /// <summary>
        /// The default target is 5 points. A target of 0 or less disables the automatic stop in
        /// NumberOfPointsCollected.
        /// </summary>
        int numberOfPointsToCollect = 5;
        protected DensityViscositySensorBase()
        {
            DeviceType = EnumHelper.Description(HardwareDeviceType.DensityViscositySensor);
            // The collection expression copies the alertable properties into a new
            // ObservableCollection that this sensor keeps for its lifetime.
            _alertableProperties = [.. this.GetNumericAlertableProperties()];
            // Each history is created with the current point count and its unit type. The
            // DataLogDesiredPointCount setter later keeps TargetPoints in step.
            HistoricDensities = new DataLog(DataLogDesiredPointCount, Units.Type.Density);
            HistoricViscosities = new DataLog(DataLogDesiredPointCount, Units.Type.Viscosity);
            HistoricTemperatures = new DataLog(DataLogDesiredPointCount, Units.Type.Temperature);
        }

        public IPressureSensor? PressureSensor { get; set; }

        public bool HasPressureSensor => PressureSensor != null;
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.DensityViscositySensor;


        public override ObservableCollection<AlertedProperty> AlertableProperties => _alertableProperties ?? base.AlertableProperties;

        /// <summary>
        /// The base value is stored first, so the getter reads back what the base actually kept and
        /// hands that same value to each history.
        /// </summary>
        public override int DataLogDesiredPointCount
        {
            get => base.DataLogDesiredPointCount;
            set
            {
                base.DataLogDesiredPointCount = value;
                HistoricDensities.TargetPoints = DataLogDesiredPointCount;
                HistoricViscosities.TargetPoints = DataLogDesiredPointCount;
                HistoricTemperatures.TargetPoints = DataLogDesiredPointCount;
            }
        }

        public DataLog HistoricDensities
        {
            get => _historicDensities;
            set { SetAndNotify(ref _historicDensities, value); }
        }

        public DataLog HistoricViscosities
        {
            get => _historicViscosities;
            set { SetAndNotify(ref _historicViscosities, value); }
        }

        public DataLog HistoricTemperatures
        {
            get => _historicTemperatures;
            set { SetAndNotify(ref _historicTemperatures, value); }
        }

        public double Density
        {
            get => density;
            set
            {
                // SetAndNotify updates the base-unit value, and the extra notification tells
                // bindings to re-read the converted display value derived from it.
                SetAndNotify(ref density, value);
                OnPropertyChanged(nameof(DisplayDensity));
            }
        }
        public double Temperature
        {
            get => temperature;
            set
            {
                SetAndNotify(ref temperature, value);
                OnPropertyChanged(nameof(DisplayTemperature));
            }
        }
        public double Viscosity
        {
            get => viscosity;
            set
            {
                SetAndNotify(ref viscosity, value);
                OnPropertyChanged(nameof(DisplayViscosity));
            }
        }


        /// <summary>
        /// Derived sensors may override this; this class never reports a stable reading.
        /// </summary>
        public virtual bool IsStable => false;


        public decimal DisplayPressureTolerance
        {
            // Converts the stored base-unit pressure tolerance to the selected unit and rounds it
            // to 8 significant digits. The setter converts back, so an edited display value is
            // stored in base units.
            get { return (decimal)HALib.RoundToSignificantDigits(PressureTolerance.PressureConversionFromBase(), 8); }
            set { PressureTolerance = ((double)value).PressureConversionToBase(); }
        }


        public decimal DisplayTemperatureTolerance
        {
            // A tolerance is a temperature difference, so the converted value of zero is
            // subtracted on both sides. This cancels any fixed offset in the unit conversion and
            // keeps only its scale. The result is rounded to 5 significant digits.
            get { return (decimal)HALib.RoundToSignificantDigits(TemperatureTolerance.TemperatureConversionFromBase() - ((double)0).TemperatureConversionFromBase(), 5); }
            set { TemperatureTolerance = ((double)value).TemperatureConversionToBase() - ((double)0).TemperatureConversionToBase(); }
        }

        public decimal DisplayStabilityTime
        {
            get { return (decimal)HALib.RoundToSignificantDigits(StabilityTime.TimeConversionFromBase(), 1); }
            set { StabilityTime = ((double)value).TimeConversionToBase(); }
        }


        public bool IsStreaming { get => isStreaming; set => SetAndNotify(ref isStreaming, value); }
        /// <summary>
        /// Every write is logged. When the target is positive and reached, the setter logs a stop,
        /// calls the virtual StopStreaming, then writes 0 back through itself. With the default
        /// target of 5, setting 5 logs the stop and stops streaming; the nested write of 0 then
        /// logs 0/5 as progress.
        /// </summary>
        public int NumberOfPointsCollected
        {
            get => numberOfPointsCollected;
            set
            {
                SetAndNotify(ref numberOfPointsCollected, value);
                if (NumberOfPointsToCollect > 0 && numberOfPointsCollected >= NumberOfPointsToCollect)
                {
                    AuditLogger.Notice($"{Nickname} Collected {NumberOfPointsToCollect} points, stopping!");
                    StopStreaming();
                    // This re-enters the setter. With a positive target, 0 takes the else branch,
                    // so the reset cannot trigger a second stop.
                    NumberOfPointsCollected = 0;
                }
                else
                {
                    AuditLogger.Notice($"{Nickname} Collected {NumberOfPointsCollected}/{NumberOfPointsToCollect} points...");
                }
            }
        }

        public int NumberOfPointsToCollect { get => numberOfPointsToCollect; set => SetAndNotify(ref numberOfPointsToCollect, value); }

        public override void CheckAlerts()
        {

            // There is nothing to evaluate when the alert list is null or empty.
            if (DeviceAlerts == null || !DeviceAlerts.Any())
                return;
            // Only alerts typed on double are checked; any other alerts in DeviceAlerts are
            // ignored here.
            foreach (var deviceAlert in DeviceAlerts.OfType<ISystemAlert<double>>())
            {
                // Reads the alert's target property from this instance by reflection. A null or
                // non-double value becomes NaN and is skipped, as are NaN readings, so missing
                // values never raise an alert.
                double val = (double)(deviceAlert.CompareProperty.Property.GetValue(this) as double?).GetValueOrDefault(Double.NaN);
                if (Double.IsNaN(val))
                    continue;
                // Each alert whose condition holds is raised separately, and again on each call to
                // CheckAlerts; nothing here suppresses repeats.
                if (deviceAlert.AlertCondition(val))
                    OnAlertRaised(new RaisedAlertEventArgs(deviceAlert));
            }
        }

        protected override void OnAlertRaised(RaisedAlertEventArgs e)
        {
            base.OnAlertRaised(e);
        }

        /// <summary>
        /// On a unit change, the display properties are re-announced so bound views re-read them in
        /// the new unit before the base handler runs.
        /// </summary>
        protected override void UnitsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(DisplayDensity));
            OnPropertyChanged(nameof(DisplayViscosity));
            base.UnitsChanged(sender, e);
        }


        /// <summary>
        /// Display properties convert the base-unit value on each read. The attribute names the
        /// base property each one mirrors. The empty setter discards writes, so the property can be
        /// bound two-way without changing the reading.
        /// </summary>
        [NumericAlertProperty(nameof(Density))]
        public double DisplayDensity { get => Density.DensityConversionFromBase(); set { } }
        [NumericAlertProperty(nameof(Viscosity))]
        public double DisplayViscosity { get => Viscosity.ViscosityConversionFromBase(); set { } }

        [NumericAlertProperty(nameof(Temperature))]
        public double DisplayTemperature { get => Temperature.TemperatureConversionFromBase(); set { } }


        /// <summary>
        /// Routes a logged value by property name into its history. Any other name, including
        /// Pressure, is ignored.
        /// </summary>
        public override void AddLog(string property, double value)
        {
            if (property == nameof(Density))
                HistoricDensities.Add(value);
            else if (property == nameof(Viscosity))
                HistoricViscosities.Add(value);
            else if (property == nameof(Temperature))
                HistoricTemperatures.Add(value);
        }

        /// <summary>
        /// Clears base state first, then resets the three histories.
        /// </summary>
        public override void ClearHistoricValues()
        {
            base.ClearHistoricValues();
            HistoricDensities.Reset();
            HistoricViscosities.Reset();
            HistoricTemperatures.Reset();
        }

        public override string DisplayUnits => Units.DensityUnitsSelected + " & " + Units.ViscosityUnitsSelected;


        /// <summary>
        /// The dictionary's tuple element names differ from the return type's, but tuple conversion
        /// is positional. Callers therefore see the first element as DefaultActive and the third as
        /// DisplayName. Only Density has the fourth flag set, and the Pressure entry carries the
        /// name PressureSensor in its third slot.
        /// </summary>
        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new Dictionary<string, (bool loggable, Units.Type type, string linkedAlertableProperty, bool hasAlert)>
            {
                {nameof(Density), (true, Units.Type.Density, null, true) },
                {nameof(Viscosity), (true, Units.Type.Viscosity, null,false) },
                {nameof(Temperature), (true, Units.Type.Temperature, null,false) },
                {nameof(IPressureSensor.Pressure), (true, Units.Type.Pressure, nameof(PressureSensor),false) }
            };
        }

        /// <summary>
        /// Pressure comes from the attached sensor and is NaN when none is set. Keys not listed
        /// here go to the base implementation.
        /// </summary>
        public override double GetLogMeasurement(string key)
        {
            return key switch
            {
                nameof(Density) => Density,
                nameof(Viscosity) => Viscosity,
                nameof(Temperature) => Temperature,
                nameof(IPressureSensor.Pressure) => PressureSensor?.Pressure ?? Double.NaN,
                _ => base.GetLogMeasurement(key)
            };
        }

        /// <summary>
        /// Both commands are created on first access and cached, so every binding shares one
        /// instance. The command parameter is ignored; each command just calls the virtual start or
        /// stop method.
        /// </summary>
        [Loggable(Message = "DensityViscositySensorBase : Command DV sensor to stop", Severity = LoggingSeverity.Informational)]
        public ICommand StopCommand
        {
            get { if (_stop == null) _stop = new RelayCommand((object param) => StopStreaming(), nameof(StopCommand)); return _stop; }
        }

        [Loggable(Message = "DensityViscositySensorBase : Command DV sensor to start", Severity = LoggingSeverity.Informational)]
        public ICommand StartCommand
        {
            get { if (_start == null) _start = new RelayCommand((object param) => StartStreaming(), nameof(StartCommand)); return _start; }
        }

        /// <summary>
        /// These versions only write an audit notice. Because they are virtual, the commands and
        /// NumberOfPointsCollected reach any override.
        /// </summary>
        public virtual void StopStreaming()
        {
            AuditLogger.Notice(Nickname + " Stop!");
        }

        public virtual void StartStreaming()
        {
            AuditLogger.Notice(Nickname + " Start!");
        }

    }
}
