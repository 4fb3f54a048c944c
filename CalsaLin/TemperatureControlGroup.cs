using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using GeneralServices;
using System.Linq;
using System.IO.Ports;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using Newtonsoft.Json.Converters;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System;
using System.Threading;
using System.Security.Cryptography;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.PseudoDevice)]
    public class TemperatureControlGroup : DeviceBase, ITemperatureController
    {
        public override string Type { get; protected set; } = "TemperatureControlGroup";

        private bool disposed = false;
        private Timer? pollingTimer;


        private double lastTemperatureSP = 0f;
        private double lastTemperatureSPTime = 0f;



        private readonly ObservableCollection<AlertedProperty>? _alertableProperties;

        #region Public Properties

        public string Status { get; set; }



        private double temperature = 0f;

        /// <summary>
        /// Current group temperature (in Degrees Celsius). This should be the weighted average of all controllers in the set that aren't ErroredInGroup.
        /// </summary>
        public double Temperature
        {
            get => temperature;
            set 
            {
                // Any value below -200 is treated as no reading and stored as NaN.
                if (value < -200) { value = Double.NaN; }
                temperature=value;
            OnPropertyChanged(nameof(Temperature));
            OnPropertyChanged(nameof(DisplayTemperature));
            // Only finite readings widen the running min and max, so NaN and infinities never
            // reach them.
            if(!double.IsNaN(value) && !double.IsInfinity(value) && !double.IsNaN(value))
            {
                    MaxTemperature=Math.Max(value, MaxTemperature);
                    MinTemperature=Math.Min(value, MinTemperature);
            }
            
                 }
        }

       
        /// <summary>
        /// Starting at negative and positive infinity lets the first finite reading become both max
        /// and min.
        /// </summary>
        private double maxTemperature = double.NegativeInfinity;

        public double MaxTemperature
        {
            get => maxTemperature;
            set { SetAndNotify(ref maxTemperature, value, nameof(MaxTemperature)); OnPropertyChanged(nameof(DisplayMaxTemperature)); }
        }

        private double minTemperature = double.PositiveInfinity;

        public double MinTemperature
        {
            get => minTemperature;
            set { SetAndNotify(ref minTemperature, value, nameof(MinTemperature)); OnPropertyChanged(nameof(DisplayMinTemperature)); }
        }

        [NumericAlertProperty("Max Temperature")]

        public double DisplayMaxTemperature
        {
            get
            {
                return Units.TemperatureConversionFromBase(MaxTemperature);
            }
        }
        [NumericAlertProperty("Min Temperature")]
        public double DisplayMinTemperature
        {
            get
            {
                return Units.TemperatureConversionFromBase(MinTemperature);
            }
        }
        public bool SystemOverTemperature { get { return false; } }

        private double _temperatureSetPoint = 0f;
        /// <summary>
        /// Used to set the temperature set point.
        /// </summary>
        public double TemperatureSetPoint
        {
            get { return _temperatureSetPoint; }
            set
            {
                // Values below absolute zero or above SystemMaxTemperature are logged and dropped;
                // the stored set point and the members keep their old value.
                if (value < -273.15)
                {
                    AuditLogger.Info("You cannot set temperatures below absolute zero!");
                }
                else if (value > SystemMaxTemperature)
                {
                    AuditLogger.Info($"Trying to set temperature above System Max Temperature of {SystemMaxTemperature}");
                }
                else
                {
                    double OldSetPoint = _temperatureSetPoint;
                    SetAndNotify(ref _temperatureSetPoint, value, nameof(TemperatureSetPoint));
                    if (value != OldSetPoint) OnPropertyChanged(nameof(DisplayTemperatureSetPoint));
                    // The set point is pushed to every member on each accepted write, even when it
                    // did not change.
                    foreach (ITemperatureController Thing in ControlGroup)
                        Thing.TemperatureSetPoint = _temperatureSetPoint;
                }
            }
        }

        /// <summary>
        /// Used by the display controls when displaying temperature reading. Necessary because the temperature is recorded in degrees Celsius
        /// internally but may be displayed in different units.
        /// </summary>
        [NumericAlertProperty("Temperature")]

        public double DisplayTemperature
        {
            // Readings above 3000 are shown as NaN rather than converted.
            get => Temperature > 3000 ? Double.NaN : Units.TemperatureConversionFromBase(Temperature);
        }

        /// <summary>
        ///     Used by the display controls when displaying or setting the temperature set point. Necessary because the temperature is recorded in degrees Celsius
        ///     internally but may be displayed in different units.
        /// </summary>
        [NumericAlertProperty("Temperature Set Point")]
        public double DisplayTemperatureSetPoint
        {
            get
            {
                return Units.TemperatureConversionFromBase(TemperatureSetPoint);
            }
            set
            {
                TemperatureSetPoint = Units.TemperatureConversionToBase(value);
            }
        }

        public double SystemMaxTemperature
        {
            // Read-back comes from the first member only and is NaN for an empty group; writes go
            // to all members.
            get { return ControlGroup.FirstOrDefault()?.SystemMaxTemperature ?? double.NaN; }
            set { foreach (ITemperatureController controller in ControlGroup) controller.SystemMaxTemperature = value; }
        }


        /// <summary>
        /// Tells whether any controller in the group is running.
        /// </summary>
        public bool Running
        {
            // The group counts as running if any one member is running; writes are ignored.
            get => ControlGroup.Any(tc => tc.Running);
            set { }
        }

        public ICommand StartCommand { get; private set; }



        public ICommand StopCommand { get; private set; }


        private bool _rampControl = false;
        public bool RampControl
        {
            get => _rampControl;
            set
            {

                SetAndNotify(ref _rampControl, value, nameof(RampControl));
                foreach (ITemperatureController controller in ControlGroup)
                    controller.RampControl = value;
            }
        }

        /// <summary>
        /// If using ramp control, this is the final temperature set point
        /// </summary>
        public double FinalTemperatureSetPoint
        {
            get => ControlGroup.FirstOrDefault()?.FinalTemperatureSetPoint ?? double.NaN;
            set { foreach (ITemperatureController controller in ControlGroup) controller.FinalTemperatureSetPoint = value; }
        }

        /// <summary>
        /// If using ramp control, this is the rate the temperature set point will increase in Centigrade/min. 
        /// </summary>
        public double TemperatureSPRampRate
        {
            get => ControlGroup.FirstOrDefault()?.TemperatureSPRampRate ?? double.NaN;
            set { foreach (ITemperatureController controller in ControlGroup) controller.TemperatureSPRampRate = value; }
        }

        public decimal DisplayTolerancePositive
        {
            // Decimal arithmetic keeps the tolerance band free of binary rounding in the display,
            // e.g. a set point of 37 with tolerance 0.5 gives 37.5 and 36.5.
            get => (decimal)DisplayTemperatureSetPoint + (decimal)DisplayRecipeTolerance;
        }
        public decimal DisplayToleranceNegative
        {
            get => (decimal)DisplayTemperatureSetPoint - (decimal)DisplayRecipeTolerance;
        }

        /// <summary>
        ///  Recipe tolerance is a function of how close the actual temperature is compared to the setpoint considering that a device can be dislodged or air bubble,
        ///  so a 0 margin of error can be difficult to achieve. Recipe tolerance can be defined in the protocol to accommodate for such discrepancies
        /// </summary>
        public double DisplayRecipeTolerance
        {
            get => HALib.RoundToSignificantDigits(Units.TemperatureConversionFromBase(RecipeTolerance) - Units.TemperatureConversionFromBase(0), 5);
            set
            {
                RecipeTolerance = Units.TemperatureConversionToBase(value) - Units.TemperatureConversionToBase(0);
                UpdateDisplayValues();
            }

        }

        public decimal DisplayFinalTemperatureSetPoint
        {
            get
            {
                var temp = Units.TemperatureConversionFromBase(FinalTemperatureSetPoint);
                // A NaN final set point, such as from an empty group, is shown as 0 because a
                // decimal cannot hold NaN.
                return double.IsNaN(temp) ? 0 : (decimal)temp;
            }
            set
            {
                FinalTemperatureSetPoint = Units.TemperatureConversionToBase((double)value);
            }
        }


        public decimal DisplayTemperatureSPRampRate
        {
            get
            {
                var temp = Units.TemperatureRampConversionFromBase(TemperatureSPRampRate);
                return double.IsNaN(temp) ? 0 : (decimal)temp;
            }
            set { TemperatureSPRampRate = Units.TemperatureRampConversionToBase((double)value); }
        }

        private double _recipeTolerance;
        public double RecipeTolerance
        {
            get => _recipeTolerance;
            set { SetAndNotify(ref _recipeTolerance, value, nameof(RecipeTolerance)); }
        }

        public bool IsWithinTolerance
        {
            // The group is within tolerance only when every member is, which also makes an empty
            // group count as within tolerance.
            get => !ControlGroup.Any(tc => !tc.IsWithinTolerance);
            set { }
        }
        public bool IsRecipeToWait
        {
            get => !ControlGroup.Any(tc => !tc.IsRecipeToWait);
            set { }
        }
        public int GroupWeight
        {
            // The group itself always reports weight 0 and ignores writes.
            get => 0;
            set { }
        }

        public int ControllerCount => ControlGroup.Count;

        private int _ignoredControllerCount = 0;
        public int IgnoredControllerCount
        {
            get => _ignoredControllerCount;
            set
            {
                SetAndNotify(ref _ignoredControllerCount, value, nameof(IgnoredControllerCount));
            }
        }

        private int _pollingTime = 1000;
        /// <summary>
        /// This is how often the polling interval will occur. The polling interval is the tick-tock of the refresh system.
        /// </summary>
        public int PollingTime
        {
            get => _pollingTime;
            set
            {
                SetAndNotify(ref _pollingTime, value, nameof(PollingTime));
                // Changing the interval also fires a tick at once, because the due time passed is
                // 0.
                pollingTimer?.Change(0, PollingTime);
            }
        }

        private ObservableCollection<ITemperatureController> _controlGroup = new ObservableCollection<ITemperatureController>();
        public ObservableCollection<ITemperatureController> ControlGroup
        {
            get => _controlGroup;
            set { SetAndNotify(ref _controlGroup, value, nameof(ControlGroup)); }
        }
        private string? _controlGroupIdList;
        public string? ControlGroupIdList
        {
            get => _controlGroupIdList;
            set { SetAndNotify(ref _controlGroupIdList, value, nameof(ControlGroupIdList)); }
        }

        private ObservableCollection<ITemperatureController> availableControllers = new ObservableCollection<ITemperatureController>();
        public ObservableCollection<ITemperatureController> AvailableControllers
        {
            get => availableControllers;
            set { SetAndNotify(ref availableControllers, value, nameof(AvailableControllers)); }
        }

        private ITemperatureController? _selectedTempController;
        public ITemperatureController? SelectedTempController
        {
            get => _selectedTempController;
            set { SetAndNotify(ref _selectedTempController, value, nameof(SelectedTempController)); }
        }

        #endregion





        # region Not Supported PID Variables

        /// <summary>
        /// This is the used in the PID calculations that process the error signal from the difference in the set point to the current measured temperature.
        /// This scales the error of the controller's temperature offset from the set point. If this number is too low, there will be a measurable offset from the controller's temperature set point.
        /// If it's too high, the controller's temperature will oscillate rapidly around the temperature set point. <see cref="PID_Controller" href="https://en.wikipedia.org/wiki/Proportional%E2%80%93integral%E2%80%93derivative_controller"/>
        /// </summary>
        public double GainProportional
        {
            get => throw new NotSupportedException();
        }

        /// <summary>
        /// This is the used in the PID calculations that process the integral portion of the error signal from the difference in the set point to the current measured temperature.
        /// This value scales the amount the proportional correction over time. If this number is too high, the controller's temperature will oscillate rapidly around the temperature set point.
        /// If it's too low, it will take forever for the proportional correction to eventually move the PID loop to zero the error in the PID loop. <see cref="PID_Controller" href="https://en.wikipedia.org/wiki/Proportional%E2%80%93integral%E2%80%93derivative_controller"/>
        /// </summary>
        public double GainIntegral
        {
            get => throw new NotSupportedException();
        }

        /// <summary>
        /// This is the used in the PID calculations that process the derivative portion of the error signal from the difference in the set point to the current measured temperature.
        /// This value scales the amount the proportional correction at each step. If this number is too high, the controller's temperature might oscillate rapidly around the temperature set point.
        /// If it's too low, it will take forever for the proportional correction to correct the error. <see cref="PID_Controller" href="https://en.wikipedia.org/wiki/Proportional%E2%80%93integral%E2%80%93derivative_controller"/>
        /// </summary>
        public double GainDerivative
        {
            get => throw new NotSupportedException();
        }
        /// <summary>
        /// If the controller has internal PID controls, the AutoTune function will attempt to perform a laser experiment to determine the best PID settings
        /// simplified PID control at this time, hence the GainProportional, GainIntegral, and GainDerivative are getters only.
        /// </summary>
        public ICommand AutotuneCommand { get => throw new NotSupportedException(); }

        /// <summary>
        /// Report whether the controller is autotuning. If it is, GainProportional, GainIntegral, and GainDerivative will all fail to set values
        /// </summary>
        public bool Autotuning { get => throw new NotSupportedException(); }
        #endregion




        private DataLog _historicTemperature;
        public DataLog HistoricTemperature { get => _historicTemperature; set => SetAndNotify(ref _historicTemperature, value); }

        private DataLog _historicTemperatureSetPoints;
        public DataLog HistoricTemperatureSetPoints { get => _historicTemperatureSetPoints; set => SetAndNotify(ref _historicTemperatureSetPoints, value); }

        public TemperatureControlGroup()
        {
            BrandName = "Northwind Instruments";
            Name = "Temp Group";
            Nickname = "New Temp Group";
            DeviceType = HardwareDeviceType.TemperatureControlGroup.Description();
            // The device type and brand under which DeviceConnectorViewModel looks saved groups up.
            DeviceTypeId = 110;
            BrandId = 31;

            _alertableProperties=new ObservableCollection<AlertedProperty>(this.GetNumericAlertableProperties());
            // The collections and data logs are created through the dispatcher of the constructing
            // thread so that bound controls see them created there.
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                ControlGroup = new ObservableCollection<ITemperatureController>();
                HistoricTemperature = new DataLog(DataLogDesiredPointCount, Units.Type.Temperature);
                HistoricTemperatureSetPoints = new DataLog(DataLogDesiredPointCount, Units.Type.Temperature);
            });
        }

        protected override void CreateCommands()
        {
            base.CreateCommands();
            StartCommand = new RelayCommand(_ => Start(), "StartCommand");
            StopCommand = new RelayCommand(_ => Stop(), "StopCommand");

        }

        public override HardwareDeviceType HardwareDeviceType { get => HardwareDeviceType.TemperatureControlGroup; }
        public override string DisplayUnits { get => Units.TemperatureDisplay; }

        private void UpdateMinTemperature(IEnumerable<ITemperatureController> controllers)
        {
            if (!controllers.Any()) return;
            // The member with the lowest current reading is picked, while MinTemperature is the
            // lowest of the members' own recorded minimums, so the two can refer to different
            // members.
            MinTempController = controllers.OrderBy(tc => tc.Temperature).FirstOrDefault();
            MinTemperature = controllers.Min(t => t.MinTemperature);
        }

        public ITemperatureController MinTempController;
        public ITemperatureController MaxTempController;


        private void UpdateMaxTemperature(IEnumerable<ITemperatureController> controllers)
        {
            if (!controllers.Any()) return;
            MaxTempController = controllers.OrderBy(tc => tc.Temperature).LastOrDefault();
            MaxTemperature = controllers.Max(t => t.MaxTemperature);
        }

        private static double GetAvgTemperature(IEnumerable<ITemperatureController> controllers)
        {
            // An empty working group yields NaN, which the Temperature setter stores but leaves
            // out of the running min and max.
            if (!controllers.Any()) return double.NaN;
            // Each member's share is its GroupWeight divided by the sum of weights, e.g. weights 1
            // and 3 with readings 20 and 40 give (20 + 120) / 4 = 35.
            var weighted = controllers.Sum(tc => tc.GroupWeight);
            // When the weights add up to zero or less, every member counts the same, so a group
            // whose members carry no weight shows the plain average of their readings.
            if (weighted <= Double.Epsilon) return controllers.Average(tc => tc.Temperature);
            return controllers.Sum(tc => tc.GroupWeight * tc.Temperature) / weighted;
        }

        public void StartStreaming()
        {
            // The first tick waits 10 seconds, then repeats every PollingTime milliseconds;
            // calling this again replaces the timer field without disposing the old timer.
            pollingTimer = new Timer(PollingTimerCallback, null, 10000,
             PollingTime); // polling interval
        }

        public void StopStreaming()
        {
            pollingTimer?.Dispose();
            IgnoredControllerCount = 0;
            OnPropertyChanged(nameof(ControllerCount));
        }
        public void PollingTimerCallback(object? state)
        {
            try
            {
                List<ITemperatureController> workingGroup=new List<ITemperatureController>();
                var numIgnored = 0;

                foreach (ITemperatureController temperatureController in ControlGroup)
                {
                    // Readings below -200 or above 400 mark the member as errored and keep it out
                    // of the average, min and max for this tick; the flag is reset on every tick,
                    // so a member rejoins as soon as its reading is back in range.
                    if (temperatureController.Temperature < -200.0 || temperatureController.Temperature > 400.0) // Outside the controller boundaries
                    {
                        numIgnored++;
                        temperatureController.IsErroredInGroup = true;
                    }
                    else
                    {
                        temperatureController.IsErroredInGroup = false;
                        workingGroup.Add(temperatureController);
                    }
                }

                // The ignored count and the controller count are refreshed together so the display
                // can show how many of the total were skipped.
                IgnoredControllerCount = numIgnored;
                OnPropertyChanged(nameof(ControllerCount));
                    // The average is set before min and max are recomputed from the members, so
                    // the running extremes that the Temperature setter widens are then overwritten
                    // by the members' own MinTemperature and MaxTemperature.
                    Temperature = GetAvgTemperature(workingGroup);
                    UpdateMinTemperature(workingGroup);
                    UpdateMaxTemperature(workingGroup);
                }
            catch (Exception ex)
            {
                // Any exception in a tick disposes the timer, so polling stays off until
                // StartStreaming runs again.
                ErrorLogger.Error(
                    $"Error inprobably {nameof(PollingTimerCallback)}. Polling disabled, need to disconnect and reconnect device", ex, "NETWORK", true);
                pollingTimer?.Dispose();
            }
            // Ramping runs after the try block, so it still takes a step on the tick where polling
            // failed.
            DoTemperatureRamp();
        }


        public void Start()
        {
            foreach (ITemperatureController temperatureController in ControlGroup)
                temperatureController.Start();
        }

        public void Stop()
        {
            foreach (ITemperatureController temperatureController in ControlGroup)
                temperatureController.Stop();
        }

        public void Autotune()
        {
            foreach (ITemperatureController temperatureController in ControlGroup)
               temperatureController.Autotune();
        }


        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    pollingTimer?.Dispose();
                    // Disposing the group also disposes every member controller.
                    foreach (ITemperatureController temperatureController in ControlGroup)
                        temperatureController.Dispose();
                }

                disposed = true;
            }
        }

        private void UpdateDisplayValues()
        {
            OnPropertyChanged(nameof(DisplayTolerancePositive));
            OnPropertyChanged(nameof(DisplayTemperatureSetPoint));
            OnPropertyChanged(nameof(DisplayToleranceNegative));
        }


        public override string GetLogTitle()
        {
            return LogTitle();
        }

        internal string LogTitle()
        {
            return HALib.MakeValidFileName(Type + Model + "-" + Nickname);
        }


        public ITemperatureSensor? ExternalSensor
        {
            get => _externalSensor; set
            {
                SetAndNotify(ref _externalSensor, value);
            }
        }

        /// <summary>
        ///     This function is for ticks of the refresh timer when polling temperature. It is responsible for increasing the
        ///     temperature of the unit automatically. This function does nothing if the ramp control option of
        ///     the temperature object is false or if the temperature is not running.
        /// </summary>
        public void DoTemperatureRamp()
        {
            // Leaving ramp mode or stopping clears the ramp state, so the next ramp starts again
            // from the current set point.
            if (!RampControl || !Running)
            {
                lastTemperatureSP = 0f;
                lastTemperatureSPTime = 0f;
                return;
            }
            // The first tick of a ramp only records the starting set point and time; the set point
            // first moves on the next tick. Only an unset time counts as no state, so a ramp can
            // start from a set point of 0.
            if (lastTemperatureSPTime == 0f)
            {
                lastTemperatureSP = TemperatureSetPoint;
                lastTemperatureSPTime = HALib.UnixTime();
                return;
            }
            else
            {
                // previous temperatureSP = samples[last] + (currentTime - SampleTime[last])*ramprate
                var prevTime = lastTemperatureSPTime;
                lastTemperatureSPTime = HALib.UnixTime();
                // The step is elapsed time times rate, clamped at the final set point, e.g. 30 to
                // 40 at 0.5 over 4 time units steps to 32. A negative rate ramps down and is
                // clamped from below.
                if (TemperatureSPRampRate >= 0)
                    TemperatureSetPoint = lastTemperatureSP = Math.Min(FinalTemperatureSetPoint,
                      lastTemperatureSP + (lastTemperatureSPTime - prevTime) * TemperatureSPRampRate);
                else
                    TemperatureSetPoint = lastTemperatureSP = Math.Max(FinalTemperatureSetPoint,
                        lastTemperatureSP + (lastTemperatureSPTime - prevTime) * TemperatureSPRampRate);
                // Check if we are within a tolerance
                if (Math.Abs(TemperatureSetPoint - FinalTemperatureSetPoint) < Double.Epsilon)
                {
                    RampControl = false; // Reached our final setpoint, clear out setpoint ramping
                }
            }
        }

        /// <summary>
        /// Adds the given controller to the control group
        /// </summary>
        /// <param name="controller"></param>
        /// <returns>If true, controller was added to the group. If false, controller already exists in the group</returns>
        public bool AddController(ITemperatureController controller)
        {
            // Duplicates are found by DeviceId rather than by reference, so a second object for
            // the same device is refused.
            if (ControlGroup.Any(tc => tc.DeviceId == controller.DeviceId))
                ErrorLogger.Warning($"Cannot add controller {controller.Nickname} to group {Nickname} as it is already in the group", null, "TEMPERATURE", true);
            else
            {
                ControlGroup.Add(controller);
                AuditLogger.Debug($"Added controller {controller.Nickname} to group {Nickname}");
                return true;
            }
            return false;
        }

        public void AddControllerWithUpdate(ITemperatureController controller)
        {
            // Records whether the group was empty before the add, so that streaming starts only
            // with the first member.
            var oldCount = !ControlGroup.Any();
            if (!AddController(controller)) return; // controller not added
            UpdateControlGroupList(force: true); // always force new control group list when we actually add a controller
            // Start the device if it wasn't running before
            if (oldCount) StartStreaming();
        }
        public void RemoveController(ITemperatureController controller)
        {
            ControlGroup.Remove(controller);
            UpdateControlGroupList(force: true); // always force new control group list when we actually remove a controller
            // Stop device if this is the last controller
            if (!ControlGroup.Any()) StopStreaming();
        }

        public void UpdateControlGroupList(bool force = false)
        {
            // A saved id list is kept while the group has no members yet, so a list loaded by
            // ConfigureProperties is not wiped before the members are attached; force overrides
            // this.
            if (!string.IsNullOrEmpty(ControlGroupIdList) && !ControlGroup.Any() && !force) return;
            // The list is written as bracketed, comma-separated device ids, e.g. "[3,7]", or an
            // empty string for an empty group.
            ControlGroupIdList = ControlGroup.Any() ? $"[{string.Join(",", ControlGroup.Select(tc => tc.DeviceId))}]" : "";
        }

        public override void ClearHistoricValues()
        {
            base.ClearHistoricValues();
            HistoricTemperature.Reset();
            HistoricTemperatureSetPoints.Reset();
        }

        public override void AddLog(string property, double value)
        {
            if (property == nameof(Temperature))
                HistoricTemperature.Add(value);
            else if (property == nameof(TemperatureSetPoint))
                HistoricTemperatureSetPoints.Add(value);
        }

        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new Dictionary<string, (bool changeFlag, Units.Type unitType, string safeName, bool saveData)>
            {
                {nameof(Running), (false, default, null, false) },
                {nameof(Temperature), (true, Units.Type.Temperature, null, true) },
                {nameof(TemperatureSetPoint), (true, Units.Type.Temperature, null, true)}
            };
        }
        public override double GetLogMeasurement(string key)
        {
            return key switch
            {
                nameof(Running) => Running ? 1 : 0,
                nameof(Temperature) => Temperature,
                nameof(TemperatureSetPoint) => TemperatureSetPoint,
                _ => base.GetLogMeasurement(key),
            };
        }

        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            if (propertyValues == null) return;
            try
            {
                foreach (var property in propertyValues)
                {
                    switch (property.Key)
                    {
                        case nameof(PollingTime):
                            // A PollingTime that fails to parse throws, skips the rest of the
                            // values and base configuration, and is only logged.
                            PollingTime = int.Parse(property.Value);
                            break;
                        case nameof(ControlGroupIdList):
                            ControlGroupIdList = property.Value;
                            break;
                    }
                }
                base.ConfigureProperties(propertyValues);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Error configuring properties for {Nickname}", ex, "TEMPERATURE", true);
            }
        }

        public override string? GetSaveableValue(string propertyName)
        {
            if (propertyName == nameof(ControlGroupIdList))
            {
                // Rebuilds the id list from the members before saving, unless the group is empty
                // and a list is already stored.
                UpdateControlGroupList();
                return ControlGroupIdList;
            }
            else
                return base.GetSaveableValue(propertyName);
        }
       

        /// <summary>
        /// New groups start flagged as errored until something clears the flag.
        /// </summary>
        private bool _isIgnoredInGroup = true;
        public bool IsErroredInGroup { get => _isIgnoredInGroup; set => SetAndNotify(ref _isIgnoredInGroup, value); }

        private bool _hasExternalSensor;
        public bool HasExternalSensor { get => _hasExternalSensor; set => SetAndNotify(ref _hasExternalSensor, value); }
        private bool _useExternalSensor;
        public bool UseExternalSensor { get => _useExternalSensor; set => SetAndNotify(ref _useExternalSensor, value); }
        public ICommand RemoveExternalSensorCommand { get => throw new NotSupportedException(); }
        public override ObservableCollection<AlertedProperty>? AlertableProperties => _alertableProperties ?? base.AlertableProperties;
        private ITemperatureSensor? _externalSensor;

        #region Not Supported IDeviceBase Interface
        public decimal DisplayLocalMaxTemperatureStpt
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }


        #endregion
    }
}
