/*
 * Declares the camera contract and its option enums: interval units for acquisition and for the
 * timer, a two-state gain choice, and the disconnect event delegate. ICamera exposes image frames,
 * region-of-interest bounds, counters, events and UI commands, plus connect, start and capture
 * calls. Stop, DisconnectCamera and CaptureSingleImage return tasks that must be awaited for
 * completion.
 */
using System.ComponentModel;
using System.Windows.Input;
using GeneralServices;
using System.Threading.Tasks;

namespace CalsaLin
{
    /// <summary>
    /// Aliases share values with the short names, for example Milliseconds equals ms, which is 0.
    /// Enum.ToString on such a value may return either name, and the shared Description text keeps
    /// the display the same.
    /// </summary>
    public enum AcqInterval
    {
        [Description("milliseconds")]
        ms,

        [Description("seconds")]
        s,

        [Description("minutes")]
        min,

        // Other names callers use for the members above.
        [Description("milliseconds")]
        Milliseconds = ms,
        [Description("seconds")]
        Seconds = s,
        [Description("minutes")]
        Minutes = min,
    }

    /// <summary>
    /// AcqTimerInterval.s is 0 while AcqInterval.s is 1, so a numeric cast between the two enums
    /// shifts the unit.
    /// </summary>
    public enum AcqTimerInterval
    {
        [Description("seconds")]
        s,

        [Description("minutes")]
        min,

        // Other names callers use for the members above.
        [Description("seconds")]
        Seconds = s,
        [Description("minutes")]
        Minutes = min,
    }

    /// <summary>
    /// State_1 is 0, so an unassigned GainState holds State_1.
    /// </summary>
    public enum GainState
    {
        [Description("Full pixel depth for moderate sensitivity.")]
        State_1,

        [Description("Half pixel depth for low luminesncence.")]
        State_2,
    }

    public delegate void CameraDisconnectedHandler(object sender, CameraDisconnectedEventArgs e);

    public interface ICamera : IDeviceBase
    { 
        // Accessors
        DirectBitmap SavableImageFrame { get; set; }
        DirectBitmap DisplayImageFrame { get; set; }
        double Exposure { get; }
        uint Gain { get; set; }
        double NativeAspectRatio { get; set; }
        double FrameRate { get; }
        /// <summary>
        /// The ROI bounds are ushort, so each origin and size is limited to 0 through 65535.
        /// </summary>
        ushort ROI_X0 { get; set; }
        ushort ROI_Y0 { get; set; }
        ushort ROI_XSize { get; set; }
        ushort ROI_YSize { get; set; }
        int CurrentFrame { get; set; }
        int SnapshotNum { get; set; }
        int ImageStackNum { get; set; }
        string LastCameraMessage { get; }
        short BitDepth { get; }
        string LastSnapshotName { get; set; }

        event PropertyChangedEventHandler ImageChanged;
        event CameraDisconnectedHandler CameraForcedDisconnected;
        event EventHandler AcquistionTimerFinished;
        event EventHandler CameraErrorOccured;

        int ImagePollTime { get; set; }
        bool IsImageAcqFailed { get; set; }
        bool AutoStretch { get; set; }

        ICommand ZoomInCommand { get; }
        ICommand ZoomOutCommand { get; }
        ICommand SetROI_Command { get; }
        ICommand ResetROI_Command { get; }

        void Connect(string serialNumber);
        void Start();
        Task Stop();
        void EnableSaving();
        void DisableSaving();
        Task DisconnectCamera();
        /// <summary>
        /// Binning is read back as a string but written as a ushort, so a round trip needs parsing.
        /// </summary>
        string GetBinning();
        void SetBinning(ushort bin);
        short GetGainState();
        void SetGainState(GainState bin);
        void AcquireSavableImage();
        Task<ImageAcquiredEventArgs> CaptureSingleImage();
        double CalculateFrameRate();
    }
}
