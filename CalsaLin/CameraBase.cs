/* ------------------------------------------------------------------ 

Base class for all cameras.

It provides the basic properties and methods that all cameras should have.
such as snapshotNum, imageStackNum, and autoStretch.

 * */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GeneralServices;

namespace CalsaLin
{
    /// <summary>
    /// Shared base for cameras. Most properties raise change notification through SetAndNotify, and
    /// derived cameras override the acquisition, ROI and frame-rate hooks.
    /// </summary>
    public abstract class CameraBase : DeviceBase
    {
        /// <summary>
        /// Marks that Dispose(bool) has run, so a second call does nothing.
        /// </summary>
        private bool disposed = false; // Set when Dispose has been called / On true, Dispose has been called.
        private int currentFrame = 0;
        private int snapshotNum = 0;
        private int imageStackNum = 0;
        private bool autoStretch = false;
        private double nativeAspectRatio = 1.2; // by default, 1.2 (not used)
        private double frameRate = 0;
        private string lastcameramessage = "Initializing...";
        private ushort defaultROI_XSize;
        private ushort defaultROI_YSize;
        private ushort defaultROI_X0;
        private ushort defaultROI_Y0;



        #region Commandable Stuff

        #region Commands

        private ICommand _applyCameraNicknameCommand;

        /// <summary>
        /// Each command is created on first access and then cached, so bindings always get the same
        /// instance.
        /// </summary>
        [Loggable(Message = "CameraBase : Apply new Camera nickname", Severity = LoggingSeverity.Low)]
        public ICommand ApplyCameraNicknameCommand => _applyCameraNicknameCommand ?? (_applyCameraNicknameCommand = new RelayCommand(param => this.ApplyNickname(param), "ApplyCameraNicknameCommand"));

        private ICommand _zoomIn;

        [Loggable(Message = "CameraBase : Zoom in camera", Severity = LoggingSeverity.Medium)]
        public ICommand ZoomInCommand => _zoomIn ?? (_zoomIn = new RelayCommand(_=>ZoomIn(), "ZoomInCommand"));

        private ICommand _zoomOut;

        [Loggable(Message = "CameraBase : Zoom out camera", Severity =LoggingSeverity.Medium)]
        public   ICommand ZoomOutCommand => _zoomOut ?? (_zoomOut = new RelayCommand(_=>ZoomOut(), "ZoomOutCommand"));

        public event EventHandler AcquistionTimerFinished;

        public event EventHandler CameraErrorOccured;

        private ICommand _setROI;

        [Loggable(Message = "CameraBase : Set Camera ROI", Severity = LoggingSeverity.Low)]
        public ICommand SetROI_Command => _setROI ?? (_setROI = new RelayCommand(param => this.SetROI(), "SetROI_Command"));

        private ICommand _resetROI;

        [Loggable(Message = "CameraBase : Reset Camera ROI", Severity = LoggingSeverity.Medium)]
        public ICommand ResetROI_Command => _resetROI ?? (_resetROI = new RelayCommand(param => this.ResetROI(), "ResetROI_Command"));

        #endregion


        #endregion

        /// <summary>
        /// The most recent statistics calculated from the last acquired image.
        /// </summary>
        protected ImageStats _currentImageStats;

        public ImageStats CurrentImageStats
        {
            get => this._currentImageStats;
            set
            {
                // SetAndNotify stores the value and raises change notification, so bound views
                // update.
                this.SetAndNotify(ref _currentImageStats, value);
            }
        }

        /// <summary>
        /// The statistics of the last image that was either processed in some way or recorded.
        /// </summary>
        protected ImageStats _currentOptimizedStats;

        protected ImageStats _previousImageStats;

        /// <summary>
        /// Count of frames processed by CameraBase with respect to current ROI or recording.
        /// </summary>
        public int CurrentFrame { get => this.currentFrame; set { this.SetAndNotify(ref currentFrame, value); } }

        /// <summary>
        /// The Lifetime Acquired Frames.
        /// </summary>
        public Int64 TotalAcquiredFrameCount { get; set; }

        public int SnapshotNum { get => this.snapshotNum; set { this.SetAndNotify(ref this.snapshotNum, value); } }
        public int ImageStackNum { get => this.imageStackNum; set { this.SetAndNotify(ref this.imageStackNum, value); } }

        public bool AutoStretch
        {
            get { return autoStretch; }
            set
            {
                SetAndNotify(ref autoStretch, value);
            }
        }

        protected CameraBase()
        {
        }

        /// <summary>
        /// These default ROI properties are plain fields and raise no change notification, so bound
        /// views do not see later changes.
        /// </summary>
        public ushort DefaultROI_XSize { get => defaultROI_XSize; set => defaultROI_XSize = value; }
        public ushort DefaultROI_YSize { get => defaultROI_YSize; set => defaultROI_YSize = value; }
        public ushort DefaultROI_X0 { get => defaultROI_X0; set => defaultROI_X0 = value; }
        public ushort DefaultROI_Y0 { get => defaultROI_Y0; set => defaultROI_Y0 = value; }

        /// <summary>
        /// Logs the error first, then forwards the event with this camera as sender and the
        /// original args.
        /// </summary>
        public virtual void MajorCameraErrorOccured(object sender, EventArgs e)
        {
            ErrorLogger.Error("Camera Raised a Device Error", null, "CAMERA", true);

            CameraErrorOccured?.Invoke(this, e);
        }

        /// <summary>
        /// The base version disposes through DeviceBase and returns an already completed task, so
        /// callers that await it continue at once.
        /// </summary>
        public virtual System.Threading.Tasks.Task DisconnectCamera()
        {
            base.Dispose();
            return System.Threading.Tasks.Task.CompletedTask; //uninmplemented stand-in
        }

        public string LastSnapshotName { get; set; }

        /// <summary>
        /// Returns true if startup complete, otherwise returns false.
        /// </summary>
        /// <returns></returns>
        public virtual bool StartContinuousAcquisition()
        {
            // The base version reports success without touching hardware; real cameras override
            // this.
            return true;
        }

        public virtual bool StartSingleAcquisitionLoop() { return true; }

        public virtual async System.Threading.Tasks.Task<bool> StopAcquisition()
        {
            // Completes synchronously with true.
            return await System.Threading.Tasks.Task.FromResult(true);
        }



        public double FrameRate { get => frameRate; protected set => SetAndNotify(ref frameRate, value); }
        public string LastCameraMessage { get => this.lastcameramessage; set { SetAndNotify(ref this.lastcameramessage, value); } }

        public double Temperature { get => _temperature; set => SetAndNotify(ref _temperature, value); }
        public short TempSetpoint { get => _tempSetpoint; set => SetAndNotify(ref _tempSetpoint, value); }
        /// <summary>
        /// Model is kept equal to ProductName on every set.
        /// </summary>
        public string ProductName { get => _productName; set { SetAndNotify(ref _productName, value); Model = value; } }

        public DateTimeOffset LastUpdated { get => _lastUpdated; set => SetAndNotify(ref _lastUpdated, value); }

        /// <summary>
        /// Attempts to carry out a snapshot operation using the camera.
        /// @For class writers. Functional cameras MUST set IsImageAcqFailed to true when no new images were actually recieved.
        /// The method should also return immediately if already in acquisition mode, but IsImageAcqFailed should still be set to true.
        /// </summary>
        public bool IsImageAcqFailed { get => _isImageAcqFailed; set => SetAndNotify(ref _isImageAcqFailed, value); }

        private double _temperature;
        private short _tempSetpoint;
        private DateTimeOffset _lastUpdated;
        private bool _isImageAcqFailed;

        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Camera;
        public override string DisplayUnits => "";

        public override void CheckAlerts()
        {
        }

        /// <summary>
        /// Calculate frame rate using a MBF algorithm.
        /// 
        /// Implement this using your currently accumulated time from individual frames. This will give you frame rate at the ppoint the frame is accepted, which may or may not correspond to Bitmap ready.
        /// 
        /// Although this method is more technically accurate than just stopwatch, it is currently not used since framerate overestimations are more frequent than underestimations.
        /// </summary>
        /// <returns></returns>
        public virtual double CalculateFrameRate()
        {
            // The base version always reports 0.
            return 0;
        }

        /// <summary>
        /// Nickname := a psuedo-user editable version of the canonical camera name.
        /// 
        /// Invariants:
        /// * No length limitiation.
        /// * For all characters, none is an illegal character.
        /// * The default nickname is just the derived class name.
        /// </summary>
        /// <param name="name"></param>
        private void ApplyNickname(object name)
        {
            // Anything that is not a string, including null, leaves the nickname unchanged.
            string new_name = name as string;

            if (new_name == null) return;

            // Splitting on the illegal characters and joining with "" drops every occurrence. If
            // '?' is in the set, "a?b" becomes "ab". Input made only of illegal characters gives
            // an empty nickname.
            Nickname = String.Join("", new_name.Split(SystemHelper.IllegalNicknameCharacters.ToArray()));//strips out illegal characters
        }


        private static void ZoomIn()
        {
            return;
        }

        private static void ZoomOut()
        {

            return;
        }

        /// <summary>
        /// Empty hook for SetROI_Command; derived cameras supply the behaviour.
        /// </summary>
        protected virtual void SetROI()
        {
        }

        /// <summary>
        /// Empty hook for ResetROI_Command; the DefaultROI_* values are there for overrides to
        /// restore.
        /// </summary>
        protected virtual void ResetROI()
        {
        }

        ///
        /// Dispose.
        ///
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup through the base runs only when disposing is true. The flag is set
            // either way, so repeat calls do nothing.
            if (!this.disposed) // Boilerplate
            {
                if (disposing) // Clean up managed and unmanaged resources.
                {
                    base.Dispose(true);
                }

                disposed = true;
            }
        }

        private string _productName = "";

        public string PartNumber { get; set; } = "";
        public ushort SensorSizeX { get; set; } = 0;
        public ushort SensorSizeY { get; set; } = 0;
        public ushort SensorPixelSizeX { get; set; } = 0;
        public ushort SensorPixelSizeY { get; set; } = 0;
        public ushort SensorPixelDistanceX { get; set; } = 0;
        public ushort SensorPixelDistanceY { get; set; } = 0;
        public string ChipName { get; set; } = "";
        public string SystemName { get; set; } = "";
        public string VendorName { get; set; } = "";

        public ushort FirmwareVersionMajor { get; set; } = 0;

        public ushort FirmwareVersionMinor { get; set; } = 0;

        /// <summary>
        /// Gets or sets the native aspect ratio of the camera.
        /// Default ratio is 1.2:1.
        /// </summary>
        public double NativeAspectRatio { get =>nativeAspectRatio;
            // No change notification is raised here, unlike most other properties.
            set {
                nativeAspectRatio = value;
            }
        }

        public const double LIGHT_ON_BUFFER_TIME = 0.5;

        /// <summary>
        /// Exposure time, in milliseconds
        /// </summary>
        public const uint DEFAULT_EXPOSURE = 10;

        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            // Every key listed here must also be handled in GetLogMeasurement, or the lookup falls
            // through to the base.
            return new Dictionary<string, (bool, Units.Type, string, bool)>
                {
                    { "ImageStackNum", (true, Units.Type.NONE, null, false) },
                    { "CurrentFrame", (true, Units.Type.NONE, null, false)},
                    { "SnapshotNum", (true, Units.Type.NONE, null, false) }
                };
        }

        public override double GetLogMeasurement(string key)
        {
            return key switch
            {
                "ImageStackNum" => this.ImageStackNum,
                "CurrentFrame" => this.CurrentFrame,
                "SnapshotNum" => this.SnapshotNum,
                _ => base.GetLogMeasurement(key),
            };
        }

    }

    /// <summary>
    /// Carries the last frame number and camera timestamp known when the camera disconnected.
    /// </summary>
    public class CameraDisconnectedEventArgs : EventArgs
    {
        public CameraDisconnectedEventArgs(long cameraFrameNumber, long cameraTimeStamp)
        {
            this.CameraFrameNumber = cameraFrameNumber;
            this.CameraTimeStamp = cameraTimeStamp;
        }

        public long CameraFrameNumber { get; set; }
        public long CameraTimeStamp { get; set; }
    }

}
