using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using GeneralServices;
using Pvcam;
using PvcamCamera = Pvcam.Camera;

namespace CalsaLin;

/// <summary>
/// A Retiga camera on the PVCAM SDK. Connect opens it by serial number; Start runs the live loop,
/// which reads frames one after another, keeps the latest with its statistics, renders it for
/// display and raises ImageChanged. AcquireSavableImage takes the next frame as the one to save.
/// Exposure is in milliseconds; the ROI is given in pixels of the frame shown.
/// </summary>
public class RetigaCamera : CameraBase, ICamera
{
    private const int FrameRateSamples = 20;

    private PvcamCamera camera;
    private readonly object frameLock = new();
    private byte[] lastFrame;
    private Size lastFrameSize;
    private long framesSeen;
    private byte[] savableFrame;
    private readonly Queue<double> frameIntervals = new();
    private CancellationTokenSource liveLoop;
    private Task liveTask;
    private bool savingEnabled;
    private double exposure = DEFAULT_EXPOSURE;
    private ushort binning = 1;
    private uint gain = 1;
    private ushort roiX0, roiY0, roiXSize, roiYSize;

    public RetigaCamera()
    {
        BrandName = "Retiga";
    }

    public override string Type { get; protected set; } = "Retiga";

    /// <summary>Serial numbers of the cameras plugged in.</summary>
    public static List<string> AvailableCameras => PvcamCamera.GetCameraNames();

    public event PropertyChangedEventHandler ImageChanged;
    public event CameraDisconnectedHandler CameraForcedDisconnected;

    #region Frames

    /// <summary>The frame last taken for saving, 16-bit grey.</summary>
    public DirectBitmap SavableImageFrame { get; set; }

    /// <summary>The latest frame for display: 48-bit RGB with the counts, scaled to 16 bits, in its first channel.</summary>
    public DirectBitmap HighResDisplayImageFrame { get; private set; }

    public DirectBitmap DisplayImageFrame { get => HighResDisplayImageFrame; set => HighResDisplayImageFrame = value; }

    /// <summary>Histogram and levels of the latest frame.</summary>
    public ImageStats PreviousStats { get; private set; }

    public short BitDepth => camera?.BitDepth ?? 16;

    /// <summary>Least time in ms from one live frame to the next.</summary>
    public int ImagePollTime { get; set; } = 70;

    public bool HasCamera => camera?.IsOpen == true;
    public bool CameraIsDisconnecting { get; private set; }
    public bool IsForcedDisconnect { get; private set; }

    /// <summary>The live loop stopped on a driver fault other than a lost camera.</summary>
    public bool IsAccessViolationOccured { get; private set; }

    #endregion

    #region Settings

    public double Exposure { get => exposure; private set => SetAndNotify(ref exposure, value); }

    /// <summary>Gain state: 1 for full pixel depth, 2 for low luminescence.</summary>
    public uint Gain
    {
        get => gain;
        set
        {
            if (camera != null) camera.Gain = (int)value;
            SetAndNotify(ref gain, value);
        }
    }

    public ushort ROI_X0 { get => roiX0; set => SetAndNotify(ref roiX0, value); }
    public ushort ROI_Y0 { get => roiY0; set => SetAndNotify(ref roiY0, value); }
    public ushort ROI_XSize { get => roiXSize; set => SetAndNotify(ref roiXSize, value); }
    public ushort ROI_YSize { get => roiYSize; set => SetAndNotify(ref roiYSize, value); }

    public IReadOnlyList<PortOption> PortOptions => camera?.PortOptions ?? [];

    public async Task SetExposure(double exposureMs)
    {
        if (!HasCamera) return;
        await Task.Run(() => camera.ExposureMs = exposureMs);
        Exposure = exposureMs;
        LastCameraMessage = $"Exposure {exposureMs} ms";
    }

    public string GetBinning() => $"{binning}x{binning}";

    public void SetBinning(ushort bin)
    {
        if (camera != null) camera.Binning = bin;
        binning = bin;
        LastCameraMessage = $"Binning {GetBinning()}";
    }

    public short GetGainState() => (short)(Gain - 1);

    public void SetGainState(GainState state) => Gain = (uint)state + 1;

    public void SetPortOption(PortOption option)
    {
        if (!HasCamera || option == null) return;
        camera.Port = option;
        LastCameraMessage = $"Readout port {option}";
    }

    /// <summary>
    /// Reads out the ROI box drawn on the frame shown, scaled by the binning that frame was read
    /// with: Set ROI puts the camera back to 1x1 before this.
    /// </summary>
    protected override void SetROI()
    {
        if (!HasCamera || ROI_XSize == 0 || ROI_YSize == 0) return;
        var shown = camera.Region;
        int bin;
        lock (frameLock) bin = lastFrameSize.Width > 0 ? (int)Math.Round((double)shown.Width / lastFrameSize.Width) : camera.Binning;
        camera.Region = ((ushort)(shown.X0 + ROI_X0 * bin), (ushort)(shown.Y0 + ROI_Y0 * bin), (ushort)(ROI_XSize * bin), (ushort)(ROI_YSize * bin));
        LastCameraMessage = $"ROI {camera.Region}";
    }

    /// <summary>Reads out the whole sensor again.</summary>
    protected override void ResetROI()
    {
        if (!HasCamera) return;
        camera.Region = (DefaultROI_X0, DefaultROI_Y0, DefaultROI_XSize, DefaultROI_YSize);
        LastCameraMessage = "ROI reset";
    }

    #endregion

    #region Connection and acquisition

    /// <summary>Opens the camera, reads what it is and gives it the current settings.</summary>
    public void Connect(string serialNumber)
    {
        camera = PvcamCamera.Open(serialNumber);
        Name = serialNumber;
        SerialNumber = camera.SerialNumber;
        ProductName = camera.ProductName;
        ChipName = camera.ChipName;
        FirmwareVersionMajor = (ushort)(camera.FirmwareVersion >> 8);
        FirmwareVersionMinor = (ushort)(camera.FirmwareVersion & 0xFF);
        SensorSizeX = camera.SensorWidth;
        SensorSizeY = camera.SensorHeight;
        SensorPixelSizeX = SensorPixelSizeY = camera.PixelSize;
        DefaultROI_XSize = camera.SensorWidth;
        DefaultROI_YSize = camera.SensorHeight;
        NativeAspectRatio = (double)camera.SensorWidth / camera.SensorHeight;
        Nickname = $"{BrandName} {serialNumber}";
        camera.ExposureMs = Exposure;
        camera.Binning = binning;
        camera.Gain = (int)gain;
        CameraIsDisconnecting = false;
        IsSuccessfullyConnected = true;
        LastCameraMessage = "Connected";
    }

    /// <summary>Starts the live loop.</summary>
    public void Start()
    {
        if (!HasCamera || liveTask is { IsCompleted: false }) return;
        liveLoop = new CancellationTokenSource();
        var token = liveLoop.Token;
        liveTask = Task.Run(() => RunLive(token));
    }

    /// <summary>Stops the live loop once its frame is done.</summary>
    public async Task Stop()
    {
        liveLoop?.Cancel();
        if (liveTask != null) await liveTask;
    }

    private void RunLive(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        long lastFrameMs = 0, lastRateMs = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!GrabFrame()) return;
                RenderDisplayFrame();
            }
            catch (Exception e)
            {
                IsAccessViolationOccured = true;
                ErrorLogger.Critical($"Camera {Nickname} stopped on a driver fault", e, "CAMERA");
                MajorCameraErrorOccured(this, EventArgs.Empty);
                return;
            }

            long now = clock.ElapsedMilliseconds;
            frameIntervals.Enqueue(now - lastFrameMs);
            if (frameIntervals.Count > FrameRateSamples) frameIntervals.Dequeue();
            lastFrameMs = now;
            if (now - lastRateMs >= 1000)
            {
                FrameRate = CalculateFrameRate();
                lastRateMs = now;
            }
            long wait = ImagePollTime - (clock.ElapsedMilliseconds - now);
            if (wait > 0) token.WaitHandle.WaitOne((int)wait);
        }
    }

    /// <summary>Frames per second over the last frames' intervals.</summary>
    public override double CalculateFrameRate() =>
        frameIntervals.Count == 0 || frameIntervals.Average() <= 0 ? 0 : 1000 / frameIntervals.Average();

    /// <summary>
    /// Reads one frame and its statistics. A camera lost while reading raises
    /// CameraForcedDisconnected and gives false.
    /// </summary>
    public bool GrabFrame()
    {
        byte[] frame;
        int width, height;
        try
        {
            frame = camera.AcquireFrame(out width, out height);
        }
        catch (PvcamException e)
        {
            if (CameraIsDisconnecting) return false;
            ErrorLogger.Error($"Camera {Nickname} was lost", e, "CAMERA");
            IsForcedDisconnect = true;
            camera.Close();
            CameraForcedDisconnected?.Invoke(this, new CameraDisconnectedEventArgs(camera.FrameNumber, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            return false;
        }

        int levels = 1 << BitDepth;
        var pixels = new ushort[width * height];
        var stats = new ImageStats(levels) { Histogram = frame.ConvertImageByteDataToUShortHistogram(ref pixels, levels) };
        stats.FillAggregateHistogramStats();
        lock (frameLock)
        {
            lastFrame = frame;
            lastFrameSize = new Size(width, height);
            PreviousStats = stats;
            framesSeen++;
            TotalAcquiredFrameCount++;
            Monitor.PulseAll(frameLock);
        }
        return true;
    }

    private void RenderDisplayFrame()
    {
        byte[] frame;
        Size size;
        lock (frameLock)
        {
            frame = lastFrame;
            size = lastFrameSize;
        }
        var display = HighResDisplayImageFrame;
        if (display == null || display.Width != size.Width || display.Height != size.Height)
        {
            HighResDisplayImageFrame = new DirectBitmap(size, PixelFormat.Format48bppRgb);
            display?.Dispose();
        }
        HighResDisplayImageFrame.FrameToBMP(frame, size, PL_IMAGE_FORMATS.PL_IMAGE_FORMAT_MONO16, BitDepth, true);
        ImageChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayImageFrame)));
    }

    /// <summary>
    /// The next frame to come: from the live loop while it runs, else read now. Null when none
    /// comes.
    /// </summary>
    private (byte[] Frame, Size Size) NextFrame()
    {
        if (liveTask is not { IsCompleted: false })
        {
            if (!HasCamera || !GrabFrame()) return (null, default);
            lock (frameLock) return (lastFrame, lastFrameSize);
        }
        var deadline = DateTime.UtcNow.AddMilliseconds(Exposure * 2 + 5000);
        lock (frameLock)
        {
            long next = framesSeen + 1;
            while (framesSeen < next)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(frameLock, left)) return (null, default);
            }
            return (lastFrame, lastFrameSize);
        }
    }

    /// <summary>The next frame as event data, for a single capture; null when the camera gives none.</summary>
    public Task<ImageAcquiredEventArgs> CaptureSingleImage() => Task.Run(() =>
    {
        var (frame, size) = NextFrame();
        return frame == null ? null : new ImageAcquiredEventArgs(frame, size.Width, size.Height, BitDepth);
    });

    public void EnableSaving() => savingEnabled = true;

    public void DisableSaving() => savingEnabled = false;

    /// <summary>Takes the next frame as SavableImageFrame, while saving is enabled.</summary>
    public void AcquireSavableImage()
    {
        if (!savingEnabled)
        {
            AuditLogger.Warning($"Camera {Nickname}: no image taken, saving is not enabled", "CAMERA");
            return;
        }
        var (frame, size) = NextFrame();
        if (frame == null)
        {
            LastCameraMessage = "No frame came for saving";
            return;
        }
        lock (frameLock) savableFrame = frame;
        if (SavableImageFrame == null || SavableImageFrame.Width != size.Width || SavableImageFrame.Height != size.Height)
        {
            SavableImageFrame?.Dispose();
            SavableImageFrame = new DirectBitmap(size, PixelFormat.Format16bppGrayScale);
        }
        int rowBytes = size.Width * 2;
        for (int y = 0; y < size.Height; y++)
            Buffer.BlockCopy(frame, y * rowBytes, SavableImageFrame.Bits, y * SavableImageFrame.Stride, rowBytes);
    }

    /// <summary>Counts the savable frame's pixels by value; values past the array's end count in its last bin.</summary>
    public void FillHistogramBytes(long[] histogram)
    {
        Array.Clear(histogram);
        byte[] frame;
        lock (frameLock) frame = savableFrame;
        if (frame == null) return;
        for (int i = 0; i + 1 < frame.Length; i += 2)
            histogram[Math.Min(histogram.Length - 1, frame[i] | frame[i + 1] << 8)]++;
    }

    public override async Task DisconnectCamera()
    {
        CameraIsDisconnecting = true;
        await Stop();
        camera?.Close();
        await base.DisconnectCamera();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CameraIsDisconnecting = true;
            liveLoop?.Cancel();
            camera?.Close();
        }
        base.Dispose(disposing);
    }

    #endregion
}
