/*
 * Displays one camera's live picture and its statistics, and turns toolbar commands into calls on
 * the shared acquisition and hardware singletons. Frames arrive on the first connected camera's
 * ImageChanged event, which decides whether to show the last saved image or the live stream and
 * then posts rate and timer figures to the UI dispatcher. Histogram bars come from a timer firing
 * every HISTOGRAM_UPDATE_INTERVAL ms, or from each saved frame while acquisition with an external
 * trigger is running. A second, one-shot timer is pushed back by every frame, and when it finally
 * fires the display is torn down as a hard disconnect. Camera attach and detach are driven only by
 * changes to the connected-camera collection, so the view model holds handlers on at most one
 * camera at a time.
 */
using GeneralServices;
using CalsaLin;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using UIComponents;

namespace Autobench
{
    /// <summary>
    /// Its members run on three kinds of threads: the UI thread, the camera's event thread and the
    /// two timers' pool threads. Work that touches the view is therefore pushed through _dispatcher
    /// or the application dispatcher.
    /// </summary>
    public class CameraDisplayBoxViewModel : NotifiableBase
    {
        #region Constructor

        /// <summary>
        /// The dispatcher is taken from the constructing thread, so the object must be built on the
        /// UI thread for later Invoke and BeginInvoke calls to land there. Both timers start
        /// stopped (Infinite due time and period). A camera already in the collection is not
        /// attached here; attachment waits for the next CollectionChanged.
        /// </summary>
        public CameraDisplayBoxViewModel()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;

            HardwareAbstraction.Instance.ConnectedCameras.CollectionChanged += ConnectedCameras_CollectionChanged;

            histogramTimer = new Timer(_ => ProcessImage(), null, Timeout.Infinite, Timeout.Infinite);

            // A super brute force thing to make sure it really really disconnects
            disconnectTimer = new Timer(_ => TestDisconnection(), null, Timeout.Infinite, Timeout.Infinite);
        }

        #endregion


        #region Overrides

        /// <summary>
        /// Timers are disposed first so no further histogram pass or disconnect test can fire
        /// against a half-torn-down object. A second call does nothing because of the disposed
        /// flag.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    histogramTimer?.Dispose();
                    disconnectTimer?.Dispose();

                    // Releases the camera's ImageChanged and PropertyChanged handlers so the
                    // camera no longer keeps this object alive or calls into it.
                    DetachCamera();

                    HardwareAbstraction.Instance.ConnectedCameras.CollectionChanged -= ConnectedCameras_CollectionChanged;

                    base.Dispose(true);
                }

                disposed = true;
            }
        }

        protected override void CreateCommands()
        {
            // Time lapse can be toggled only while a camera is active and no automatic time lapse
            // owns the acquisition. CanToggleTimeLapse is re-raised after each frame so the button
            // state follows the acquisition.
            ToggleTimeLapseCommand = new RelayCommand(
                async b => await ToggleTimeLapse(),
                _ => CanToggleTimeLapse,
                nameof(ToggleTimeLapseCommand));

            // Snapshots are blocked while a time lapse is running. The second lambda tests the
            // static IsTimeLapseRunning, which reads the acquisition singleton directly.
            TakeSnapshotCommand = new RelayCommand(
                async _ => await TakeSnapshot(),
                b => HasActiveCamera && !IsTimeLapseRunning,
                nameof(TakeSnapshotCommand));

            ApplyRoiCommand = new RelayCommand(
                box => ApplyRoi(box),
                b => true,
                nameof(ApplyRoiCommand));

            ResetRoiCommand = new RelayCommand(
                box => ResetRoi(),
                b => true,
                nameof(ResetRoiCommand));

            // Clearing the timer needs both a connected camera and an existing acquisition timer
            // on the execution singleton.
            ClearTimerCommand = new RelayCommand(
                exp => ClearIntervalTimer(),
                b => HardwareAbstraction.Instance.ConnectedCameras.Any() && ProjectExecution.Instance.AcquisitionTimer != null,
                nameof(ClearTimerCommand));

            ResetHistogramCommand = new RelayCommand(
                b => ResetHistogram(),
                b => true,
                nameof(ResetHistogramCommand));

            // The command limit (below 199) is looser than the property's own range, so the setter
            // does the real clamping. At 99 the command still runs, 100 is rejected, and the value
            // stays 99.
            IncrementAdjustmentCommand = new RelayCommand(
                i => IncrementHistAdjustment(),
                b => HistogramAdjustment < 199,
                nameof(IncrementAdjustmentCommand));

            // The command floor is -50, tighter than the setter's -99. Stepping from -49 reaches
            // -50 and then the command disables, although a direct binding can still set values
            // down to -99.
            DecrementAdjustmentCommand = new RelayCommand(
                b => DecrementHistAdjustment(),
                b => HistogramAdjustment > -50,
                nameof(DecrementAdjustmentCommand));
        }

        #endregion


        #region Properties

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Toggled Time lapse",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand ToggleTimeLapseCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Took Snapshot",
            Severity = LoggingSeverity.All)]
        public RelayCommand TakeSnapshotCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Applied ROI settings",
            Severity = LoggingSeverity.All)]
        public RelayCommand ApplyRoiCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Reset Roi values",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand ResetRoiCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Clear Camera Timer",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand ClearTimerCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Increment Histogram Autrostretch boundaries",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand IncrementAdjustmentCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Decrement Histogram Autrostretch boundaries",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand DecrementAdjustmentCommand { get; set; }

        [Loggable(
            Message = "CameraDisplayBoxViewModel : Reset Histogram Autrostretch",
            Severity = LoggingSeverity.Critical)]
        public RelayCommand ResetHistogramCommand { get; set; }

        /// <summary>
        /// Set true on attach and false when the collection empties or the disconnect timer fires.
        /// Both the snapshot and the toggle commands depend on it.
        /// </summary>
        public bool HasActiveCamera
        {
            get => _hasActiveCamera;
            set
            {
                _ = SetAndNotify(ref _hasActiveCamera, value);
            }
        }

        public bool IsLiveDisplay
        {
            get => _isLiveDisplay;
            set
            {
                _ = SetAndNotify(ref _isLiveDisplay, value);
            }
        }
        
        /// <summary>
        /// Shown image while the saved image is being mirrored. In live mode UpdateFrame writes the
        /// frame to ProjectExecution.LiveImage instead of here.
        /// </summary>
        public BitmapSource DisplayImage
        {
            get => _displayImage;
            set
            {
                _ = SetAndNotify(ref _displayImage, value);
            }
        }

        public ObservableCollection<ImageHistogramNode> ImageHistogram
        {
            get => _imageHistogram;
            set
            {
                _ = SetAndNotify(ref _imageHistogram, value);
            }
        }

        public int CurrentFrame
        {
            get => _currentFrame;
            set
            {
                _ = SetAndNotify(ref _currentFrame, value);
            }
        }

        /// <summary>
        /// Counts frames this view has handled. It is zeroed when exposure or ROI size change, and
        /// frames arriving while it is ahead of the camera's acquired total are ignored.
        /// </summary>
        public long DisplayedFrameCount
        {
            get => _displayedFrameCount;
            set
            {
                _ = SetAndNotify(ref _displayedFrameCount, value);
            }
        }

        public short ImageBitDepth
        {
            get => _imageBitDepth;
            set
            {
                _ = SetAndNotify(ref _imageBitDepth, value);
            }
        }

        public TimeSpan TimeElapsed
        {
            get => _timeElapsed;
            set
            {
                _ = SetAndNotify(ref _timeElapsed, value);
            }
        }
        
        public string DisplayUnits
        {
            get => _displayUnits;
            set
            {
                _ = SetAndNotify(ref _displayUnits, value);
            }
        }
        
        public double DisplayFrameRate
        {
            get => _displayFrameRate;
            set
            {
                _ = SetAndNotify(ref _displayFrameRate, value);
            }
        }

        public double ActualCameraFrameRate
        {
            get => _actualCameraFrameRate;
            set
            {
                _ = SetAndNotify(ref _actualCameraFrameRate, value);
            }
        }

        public double SaveImageRate
        {
            get => _saveImageRate;
            set
            {
                _ = SetAndNotify(ref _saveImageRate, value);
            }
        }

        public bool IsAcqTimerSet
        {
            get => _isAcqTimerSet;
            set
            {
                // The tooltip text depends on this flag, so its change is raised too.
                _ = SetAndNotify(ref _isAcqTimerSet, value);
                OnPropertyChanged(nameof(AcqToolTipText));
            }
        }

        public int HistogramMaxPoints
        {
            get => _histogramMaxPoints;
            set
            {
                _ = SetAndNotify(ref _histogramMaxPoints, value);
            }
        }

        public long HistogramMaxCount
        {
            get => _histogramMaxCount;
            set
            {
                _ = SetAndNotify(ref _histogramMaxCount, value);
            }
        }

        /// <summary>
        /// Values outside -99..99 are dropped, but PropertyChanged is still raised so a bound
        /// control that sent the bad value is pushed back to the stored one. Incrementing from 99
        /// leaves 99 in place and re-raises the notification.
        /// </summary>
        public double HistogramAdjustment
        {
            get => _histogramAdjustment;
            set
            {
                if (value < -99 || value > 99)
                {
                    OnPropertyChanged(nameof(HistogramAdjustment));
                    return;
                }
                else
                {
                    _ = SetAndNotify(ref _histogramAdjustment, value);
                }
            }
        }

        public double HistogramStartRange
        {
            get => _histogramStartRange;
            set
            {
                _ = SetAndNotify(ref _histogramStartRange, value);
            }
        }

        public double HistogramEndRange
        {
            get => _histogramEndRange;
            set
            {
                _ = SetAndNotify(ref _histogramEndRange, value);
            }
        }

        /// <summary>
        /// Changing the full-scale value also moves the histogram's end marker to it. For a 12-bit
        /// camera the attach code sets 4096, which becomes HistogramEndRange as well.
        /// </summary>
        public double ImageBitDepthScale
        {
            get => _imageBitDepthScale;
            set
            {
                _ = SetAndNotify(ref _imageBitDepthScale, value);
                HistogramEndRange = value;
            }
        }

        public bool IsAutoStretch
        {
            get => _isAutoStretch;
            set
            {
                _ = SetAndNotify(ref _isAutoStretch, value);
            }
        }

        public bool IsAutoStretchScaling
        {
            get => _isAutoStretchScaling;
            set
            {
                _ = SetAndNotify(ref _isAutoStretchScaling, value);
            }
        }

        /// <summary>
        /// Largest width that keeps the camera aspect ratio inside the display area. With width
        /// 800, height 400 and ratio 1.5, 800 &gt; 600, so the result is 600.
        /// </summary>
        public double MaxAllowableFrameWidth
        {
            get => CurrentDisplayWidth > CurrentDisplayHeight * _photoAspectRatio ?
                CurrentDisplayHeight * _photoAspectRatio :
                CurrentDisplayWidth;
        }

        /// <summary>
        /// Partner to the width rule. With the same 800 by 400 area and ratio 1.5, 400 &lt; 533.3,
        /// so the height stays 400 and the frame becomes 600 by 400.
        /// </summary>
        public double MaxAllowableFrameHeight
        {
            get => CurrentDisplayHeight < (CurrentDisplayWidth / _photoAspectRatio) ?
                CurrentDisplayHeight :
                CurrentDisplayWidth / _photoAspectRatio;
        }

        /// <summary>
        /// Width and height are set from the view; the derived maximum frame size only refreshes
        /// through UpdateFrameSizing or when a camera connects.
        /// </summary>
        public double CurrentDisplayWidth
        {
            get => _currentDisplayWidth;
            set
            {
                _ = SetAndNotify(ref _currentDisplayWidth, value);
            }
        }

        public double CurrentDisplayHeight
        {
            get => _currentDisplayHeight;
            set
            {
                _ = SetAndNotify(ref _currentDisplayHeight, value);
            }
        }

        public bool HasAppliedRoi
        {
            get => _hasAppliedRoi;
            set
            {
                _ = SetAndNotify(ref _hasAppliedRoi, value);
            }
        }
        
        /// <summary>
        /// Read from the acquisition singleton on every get, so it only refreshes in the view when
        /// its name is raised, as ToggleTimeLapse and UpdateImagingStats do.
        /// </summary>
        public string TimeLapseText => ProjectExecution.Instance.IsAcquisitionRunning ?
                "Stop Time Lapse" :
                "Start Time Lapse";

        public static bool IsTimeLapseRunning => ProjectExecution.Instance.IsAcquisitionRunning;

        /// <summary>
        /// A zero span means no timer is running. IsTimeRemaining and the tooltip are raised along
        /// with it.
        /// </summary>
        public TimeSpan AcqTimeRemaining
        {
            get => _acqTimeRemaining;
            set
            {
                _ = SetAndNotify(ref _acqTimeRemaining, value);
                OnPropertyChanged(nameof(IsTimeRemaining));
                OnPropertyChanged(nameof(AcqToolTipText));
            }
        }

        /// <summary>
        /// The flag is copied into ProjectExecution so code outside this view sees a forced camera
        /// loss. It is cleared again when a camera attaches.
        /// </summary>
        public bool IsDisconnectDetected
        {
            get => _isDisconnectDetected;
            set
            {
                _ = SetAndNotify(ref _isDisconnectDetected, value);
                ProjectExecution.Instance.IsForcedCameraDisconnectDetected = _isDisconnectDetected;
            }
        }

        public bool CanToggleTimeLapse => HasActiveCamera && !ProjectExecution.Instance.IsAutoTimeLapseRunning;

        public bool IsTimeRemaining => _acqTimeRemaining != TimeSpan.Zero;

        public string AcqToolTipText => IsAcqTimerSet ?
                "Start/Stop Image Acquisition with an automatic stop timer enabled." :
                "Start/Stop Image Acquistion to Disk";

        #endregion


        #region Private Methods

        /// <summary>
        /// Starts acquisition when idle. Otherwise it stops acquisition and restores the live
        /// display that the external-trigger path switched off. The later checks run after the
        /// start or stop has already happened.
        /// </summary>
        private async Task ToggleTimeLapse()
        {
            if (!ProjectExecution.Instance.IsAcquisitionRunning)
            {
                await ProjectExecution.Instance.StartImageAcquisition();
            }
            else
            {
                ProjectExecution.Instance.StopImageAcquisition();
                if (!IsLiveDisplay)
                    IsLiveDisplay = true;
            }

            // With no camera connected the method returns before the button-state notifications
            // are raised.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
                return;
            
            // In phase type 2 with acquisition not running (for example after the start above did
            // not take), the user is told to start a new run. The dialog is owned by the last open
            // CameraWindow found, or by the main window when none is open.
            if (ProjectExecution.Instance.CurrentPhase.PhaseTypeId == 2 &&
                !ProjectExecution.Instance.IsAcquisitionRunning)
            {
                var showOn = Application.Current.MainWindow;

                foreach (var win in Application.Current.Windows)
                {
                    if (win.GetType() == typeof(CameraWindow))
                        showOn = (Window)win;
                }

                StandardDialog.GenerateInfoDialog("Cannot record images in an Idle Run. Need to start a new Run.",
                    owner: showOn);

                return;
            }

            // These three getters read singleton state directly, so they have to be raised by hand
            // after the toggle.
            OnPropertyChanged(nameof(TimeLapseText));
            OnPropertyChanged(nameof(IsTimeLapseRunning));
            OnPropertyChanged(nameof(CanToggleTimeLapse));
        }

        /// <summary>
        /// Shares the idle-run guard and dialog-owner search with ToggleTimeLapse. Any exception
        /// from the snapshot is logged and not rethrown, so the async command never faults.
        /// </summary>
        private static async Task TakeSnapshot()
        {
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
                return;

            
            if (ProjectExecution.Instance.CurrentPhase.PhaseTypeId == 2 &&
                !ProjectExecution.Instance.IsAcquisitionRunning)
            {
                var showOn = Application.Current.MainWindow;

                foreach (var win in Application.Current.Windows)
                {
                    if (win.GetType() == typeof(CameraWindow))
                        showOn = (Window)win;
                }

                StandardDialog.GenerateInfoDialog("Cannot record images in an Idle Run. Need to start a new Run.",
                    owner: showOn);

                return;
            }

            try
            {
                await ProjectExecution.Instance.TakeSnapshot();
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Error trying to take Snapshot", ex, "CAMERA");
            }
        }

        /// <summary>
        /// The parameter must be a four-double tuple read as (x0, y0, x1, y1) corners. Anything
        /// else is silently ignored.
        /// </summary>
        private void ApplyRoi(object boundingBox)
        {
            if (boundingBox is not Tuple<double, double, double, double> b)
                return;

            // Origins are truncated to ushort, and sizes are corner differences passed through
            // RoundToMultiple with 4. For (10.7, 20, 330, 220) the camera gets X0 10, Y0 20, and
            // widths of 319.3 and 200 before rounding. Only the first connected camera is used,
            // and it must be a RetigaCamera or the cast throws.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
                return;

            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).ROI_X0 = (ushort)(b.Item1);
            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).ROI_Y0 = (ushort)(b.Item2);
            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).ROI_XSize = (ushort)MathHelper.RoundToMultiple(b.Item3 - b.Item1, 4);
            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).ROI_YSize = (ushort)MathHelper.RoundToMultiple((b.Item4 - b.Item2), 4);
            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).SetROI_Command.Execute(null);

            HasAppliedRoi = true;
        }

        /// <summary>
        /// Resets the ROI on the first camera only. The flag is cleared even though the reset's
        /// outcome is not checked.
        /// </summary>
        private void ResetRoi()
        {
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
                return;

            ((RetigaCamera)HardwareAbstraction.Instance.ConnectedCameras[0]).ResetROI_Command.Execute(null);

            HasAppliedRoi = false;
        }

        private static void ClearIntervalTimer()
        {
            ProjectExecution.Instance.ResetAcquisitionTimer();
        }

        private void IncrementHistAdjustment()
        {
            HistogramAdjustment++;
        }

        private void DecrementHistAdjustment()
        {
            HistogramAdjustment--;
        }

        /// <summary>
        /// Brings the histogram back to full scale with no adjustment and turns auto-stretch off.
        /// TestDisconnection calls it as part of its teardown.
        /// </summary>
        public void ResetHistogram()
        {
            HistogramStartRange = 0;
            HistogramEndRange = ImageBitDepthScale;
            HistogramAdjustment = 0;
            IsAutoStretch = false;
        }

        /// <summary>
        /// Safe to call repeatedly: after the first call _subscribedCamera is null and it returns
        /// at once.
        /// </summary>
        private void DetachCamera()
        {
            if (_subscribedCamera == null)
                return;

            _subscribedCamera.ImageChanged -= CameraDisplayBoxViewModel_ImageChanged;
            _subscribedCamera.PropertyChanged -= CameraDisplayBoxViewModel_PropertyChanged;
            _subscribedCamera = null;
        }

        /// <summary>
        /// Ignores senders that are not the camera collection. An empty collection tears down the
        /// display and stops both timers. Otherwise it attaches to the first camera, whatever the
        /// change was.
        /// </summary>
        private void ConnectedCameras_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender is not CameraManagedEventCollection cameras)
                return;

            if (!cameras.Any())
            {
                HasActiveCamera = false;
                DetachCamera();
                histogramTimer.Change(Timeout.Infinite, Timeout.Infinite);
                disconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
                DisplayImage = null;
                ImageHistogram?.Clear();
                HasAppliedRoi = false;
                ProjectExecution.Instance.LiveImage = null;

                OnPropertyChanged(nameof(CanToggleTimeLapse));

                // A camera removed with its forced-disconnect flag set is reported through
                // IsDisconnectDetected. An ordinary removal leaves the flag as it was.
                if (e.OldItems.Count > 0 && e.OldItems[0] is RetigaCamera c)
                {
                    if (c.IsForcedDisconnect)
                    {
                        IsDisconnectDetected = true;
                    }
                }
            }
            else
            {
                // Handlers on the previously tracked camera are detached before attaching to the
                // current first camera.
                DetachCamera();
                // Handlers go only on a RetigaCamera. A camera of another type still sets
                // HasActiveCamera and starts the histogram timer, but no frames arrive here from
                // it.
                if (cameras[0] is RetigaCamera camera)
                {
                    camera.ImageChanged += CameraDisplayBoxViewModel_ImageChanged;
                    camera.PropertyChanged += CameraDisplayBoxViewModel_PropertyChanged;
                    _subscribedCamera = camera;
                }
                HasActiveCamera = true;
                IsDisconnectDetected = false;
                // A zero or negative native ratio falls back to 1, so the MaxAllowableFrame
                // divisions never divide by zero.
                _photoAspectRatio = cameras[0].NativeAspectRatio <= 0 ? 1 : cameras[0].NativeAspectRatio;
                // Histogram passes start at once and repeat every HISTOGRAM_UPDATE_INTERVAL ms
                // until the collection empties, a disconnect is detected, or a saved frame takes
                // over.
                histogramTimer.Change(0, HISTOGRAM_UPDATE_INTERVAL);
                ImageBitDepth = cameras[0]?.BitDepth ?? ImageBitDepth;
                // Full scale is 2 raised to the bit depth; 16 bits gives 65536. Setting it also
                // moves HistogramEndRange.
                ImageBitDepthScale = (int)Math.Pow(2, ImageBitDepth);
                CommandManager.InvalidateRequerySuggested();

                OnPropertyChanged(nameof(MaxAllowableFrameWidth));
                OnPropertyChanged(nameof(MaxAllowableFrameHeight));

                // The frame-rate stopwatch restarts on every attach. lastDisplayFrameTicks is not
                // reset, so the first interval after reconnect can be off.
                frameCounter.Restart();
            }
        }

        /// <summary>
        /// Zeroing the count on exposure or ROI-size change lets frames through the count check
        /// again once the camera's own counts move on.
        /// </summary>
        private void CameraDisplayBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not RetigaCamera c)
                return;

            if (e.PropertyName == "Exposure" ||
                e.PropertyName == "ROI_XSize" ||
                e.PropertyName == "ROI_YSize")
                DisplayedFrameCount = 0;

            // The failure dialog is shown synchronously on the UI thread, so this camera-event
            // thread waits until Invoke has run the block.
            if (e.PropertyName == nameof(RetigaCamera.IsImageAcqFailed) && c.IsImageAcqFailed)
            {
                _dispatcher.Invoke(() =>
                {
                    var showOn = Application.Current.MainWindow;

                    foreach (var win in Application.Current.Windows)
                    {
                        if (win.GetType() == typeof(CameraWindow))
                            showOn = (Window)win;
                    }

                    var message = $"Camera has failed to save an Image to disc in at least 2x the Image Acquisition Time " +
                        $"({ProjectExecution.Instance.ImageAcquisitionCadence.TotalMilliseconds} ms). " +
                        $"No Images are being recorded for this Run.";

                    StandardDialog.GenerateInfoDialog(message, owner: showOn);
                });
            }
        }

        /// <summary>
        /// Runs on the camera's event thread. A 1 ms TryEnter means a frame arriving while the
        /// previous one is still being handled is dropped rather than queued.
        /// </summary>
        private void CameraDisplayBoxViewModel_ImageChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Monitor.TryEnter(_imageCopyLock, 1))
            {
                try
                {
                    if (sender is not RetigaCamera camera)
                        return;

                    // Only the display-frame notification carries a new picture; other names on
                    // this event are ignored, and their disconnect timer is not pushed back.
                    if (e.PropertyName != "DisplayImageFrame")
                        return;

                    // Each frame puts the disconnect check off; a camera that sends no frame for
                    // twice its exposure plus 5 s is taken as lost.
                    disconnectTimer.Change((int)(camera.Exposure * 2) + 5000, Timeout.Infinite);

                    // A display count ahead of the camera's own total, which can follow a
                    // camera-side counter reset, skips the frame until the camera catches up.
                    if (DisplayedFrameCount > camera.TotalAcquiredFrameCount)
                        return;

                    // The warning is logged on every frame while the flag stays set, and
                    // processing continues normally.
                    if (camera.IsAccessViolationOccured)
                    {
                        AuditLogger.Warning("MAJOR ERROR IN CAMERA (CameraDisplayVM) " +
                            "SHUTDOWN AUTOBENCH", "GENERAL");
                    }

                    // If acquisition is running we want to display the saved image and not stack up a
                    // queue of newly generated images that wont get displayed because the ui thread is saturated
                    if (ProjectExecution.Instance.LightSourceMode == LightSourceMode.ExternalTrigger &&
                        LoggingControl.LastSavedImage != null &&
                        ProjectExecution.Instance.IsAcquisitionRunning)
                    {
                        if(IsLiveDisplay)  // signals its a normal camera mode
                            IsLiveDisplay = false;
                        
                        // Showing the saved image instead of the live one keeps the display
                        // matched to what was written to disk. IsLiveDisplay is turned back on by
                        // ToggleTimeLapse when acquisition stops.
                        UpdateShutterOnAcqFrame(camera);
                    }


                    else if (ProjectExecution.Instance.LightSourceMode != LightSourceMode.ExternalTrigger ||
                        !ProjectExecution.Instance.IsAcquisitionRunning)
                    {
                        UpdateFrame(camera);
                    }

                    // Update UI

                    UpdateImagingStats(camera);
                }
                #region Catches

                catch (Exception ex)
                {
                    ErrorLogger.Error("Error with Camera Display", ex, "CAMERA");
                }
                #endregion

                finally
                {
                    Monitor.Exit(_imageCopyLock);
                }
            }
            else
            {
                Debug.WriteLine("Skipping frame as current frame is locked in processing.");
            }
        }

        /// <summary>
        /// Queued at background priority so saved-image updates yield to input and rendering. The
        /// histogram timer is stopped once, and lightChangedOn keeps it stopped while ProcessImage
        /// is driven by each saved frame instead.
        /// </summary>
        private void UpdateShutterOnAcqFrame(RetigaCamera camera)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Timer.Change returns true on success, which sets the flag. Later saved
                    // frames then skip this call.
                    if (!lightChangedOn)
                        lightChangedOn = histogramTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    // set the bitmap source to that of the saved image 
                    DisplayImage = LoggingControl.LastSavedImage;
                    // calculate the new statistics for that image
                    ProcessImage();
                }
                catch (Exception ex)
                {
                    ErrorLogger.Error("Error with Camera Display, Dispatcher 1", ex, "CAMERA");
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// First undoes the saved-image mode: if UpdateShutterOnAcqFrame stopped the timer, fresh
        /// stats are loaded and the timer restarts. After that it updates the image and the rate
        /// figures.
        /// </summary>
        private void UpdateFrame(RetigaCamera camera)
        {
            if (lightChangedOn)
            {
                _currentImageStats = camera.PreviousStats;
                histogramTimer.Change(0, HISTOGRAM_UPDATE_INTERVAL);
                lightChangedOn = false;
            }

            try
            {
                // During an automatic time lapse the saved image is shown even on this path.
                // Otherwise the live frame goes to the acquisition singleton rather than to
                // DisplayImage.
                if(!ProjectExecution.Instance.IsAutoTimeLapseRunning)
                {
                    // Set the bitmap source to that of the camera Image Stream
                    // since it is not being displaying the Saved Image
                    ProjectExecution.Instance.LiveImage = camera.HighResDisplayImageFrame.Bitmap;
                }
                else
                {
                    // set the bitmap source to that of the saved image (which is the same if ExternalTrigger)
                    DisplayImage = LoggingControl.LastSavedImage;
                }

                // Incremented on the camera thread, so this setter's change notification is raised
                // from there too.
                DisplayedFrameCount++;

                var timenow = frameCounter.ElapsedTicks;

                // Stores the ticks since the previous displayed frame. The queue is built with
                // room for 100 values.
                displayFrameRateValues.Enqueue(timenow - lastDisplayFrameTicks);
                lastDisplayFrameTicks = timenow;

                // The rate waits for more than 3 intervals. With an average interval of 333,333
                // ticks the result is 10,000,000 / 333,333, about 30 frames per second.
                if (displayFrameRateValues.Count > 3)
                    DisplayFrameRate = TimeSpan.TicksPerSecond / displayFrameRateValues.Average();

                ActualCameraFrameRate = camera.FrameRate;

                _currentImageStats = camera.PreviousStats;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Error with Camera Display, Dispatcher 2", ex, "CAMERA");
            }
        }

        /// <summary>
        /// Posted at background priority and reads singletons on the UI thread. It ends by raising
        /// the hand-refreshed button properties and requerying commands so the toolbar follows each
        /// frame.
        /// </summary>
        private void UpdateImagingStats(RetigaCamera camera)
        {
            _dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var seconds = ProjectExecution.Instance.ImageAcquisitionCadence.TotalSeconds;
                    // A cadence of 2 s gives 0.5 images per second. Below 1 s the rate comes from
                    // LoggingControl instead.
                    SaveImageRate = seconds >= 1 ? 1 / seconds : LoggingControl.GetImageSaveRate();
                    CurrentFrame = camera.CurrentFrame;
                    TimeElapsed = TimeSpan.FromSeconds(ProjectExecution.Instance.SecondTimeElapsed);
                    DisplayUnits = camera.Units.TimeDisplay;
                    IsAcqTimerSet = ProjectExecution.Instance.AcquisitionDuration > 0;
                    // Remaining time is the timer's due time minus local now, so it can go
                    // negative if a frame arrives after the due time has passed.
                    AcqTimeRemaining = ProjectExecution.Instance.AcquisitionTimer == null ?
                        TimeSpan.Zero :
                        ProjectExecution.Instance.AcqTimerDueTime - DateTime.Now;
                    OnPropertyChanged(nameof(TimeLapseText));
                    OnPropertyChanged(nameof(IsTimeLapseRunning));
                    OnPropertyChanged(nameof(CanToggleTimeLapse));
                    CommandManager.InvalidateRequerySuggested();
                }
                catch (Exception ex)
                {
                    ErrorLogger.Error("Error with Camera Display, Dispatcher 3", ex, "CAMERA");
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Called from the timer thread or from the dispatcher, and returns early when there is no
        /// histogram data or no camera. The heavy work runs on the thread pool, so property changes
        /// from it come from a pool thread.
        /// </summary>
        private void ProcessImage()
        {
            if (_currentImageStats?.Histogram == null || _currentImageStats.Histogram.Length == 0)
                return;

            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
                return;

            
            Task.Run(() =>
            {
                try
                {
                    // The checksum is read before generation and compared afterwards, to spot a
                    // picture that has stopped changing.
                    var currentSum = ImageHelper.CurrentHistogramSum;
                    var histo = ImageHelper.GenerateHistogram(_currentImageStats.Histogram,
                        ImageBitDepth, out int maxCount, false);

                    // Each pass builds a new collection and replaces the old one rather than
                    // editing it in place.
                    ImageHistogram = new ObservableCollection<ImageHistogramNode>(histo);

                    // Autostretch writes the backing fields by ref, bypassing the setters, which
                    // is why start and end are raised explicitly below.
                    if (IsAutoStretch)
                    {
                        ImageHelper.Autostretch(_currentImageStats,
                            ref _histogramStartRange,
                            ref _histogramEndRange, HistogramAdjustment);
                    }

                    HistogramMaxCount = maxCount;
                    // The plot size is chosen by bin count: fewer than 257 bins gives 258 points,
                    // anything larger gives 1026.
                    HistogramMaxPoints = _currentImageStats.Histogram.Length < 257 ? 258 : 1026;
                    OnPropertyChanged(nameof(ImageHistogram));
                    OnPropertyChanged(nameof(HistogramStartRange));
                    OnPropertyChanged(nameof(HistogramEndRange));

                    // The counter counts consecutive passes with an unchanged checksum. Once it
                    // exceeds 10 (about 2.2 s at the 200 ms interval), every further unchanged
                    // pass logs a warning until the sum changes.
                    if (currentSum == ImageHelper.CurrentHistogramSum)
                        histogramSumEqualCounter++;
                    else
                        histogramSumEqualCounter = 0;

                    if (histogramSumEqualCounter > 10)
                        AuditLogger.Warning($"Histogram CheckSum Hasnt Changed: {ImageHelper.CurrentHistogramSum}", "GENERAL");
                }
                #region Catches
                catch (Exception ex)
                {
                    ErrorLogger.Warning("Error processing image histogram", ex, "CAMERA");
                }
                #endregion
            });
        }

        /// <summary>
        /// Runs when the disconnect timer expires, meaning no display frame arrived in time. All
        /// teardown is marshalled to the UI thread, and each step has its own try so one failure
        /// does not skip the rest.
        /// </summary>
        private void TestDisconnection()
        {
            ErrorLogger.Critical("Camera not responding/disconnected improperly, probably was unplugged.", null, "CAMERA");

            try
            {
                _dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Fresh empty stats stop ProcessImage from redrawing the last frame's
                        // histogram. The histogram timer is stopped next.
                        _currentImageStats = new ImageStats(16385);
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting _currentImageStats failed.", e, "CAMERA");
                    }

                    try
                    {
                        histogramTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting histogramTimer failed.", e, "CAMERA");
                    }

                    try
                    {
                        DisplayImage = null;
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting DisplayImage failed.", e, "CAMERA");
                    }

                    try
                    {
                        ImageHistogram?.Clear();
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting ImageHistogram failed.", e, "CAMERA");
                    }

                    try
                    {
                        HasActiveCamera = false;
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting HasActiveCamera failed.", e, "CAMERA");
                    }

                    try
                    {
                        ResetHistogram();
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("ResetHistogram failed.", e, "CAMERA");
                    }

                    try
                    {
                        IsDisconnectDetected = true;
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Resetting IsDisconnectDetected failed.", e, "CAMERA");
                    }

                    try
                    {
                        if (this != null)
                        {
                            // Listeners get the event before the camera list is refreshed, so they
                            // see the torn-down state first.
                            HardDisconnectDetected?.Invoke(this, null);
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Invoking HardDisconnectDetected failed.", e, "CAMERA");
                    }

                    try
                    {
                        // Asks the factory to rescan. Any change it makes to the connected
                        // collection comes back through ConnectedCameras_CollectionChanged.
                        CameraFactory.Instance.RefreshCameraList();
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("CameraFactory.RefreshCameraList failed.", e, "CAMERA");
                    }
                });
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Resetting camera things dispatcher failed.", e, "CAMERA");
            }
        }

        /// <summary>
        /// Re-raises the derived sizes after the view has changed CurrentDisplayWidth or
        /// CurrentDisplayHeight, since those setters do not raise them.
        /// </summary>
        public void UpdateFrameSizing()
        {
            OnPropertyChanged(nameof(MaxAllowableFrameHeight));
            OnPropertyChanged(nameof(MaxAllowableFrameWidth));
        }

        #endregion


        #region Fields

        /// <summary>
        /// Raised with null event args from TestDisconnection on the UI thread.
        /// </summary>
        public event EventHandler HardDisconnectDetected;

        private readonly Dispatcher _dispatcher;

        #region Timings

        /// <summary>
        /// Times displayed frames for DisplayFrameRate; restarted on each camera attach.
        /// </summary>
        private readonly Stopwatch frameCounter = new();
        private long lastDisplayFrameTicks = 0;

        /// <summary>
        /// Shared by the timer callback, the frame handler and teardown. Its Change calls switch
        /// between timer-driven and saved-frame-driven histogram updates.
        /// </summary>
        private readonly Timer histogramTimer;
        /// <summary>
        /// One-shot; every accepted display frame moves its due time forward, so it fires only
        /// after a gap.
        /// </summary>
        private readonly Timer disconnectTimer;

        private int histogramSumEqualCounter = 0;
        private const int HISTOGRAM_UPDATE_INTERVAL = 200;

        /// <summary>
        /// Recent frame-to-frame intervals in stopwatch ticks; their average gives
        /// DisplayFrameRate.
        /// </summary>
        private readonly FixedSizeConcurrentQueue<long> displayFrameRateValues = new(100);

        #endregion

        /// <summary>
        /// Replaced by the camera's stats on each frame, and with a new instance on disconnect. The
        /// pool-thread histogram pass reads whatever instance is current.
        /// </summary>
        private ImageStats _currentImageStats = new(16385);

        private bool _hasActiveCamera = false;
        private bool _isLiveDisplay;
        private BitmapSource _displayImage;
        /// <summary>
        /// True while saved-image display has stopped the histogram timer. UpdateFrame clears it
        /// and restarts the timer.
        /// </summary>
        private bool lightChangedOn = false;
        /// <summary>
        /// Held only through TryEnter in the frame handler, so the frame handler never blocks.
        /// </summary>
        private readonly object _imageCopyLock = new();
        private ObservableCollection<ImageHistogramNode> _imageHistogram;
        private int _currentFrame;
        private long _displayedFrameCount;
        private short _imageBitDepth;
        private TimeSpan _timeElapsed;
        private string _displayUnits;
        private double _displayFrameRate;
        private double _actualCameraFrameRate;
        private double _saveImageRate;
        private bool _isAcqTimerSet;
        private int _histogramMaxPoints;
        private long _histogramMaxCount = 16384;
        private double _histogramAdjustment = 0;
        private double _histogramStartRange;
        private double _histogramEndRange;
        private double _imageBitDepthScale;
        private bool _isAutoStretch;
        private bool _isAutoStretchScaling = true;
        private double _currentDisplayWidth;
        private double _currentDisplayHeight;
        private bool _hasAppliedRoi;
        private TimeSpan _acqTimeRemaining = TimeSpan.Zero;
        private bool _isDisconnectDetected;
        private bool disposed = false;
        /// <summary>
        /// Starts at 1 so the frame-size getters work before any camera attaches.
        /// </summary>
        private double _photoAspectRatio = 1;
        /// <summary>
        /// The one camera whose events are attached; null when none is.
        /// </summary>
        private RetigaCamera _subscribedCamera;

        #endregion
    }
}
