using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GeneralServices;
using CalsaLin;
using Pvcam;
using UIComponents;

namespace Autobench
{
    public class CameraSettingsViewModel : NotifiableBase
    {
        private readonly Timer cameraChecker;
        private readonly Dispatcher _dispatcher;
        private const double MINIMUM_CADENCE = 0.083;
        private bool _initName = false;
        private bool disposed = false;
        #region ViewModel Properties
        private double _exposure = 10;
        private double _currentExposure;
        private double _acquisitionInterval = 2;
        private double _currentAcqInterval;
        private AcqInterval _selectedIntervalUnit;
        private GainState _currentGainState;
        private GainState _selectedGainState;
        private string _currentBinSetting = "N/A";
        private ushort _selectedBinSetting;
        private int _selectedBinIndex = 0;
        private bool _isBinning;
        private string _StackOverride;
        private AcqTimerInterval _selectedTimerUnit;
        private int _timerDelay = 0;
        private TimeSpan _remainingTime;
        private DateTime _timerEndTime = DateTime.Now;
        private DateTime _TimerEndDate = DateTime.Now;
        private bool _hasExistingTimer;
        private bool _usingDateTime = false;
        private PortOption _selectedPortOption;
        private ObservableCollection<PortOption> _portOptions = null;

        #endregion

        public CameraSettingsViewModel()
        {
            IsBinning = false;
            // The first tick comes after 2 s, then every 500 ms on a thread-pool thread. The
            // callback does not touch bound state directly; it queues the work on the UI
            // dispatcher.
            cameraChecker = new Timer(RefreshCurrentCameraSettings, null, 2000, 500);
            // Must be created on the UI thread so that timer callbacks can marshal bound property
            // updates back to it.
            _dispatcher = Dispatcher.CurrentDispatcher;
            // The first binning option is selected by default, without going through the setter,
            // so nothing is sent to the camera during construction.
            _selectedBinSetting = BinningOptions.FirstOrDefault().Value;
            _selectedIntervalUnit = AcqInterval.Seconds;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Base disposal runs before the timer is stopped, so a tick already queued may
                    // still run during teardown.
                    base.Dispose(true);

                    cameraChecker.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Converts the UI acquisition interval (value + units) to seconds for internal logic.
        /// </summary>
        private static double IntervalToSeconds(double value, AcqInterval units)
        {
            return units switch
            {
                AcqInterval.Milliseconds => value / 1000.0,
                AcqInterval.Seconds => value,
                AcqInterval.Minutes => value * 60.0,
                _ => value
            };
        }

        protected override void CreateCommands()
        {
            ApplyExposureCommand = new RelayCommand(exp => ApplyExposure(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(ApplyExposureCommand));
            ApplyBinningCommand = new RelayCommand(exp => ApplyBinning(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(ApplyBinningCommand));
            ApplyGainCommand = new RelayCommand(exp => ApplyGain(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(ApplyGainCommand));
            ApplyIntervalCommand = new RelayCommand(exp => ApplyInterval(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(ApplyIntervalCommand));
            ApplyIntervalTimerCommand = new RelayCommand(exp => ApplyIntervalTimer(), _ => IsValidTimer(), nameof(ApplyIntervalTimerCommand));
            ResetTimerCommand = new RelayCommand(exp => ResetIntervalTimer(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any() && (TimerDelay > 0 || TimerEndDateTime > DateTime.Now), nameof(ResetTimerCommand));
            ApplyReadoutPortCommand = new RelayCommand(exp => ApplyReadoutPort(), _ => HardwareAbstraction.Instance.ConnectedCameras.Any(), nameof(ApplyReadoutPortCommand));
        }

        #region UI Bound methods

        /// <summary>
        /// Command to Apply a new camera exposure.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Apply new Exposure", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyExposureCommand { get; set; }

        /// <summary>
        /// Command to Apply a new camera binning.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Apply new Binning", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyBinningCommand { get; set; }

        /// <summary>
        /// Command to Apply a new camera gain.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Apply new Gain", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyGainCommand { get; set; }

        /// <summary>
        /// Command to Apply a new camera acquisition interval.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Apply new Interval", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyIntervalCommand { get; set; }

        /// <summary>
        /// Command to Apply a new camera acquisition interval timer
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Apply new Interval Timer", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyIntervalTimerCommand { get; set; }

        /// <summary>
        /// Command to Reset the current acquisition interval timer.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Reset Interval timer", Severity = LoggingSeverity.Medium)]
        public RelayCommand ResetTimerCommand { get; set; }

        /// <summary>
        /// Command to set camera readout port.
        /// </summary>
        [Loggable(Message = "CameraSettingsViewModel : Set Readout Port", Severity = LoggingSeverity.Medium)]
        public RelayCommand ApplyReadoutPortCommand { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Method to apply new exposure to camera.
        /// </summary>
        private async void ApplyExposure()
        {
            // If no cameras connected, return from this method.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any()) return;

            // Apply exposure.
            await ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).SetExposure(Exposure);
        }

        /// <summary>
        /// Method to apply new binning to camera.
        /// </summary>
        private void ApplyBinning()
        {
            // If no cameras connected, return from this method.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any()) return;

            // Apply binning.
            HardwareAbstraction.Instance.ConnectedCameras[0].SetBinning(SelectedBinSetting);
            // A bin value of 1 means no binning. Any other value counts as binning.
            IsBinning = SelectedBinSetting != 1;
        }

        /// <summary>
        /// Method to apply new gain to camera.
        /// </summary>
        private void ApplyGain()
        {
            // If no cameras connected, return from this method.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any()) return;

            // Apply gain.
            HardwareAbstraction.Instance.ConnectedCameras[0].SetGainState(SelectedGainState);
        }
        /// <summary>
        /// Method to apply new interval to camera.
        /// </summary>
        private void ApplyInterval()
        {
            // The minimum is enforced by the property setters. This method only converts the value
            // to seconds, keeps it at zero or above, and stores it as the run cadence.
            var seconds = Math.Max(0, IntervalToSeconds(AcquisitionInterval, SelectedIntervalUnit));
            ProjectExecution.Instance.ImageAcquisitionCadence = TimeSpan.FromSeconds(seconds);
            // Refreshes CanExecute on the commands, because their availability may depend on the
            // new cadence.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Method to apply new interval timer.
        /// </summary>
        private void ApplyIntervalTimer()
        {
            // Create timer and apply duration.
            ProjectExecution.Instance.SetAcquisitionTimerDuration(RetrieveTimerDueTime());
        }

        /// <summary>
        /// Method to Set camera readout port
        /// </summary>
        private void ApplyReadoutPort()
        {
            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0])?.SetPortOption(SelectedPortOption);
        }

        int RetrieveTimerDueTime()
        {
            // In date-time mode the due time is the milliseconds left until the chosen end. This
            // can be zero or negative if the end is already past, and the int cast truncates it.
            // In delay mode, a delay of 5 in Minutes gives 300000 ms. Any unit other than Minutes
            // is treated as seconds.
            return UsingDateTime ?
                (int)(TimerEndDateTime - DateTime.Now).TotalMilliseconds : 
                SelectedTimerUnit switch { 
                    AcqTimerInterval.Seconds => TimerDelay * 1000,
                    AcqTimerInterval.Minutes => TimerDelay * 60000,
                    _ => TimerDelay * 1000
                };
        }

        /// <summary>
        /// The delay and end are cleared before the run's timer is reset, so IsValidTimer turns
        /// false and the countdown stops showing.
        /// </summary>
        private void ResetIntervalTimer()
        {
            TimerDelay = 0;
            TimerEndDate = DateTime.Now;
            TimerEndTime = DateTime.Now;
            ProjectExecution.Instance.ResetAcquisitionTimer();
        }
        /// <summary>
        /// Method to update the view model camera settings.
        /// </summary>
        private void RefreshCurrentCameraSettings(object obj)
        {
            // Refresh current exposure
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
            {
                // When the camera disconnects, the port list is emptied so that it gets rebuilt
                // from the next camera that connects.
                if (PortOptions?.Any() == true)
                    _dispatcher.BeginInvoke((Action)(() => PortOptions.Clear()));
            }
            else
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    // Everything in this block runs on the dispatcher, after the tick that queued
                    // it. For that reason each read checks the camera connection again instead of
                    // trusting the earlier check.
                    try
                    {
                        // Keeps a cleared selection from leaving the bin index at -1.
                        if (SelectedBinIndex < 0) SelectedBinIndex = 0;
                        if (HardwareAbstraction.Instance.ConnectedCameras.Any() && CurrentExposure != ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).Exposure)
                            CurrentExposure = ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).Exposure;

                        if (HardwareAbstraction.Instance.ConnectedCameras.Any() && CurrentAcqInterval != ProjectExecution.Instance.ImageAcquisitionCadence.TotalSeconds)
                            CurrentAcqInterval = ProjectExecution.Instance.ImageAcquisitionCadence.TotalSeconds;

                        if (HardwareAbstraction.Instance.ConnectedCameras.Any() && CurrentBinSetting != HardwareAbstraction.Instance.ConnectedCameras[0].GetBinning())
                            CurrentBinSetting = HardwareAbstraction.Instance.ConnectedCameras[0].GetBinning();

                        // The stack name is read from the run only once per view model. After
                        // that, edits in this panel drive the run's name and not the other way
                        // round.
                        if (HardwareAbstraction.Instance.ConnectedCameras.Any() && !_initName)
                        {
                            StackOverride = ProjectExecution.Instance.ImageStackName;
                            _initName = true;
                        }

                        // The previous flag is captured so that the moment a run timer ends or is
                        // removed can be detected. On that transition the inputs are cleared.
                        var existTimer = HasExistingTimer;
                        HasExistingTimer = HardwareAbstraction.Instance.ConnectedCameras.Any() &&
                                           ProjectExecution.Instance.AcquisitionTimer != null;
                        if (existTimer && !HasExistingTimer)
                        {
                            TimerEndDate = DateTime.Now;
                            TimerEndTime = DateTime.Now;
                            TimerDelay = 0;
                        }

                        if (IsValidTimer())
                        {
                            // In delay mode the result always equals the full configured delay, so
                            // the display shows the set length and not a live countdown. Only
                            // date-time mode counts down.
                            RemainingTime = UsingDateTime ?
                                TimerEndDateTime - DateTime.Now :
                                DateTime.Now.AddMilliseconds(RetrieveTimerDueTime()) - DateTime.Now;
                        }

                        // Port options are loaded only when the list is null or empty. This
                        // happens once per connection and avoids resetting the user's port choice
                        // on every tick.
                        if (PortOptions == null || !PortOptions.Any())
                        {
                            PortOptions = new ObservableCollection<PortOption>(((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).PortOptions);
                            // The backing field is set directly so that picking the default does
                            // not go through the property setter. The notifications below then
                            // update the bindings.
                            _selectedPortOption = PortOptions.FirstOrDefault();

                            //Update Bindings
                            OnPropertyChanged(nameof(SelectedPortOption));
                            OnPropertyChanged(nameof(HasPortOptions));
                        }
                        // These are raised on every tick, even when the values have not changed,
                        // so the display always resyncs.
                        OnPropertyChanged(nameof(CurrentExposure));
                        OnPropertyChanged(nameof(CurrentAcqInterval));
                        OnPropertyChanged(nameof(CurrentBinSetting));
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and swallowed, so one bad refresh does not stop
                        // the ones that follow.
                        ErrorLogger.Error("Error Refreshing Camera Settings", ex, "CAMERA", true);
                    }
                }), DispatcherPriority.Background);
        }

        private bool IsValidTimer()
        {
            // The timer is valid in date-time mode only while the end is in the future, and in
            // delay mode only when the delay is positive.
            return HardwareAbstraction.Instance.ConnectedCameras.Any() &&
                   (UsingDateTime ? TimerEndDateTime > DateTime.Now : TimerDelay > 0);
        }
        #endregion


        #region View Bound properties

        /// <summary>
        /// Gets and Sets the definition for the ApplyExposureCommand.
        /// </summary>
        /// <remarks>The Exposure Time in ms.</remarks>
        public double Exposure
        {
            get => _exposure;
            set
            {
                // Prevent setting exposure >= current acquisition interval (convert to seconds using current units)
                if ((value / 1000.0) >= (IntervalToSeconds(AcquisitionInterval, SelectedIntervalUnit) * 0.9))
                {
                    AuditLogger.Warning("Exposure cannot be close to equal or higher than current acquisition interval.",
                        "GENERAL");
                    // Raising the notification without changing the field makes the bound control
                    // fall back to the value it had before the rejected input.
                    OnPropertyChanged(nameof(Exposure));
                }
                else
                {
                    // The camera is only updated once the new value has passed the interval check.
                    SetAndNotify(ref _exposure, value);

                    //Apply to camera
                    ApplyExposure();
                }
            }
        }

        /// <summary>
        /// Gets and Sets the definition for the value of the Current Exposure.
        /// </summary>
        /// <remarks>The Exposure Time in ms.</remarks>
        public double CurrentExposure
        {
            get => _currentExposure;
            set => SetAndNotify(ref _currentExposure, value);
        }

        /// <summary>
        /// Gets and Sets the definition for the ApplyAcquisitionIntervalCommand.
        /// </summary>
        /// <remarks>The Acquisition Interval in the selected interval units.</remarks>
        public double AcquisitionInterval
        {
            get => _acquisitionInterval;
            set
            {
                // Negative input is clamped to zero seconds before the shutter and minimum checks,
                // so it always ends up at the minimum cadence.
                var seconds = Math.Max(0, IntervalToSeconds(value, SelectedIntervalUnit));

                //If using Shutter on Acquisition, Unable to go lower than 2s
                if (HardwareAbstraction.Instance.ConnectedLightSources.Any() &&
                    ProjectExecution.Instance.LightSourceMode == LightSourceMode.ShutterOnAcquisition &&
                    seconds < 2)
                {
                    // The dialog is parented to an open CameraWindow if there is one, and to the
                    // main window otherwise, so it shows over the panel the user is working in.
                    var parentWindow = Application.Current.MainWindow;
                    foreach (Window window in Application.Current.Windows)
                    {
                        if (window.GetType() == typeof(CameraWindow))
                            parentWindow = window;
                    }

                    StandardDialog.GenerateInfoDialog(
                        "Shutter on Acquisition requires a minimum of 2 seconds between images.\n Adjust the time lapse interval to at least 2 seconds or change the light mode, and try again.",
                        450, 400, parentWindow);

                    // The rejected value is never stored. Notifying here resets the bound field to
                    // the previous interval, and nothing is applied to the run.
                    OnPropertyChanged(nameof(AcquisitionInterval));
                }
                else
                {
                    // The floor is enforced in seconds but stored in the selected unit. At
                    // MINIMUM_CADENCE of 0.083 s, that is 83 in milliseconds, 0.083 in seconds and
                    // about 0.00138 in minutes.
                    if (seconds < MINIMUM_CADENCE)
                    {
                        switch (SelectedIntervalUnit)
                        {
                            case AcqInterval.Milliseconds:
                                SetAndNotify(ref _acquisitionInterval, MINIMUM_CADENCE * 1000.0);
                                break;
                            case AcqInterval.Seconds:
                                SetAndNotify(ref _acquisitionInterval, MINIMUM_CADENCE);
                                break;
                            case AcqInterval.Minutes:
                                SetAndNotify(ref _acquisitionInterval, MINIMUM_CADENCE / 60.0);
                                break;
                        }
                    }
                    else
                        SetAndNotify(ref _acquisitionInterval, value);

                    // Apply the new interval
                    ApplyInterval();
                }
            }
        }

        /// <summary>
        /// Gets and Sets the definition for the value of the current Acquisition Interval.
        /// </summary>
        /// <remarks>The Acquisition Interval in seconds.</remarks>
        public double CurrentAcqInterval
        {
            get => _currentAcqInterval;
            set => SetAndNotify(ref _currentAcqInterval, value);
        }

        /// <summary>
        /// Gets the selectable acquisition interval units.
        /// </summary>
        public AcqInterval SelectedIntervalUnit
        {
            get => _selectedIntervalUnit;
            set
            {
                // The stored number is kept and read in the new unit, so changing the unit changes
                // the real interval. For example, 2 in Seconds becomes 2 ms in Milliseconds, which
                // is then raised to 83 ms, or to 2 s with Shutter on Acquisition.
                SetAndNotify(ref _selectedIntervalUnit, value);

                //Check if less than min
                if (Math.Max(0, IntervalToSeconds(AcquisitionInterval, SelectedIntervalUnit)) < MINIMUM_CADENCE)
                {
                    switch (value)
                    {
                        case AcqInterval.Milliseconds:
                            // The field is written directly, without SetAndNotify, and a single
                            // AcquisitionInterval notification is raised after the interval has
                            // been applied.
                            _acquisitionInterval = MINIMUM_CADENCE * 1000.0;
                            break;
                        case AcqInterval.Seconds:
                            _acquisitionInterval = MINIMUM_CADENCE;
                            break;
                        case AcqInterval.Minutes:
                            _acquisitionInterval = MINIMUM_CADENCE / 60.0;
                            break;
                    }
                }

                //If using Shutter on Acquisition, Unable to go lower than 2s
                if (HardwareAbstraction.Instance.ConnectedLightSources.Any() &&
                    ProjectExecution.Instance.LightSourceMode == LightSourceMode.ShutterOnAcquisition &&
                    IntervalToSeconds(AcquisitionInterval, SelectedIntervalUnit) < 2)
                    _acquisitionInterval = 2 / IntervalToSeconds(1, value);

                // This pushes the cadence to the run on every unit change, even when the number
                // did not need clamping.
                ApplyInterval();
                OnPropertyChanged(nameof(AcquisitionInterval));
            }
        }

        /// <summary>
        /// Gets and Sets the definition for the value of the Current Gain State.
        /// </summary>
        public GainState CurrentGainState
        {
            get => _currentGainState;
            set => SetAndNotify(ref _currentGainState, value);
        }

        /// <summary>
        /// Gets and Sets the definition for the value of the Selected Gain State.
        /// </summary>
        public GainState SelectedGainState
        {
            get => _selectedGainState;
            set
            {
                SetAndNotify(ref _selectedGainState, value);
                OnPropertyChanged(nameof(GainDescription));
            }
        }

        /// <summary>
        /// Gets and Sets the definition for the description of the Selected Gain State.
        /// </summary>
        public string GainDescription => EnumHelper.Description(SelectedGainState);

        /// <summary>
        /// Gets and Sets the definition for the value of the Current Bin Setting.
        /// </summary>
        public string CurrentBinSetting
        {
            get => _currentBinSetting;
            set => SetAndNotify(ref _currentBinSetting, value);
        }

        /// <summary>
        /// Gets and Sets the definition for the value of the Selected Bin Setting.
        /// </summary>
        public ushort SelectedBinSetting
        {
            get => _selectedBinSetting;
            set
            {
                SetAndNotify(ref _selectedBinSetting, value);
                ApplyBinning();
            }
        }

        public int SelectedBinIndex
        {
            get => _selectedBinIndex;
            set
            {
                SetAndNotify(ref _selectedBinIndex, value);
            }
        }

        /// <summary>
        /// Gets the definition for the available bin settings.
        /// </summary>
        public static Dictionary<string, ushort> BinningOptions => new() { { "Lossless 1x1", 1 }, { "Fast 2x2", 2 } };

        public bool IsBinning
        {
            get => _isBinning;
            set => SetAndNotify(ref _isBinning, value);
        }

        /// <summary>
        /// This is the image stack name that the camera should use for saving images. It takes precedence over the
        /// image nickname but most importantly the system time.
        /// </summary>
        public string StackOverride
        {
            get => _StackOverride;
            set
            {
                SetAndNotify(ref _StackOverride,
                    string.Join("", value.Split(SystemHelper.IllegalNicknameCharacters.ToArray())));
                // This pushes the sanitized name to the run, not the raw input.
                ProjectExecution.Instance.ImageStackName = StackOverride;
            }
        }

        public AcqTimerInterval SelectedTimerUnit
        {
            get => _selectedTimerUnit;
            set => SetAndNotify(ref _selectedTimerUnit, value);
        }

        public int TimerDelay
        {
            get => _timerDelay;
            set
            {
                SetAndNotify(ref _timerDelay, value);
                OnPropertyChanged(nameof(ShowTimeLength));
            }
        }

        public TimeSpan RemainingTime
        {
            get => _remainingTime;
            set => SetAndNotify(ref _remainingTime, value);
        }

        public DateTime TimerEndTime
        {
            get => _timerEndTime;
            set
            {
                SetAndNotify(ref _timerEndTime, value);
                OnPropertyChanged(nameof(TimerEndDateTime));
                OnPropertyChanged(nameof(ShowTimeLength));
            }
        }

        public DateTime TimerEndDate
        {
            get => _TimerEndDate;
            set
            {
                SetAndNotify(ref _TimerEndDate, value);
                // Setting TimerEndTime to the combined value keeps its time and raises its own
                // change notifications.
                TimerEndTime = TimerEndDateTime;//This is to signal the property changed
                OnPropertyChanged(nameof(TimerEndDateTime));
                OnPropertyChanged(nameof(ShowTimeLength));
            }
        }

        /// <summary>
        /// The date comes from TimerEndDate and the time of day from TimerEndTime. Milliseconds and
        /// the Kind setting are dropped. Throws only if those parts form an invalid DateTime, which
        /// they cannot, because both come from valid DateTimes.
        /// </summary>
        public DateTime TimerEndDateTime => new(TimerEndDate.Year, TimerEndDate.Month, TimerEndDate.Day, TimerEndTime.Hour, TimerEndTime.Minute, TimerEndTime.Second);

        public bool ShowTimeLength => IsValidTimer();

        public bool HasExistingTimer
        {
            get => _hasExistingTimer;
            set => SetAndNotify(ref _hasExistingTimer, value);
        }

        public bool UsingDateTime
        {
            get => _usingDateTime;
            set => SetAndNotify(ref _usingDateTime, value);
        }

        /// <summary>
        /// Gets and Sets the definition for the readout port being used
        /// </summary>
        public PortOption SelectedPortOption
        {
            get => _selectedPortOption;
            set => SetAndNotify(ref _selectedPortOption, value);
        }

        /// <summary>
        /// Gets and Sets the definition for the readout port being used
        /// </summary>
        public ObservableCollection<PortOption> PortOptions
        {
            get => _portOptions;
            set => SetAndNotify(ref _portOptions, value);
        }

        /// <summary>
        /// Check if the camera has more than 1 readout port.
        /// </summary>
        public bool HasPortOptions => PortOptions?.Count > 1;
        #endregion
    }
}
