using System.Collections.Concurrent;
using System.Globalization;
using BitMiracle.LibTiff.Classic;
using GeneralServices;
using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// Logs on disk under LogLocation, in a folder per bench, client, project, test, run and
    /// phase (CurrentLogFolder): a CSV file of measurements per device, and the camera's image
    /// stacks and snapshots, whose stacks are recorded in the database.
    /// </summary>
    public class LoggingControl
    {
        private static readonly Lazy<LoggingControl> instance = new(() => new LoggingControl());
        public static LoggingControl Instance => instance.Value;

        /// <summary>
        /// One device's log file and the measurement columns it was started with.
        /// </summary>
        private sealed class DeviceLog
        {
            public string Path;
            public List<string> Columns;
        }

        private static readonly ConcurrentDictionary<IDeviceBase, DeviceLog> deviceLogs = new();
        private static readonly ConcurrentQueue<double> imageSaveTimes = new();
        private static object uiDispatcher;
        private static object lastSavedImage;
        private static string currentLogSubfolder;
        private static long measurementCount;
        private static Run currentRun;
        private static Phase currentPhase;
        private RawImageStack currentStack;

        public static string Version { get; set; } = "";

        /// <summary>
        /// Id of the first measurement this session logs; each later one is numbered one lower.
        /// </summary>
        public static long startTestMeasurementId;

        public static string LogLocation { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autobench", "DeviceLogs");

        public static bool IsLoggingPaused { get; set; }

        /// <summary>
        /// The folder of the current run and phase under LogLocation; LogLocation itself until
        /// SetLoggingInfo is called.
        /// </summary>
        public static string CurrentLogFolder => Path.Combine(LogLocation, currentLogSubfolder ?? "");

        public static void SetUidispatcher(System.Windows.Threading.Dispatcher dispatcher) => uiDispatcher = dispatcher;

        /// <summary>
        /// The last camera frame saved, for display; it is frozen on the UI thread so that any
        /// thread can read it.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource LastSavedImage
        {
            get => (System.Windows.Media.Imaging.BitmapSource)lastSavedImage;
            set
            {
                if (value is { CanFreeze: true, IsFrozen: false })
                {
                    if (uiDispatcher is System.Windows.Threading.Dispatcher dispatcher)
                        dispatcher.Invoke(value.Freeze);
                    else
                        value.Freeze();
                }
                lastSavedImage = value;
            }
        }

        #region Run context

        /// <summary>
        /// Sets the run and phase the logs belong to; their names make up CurrentLogFolder.
        /// </summary>
        public static void SetLoggingInfo(Client client, Project project, Test test, Run run, Phase phase, TestType testType,
            RunType runType, PhaseType phaseType, Bench bench, Employee employee)
        {
            currentRun = run;
            currentPhase = phase;
            currentLogSubfolder = Path.Combine(
                HALib.MakeValidFileName(bench?.Name ?? Environment.MachineName),
                HALib.MakeValidFileName(client?.Name ?? "No Client"),
                HALib.MakeValidFileName(project?.Name ?? "No Project"),
                HALib.MakeValidFileName($"{test?.Name ?? "No Test"} {testType?.Type}".Trim()),
                HALib.MakeValidFileName($"Run {run?.RunId} {run?.Name} {runType?.Type}".Trim()),
                HALib.MakeValidFileName($"Phase {phase?.PhaseId} {phaseType?.Type}".Trim()));
            AuditLogger.Info($"Logging to {CurrentLogFolder} (operator {employee?.FirstName} {employee?.LastName})");
        }

        #endregion

        #region Device logs

        /// <summary>
        /// Appends the device's measurements, under the next measurement id, to its log file,
        /// starting the file (with a header of the measurements it has now) the first time.
        /// </summary>
        public static void LogDevice(IDeviceBase device)
        {
            if (IsLoggingPaused || device == null)
                return;
            var measurements = device.GetLogMeasurements();
            var log = deviceLogs.GetOrAdd(device, d => new DeviceLog
            {
                Path = Path.Combine(CurrentLogFolder, "Devices", HALib.MakeValidFileName($"{d.GetLogTitle()} {DateTime.Now:yyyyMMdd-HHmmss}.csv")),
                Columns = measurements.Keys.ToList(),
            });
            lock (log)
            {
                if (!File.Exists(log.Path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(log.Path));
                    File.WriteAllText(log.Path, "MeasurementId,UnixTime," + string.Join(",", log.Columns.Select(c => $"{c} ({measurements.GetValueOrDefault(c).Units})")) + Environment.NewLine);
                }
                var values = log.Columns.Select(c => measurements.TryGetValue(c, out var m) ? m.Value.ToString(CultureInfo.InvariantCulture) : "");
                long measurementId = startTestMeasurementId - Interlocked.Increment(ref measurementCount) + 1;
                File.AppendAllText(log.Path, $"{measurementId},{HALib.UnixTime().ToString("F3", CultureInfo.InvariantCulture)},{string.Join(",", values)}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// The device's next measurements go to a new file.
        /// </summary>
        public static void StartNewLog(IDeviceBase device) => deviceLogs.TryRemove(device, out _);

        /// <summary>
        /// Every logged device starts a new file, in the current folder.
        /// </summary>
        public static void StartNewLogs() => deviceLogs.Clear();

        /// <summary>
        /// Stops logging the device.
        /// </summary>
        public static void RemoveDevice(IDeviceBase device) => deviceLogs.TryRemove(device, out _);

        /// <summary>
        /// A device is logged when one of its logged properties changes, and the new value joins
        /// the device's history (the graphs' data).
        /// </summary>
        private static void LogOnLoggedProperty(IDeviceBase device, string propertyName)
        {
            if (device.GetDetailedPropertiesList().ContainsKey(propertyName))
            {
                device.AddLog(propertyName, device.GetLogMeasurement(propertyName));
                LogDevice(device);
            }
        }

        public static void PumpLog(IPump pump, string propertyName) => LogOnLoggedProperty(pump, propertyName);

        public static void PressureSensorLog(IPressureSensor pressureSensor, string propertyName) => LogOnLoggedProperty(pressureSensor, propertyName);

        public static void TemperatureControllerLog(ITemperatureController temperatureController, string propertyName) => LogOnLoggedProperty(temperatureController, propertyName);

        public static void MicroscopeLog(IMicroscope microscope, string propertyName) => LogOnLoggedProperty(microscope, propertyName);

        /// <summary>
        /// Records in the database that the device is connected now.
        /// </summary>
        public static void UpdateDeviceLastSeen(IDeviceBase device)
        {
            if (device.DeviceId == null)
                return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            DatabaseContainer.Write(ctx => ctx.Device.Where(d => d.DeviceId == device.DeviceId).ExecuteUpdate(s => s.SetProperty(d => d.DateLastSeen, now)));
        }

        /// <summary>
        /// Saves the device's nickname in the database and notes the change in the audit log.
        /// </summary>
        public static void LogNicknameChange(IDeviceBase device)
        {
            if (device.DeviceId == null)
                return;
            int changed = DatabaseContainer.Write(ctx => ctx.Device.Where(d => d.DeviceId == device.DeviceId && d.Nickname != device.Nickname)
                .ExecuteUpdate(s => s.SetProperty(d => d.Nickname, device.Nickname)));
            if (changed > 0)
                AuditLogger.Info($"Device {device.DeviceId} is now called {device.Nickname}", "GENERAL");
        }

        #endregion

        #region Images

        /// <summary>
        /// Saves the camera frame, 16-bit grey, as a TIFF file at the path. GDI+ cannot encode
        /// that format, so its rows are handed to the TIFF writer below.
        /// </summary>
        public static void LogNativeFrame(System.Drawing.Bitmap frame, string path)
        {
            var data = frame.LockBits(new System.Drawing.Rectangle(0, 0, frame.Width, frame.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, frame.PixelFormat);
            var bits = new byte[data.Stride * frame.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bits, 0, bits.Length);
            frame.UnlockBits(data);
            LogNativeFrame(bits, frame.Width, frame.Height, data.Stride, path);
        }

        /// <summary>
        /// Saves rows of 16-bit grey pixels (little-endian, stride bytes apart) as an uncompressed
        /// TIFF file at the path.
        /// </summary>
        public static void LogNativeFrame(byte[] bits, int width, int height, int stride, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                for (int y = 0; y < height; y++)
                    tiff.WriteScanline(bits, y * stride, y, 0);
            }
            imageSaveTimes.Enqueue(HALib.UnixTime());
            while (imageSaveTimes.Count > 10)
                imageSaveTimes.TryDequeue(out _);
        }

        /// <summary>
        /// Frames saved per second over the last ten saves; 0 before two are saved.
        /// </summary>
        public static double GetImageSaveRate()
        {
            var times = imageSaveTimes.ToArray();
            return times.Length < 2 || times[^1] <= times[0] ? 0 : (times.Length - 1) / (times[^1] - times[0]);
        }

        /// <summary>
        /// Records a new image stack of the current run and phase in the database; its frames go
        /// to a folder named after it.
        /// </summary>
        public async Task<RawImageStack> DetermineNewRawImageStackIDAsync(RawImageStack stack)
        {
            stack.RunId = currentRun?.RunId is > 0 ? currentRun.RunId : null;
            stack.PhaseId = currentPhase?.PhaseId is > 0 ? currentPhase.PhaseId : null;
            stack.DateTimeStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            currentStack = await DatabaseContainer.InsertRawImageStack(stack);
            return currentStack;
        }

        /// <summary>
        /// The file of the camera's current frame in the current stack.
        /// </summary>
        public string GetImageStackName(ICamera camera, IMicroscope microscope, string stackName) =>
            Path.Combine(CurrentLogFolder, "Images", HALib.MakeValidFileName($"{stackName} ({currentStack?.RawImageStackId})"),
                HALib.MakeValidFileName($"{stackName}_{camera.CurrentFrame:D6}{MicroscopePosition(microscope)}.tif"));

        /// <summary>
        /// The file of the camera's current snapshot; it becomes the camera's last snapshot.
        /// </summary>
        public string GetSnapshotPath(ICamera camera, IMicroscope microscope, string stackName)
        {
            camera.LastSnapshotName = Path.Combine(CurrentLogFolder, "Snapshots",
                HALib.MakeValidFileName($"{stackName}_{camera.SnapshotNum:D4}{MicroscopePosition(microscope)}.tif"));
            return camera.LastSnapshotName;
        }

        /// <summary>
        /// The next frames need a new stack.
        /// </summary>
        public void ResetImageStack() => currentStack = null;

        private static string MicroscopePosition(IMicroscope microscope) => microscope == null ? "" : string.Create(CultureInfo.InvariantCulture,
            $"_X{microscope.XYStage?.CurrentXPosition}_Y{microscope.XYStage?.CurrentYPosition}_Z{microscope.ZStage?.CurrentZPosition}_O{microscope.ObjectiveTurret?.CurrentObjectivePosition}_C{microscope.CubeSlider?.CurrentCubePosition}");

        #endregion
    }
}
