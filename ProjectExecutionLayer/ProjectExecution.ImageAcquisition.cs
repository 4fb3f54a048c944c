/*
 * Drives image capture for a project run in three ways. A background loop grabs and logs a frame
 * at a set cadence, a triggered path grabs one frame under a lock, and a one-off snapshot waits
 * until the camera histogram changes before saving. The start methods take the first connected
 * camera and microscope, register a new raw image stack through LoggingControl, subscribe to
 * forced-disconnect, and start a dispatcher timer that publishes elapsed time.
 * StopImageAcquisition undoes these steps and joins the loop thread. The shared
 * _imageAcquisitionRunning flag backs IsAcquisitionRunning, ends the loop and gates the optional
 * duration timer; the file also keeps bench and employee selections in step with their IDs,
 * reloads project data from the database and creates autostage setups.
 */
using GeneralServices;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// <summary>
        /// Setting a bench pushes its ID into SelectedBenchId, whose setter looks the bench up and
        /// assigns SelectedBench again. The cycle ends there because the ID setter returns when the
        /// ID is unchanged. For example, assigning bench 7 sets the ID to 7, the lookup returns
        /// bench 7 and re-enters this setter, and the second ID assignment of 7 returns at once.
        /// </summary>
        public Bench SelectedBench
        {
            get => selectedBench;
            set
            {
                SetAndNotify(ref selectedBench, value);
                // A null value, or a bench ID that the lookup does not find, clears the ID.
                SelectedBenchId = value?.BenchId;
                // The current bench follows every selection, including null, so the hardware layer
                // and portal link always match the selected bench.
                CurrentBench = value;
                UpdateProjectState();
            }
        }
        public Bench CurrentBench
        {
            get => currentBench;
            set
            {
                SetAndNotify(ref currentBench, value);
                // The hardware abstraction gets the same bench object, and CurrentBenchUri is
                // announced because it is computed from this property.
                HAL.CurrentBench = value;
                OnPropertyChanged(nameof(CurrentBenchUri));
            }
        }
        /// <summary>
        /// With no bench the link ends in "/portal/bench/" with an empty ID; bench 12 gives
        /// PortalURL followed by "/portal/bench/12". A new Uri is built on every read.
        /// </summary>
        public Uri CurrentBenchUri => new Uri($"{PortalURL}/portal/bench/{(CurrentBench == null ? string.Empty : CurrentBench.BenchId.ToString())}");
        public int? SelectedBenchId
        {
            get => selectedBenchId;
            set
            {
                // This early return is what stops the mutual recursion with SelectedBench.
                if (selectedBenchId == value) return;
                SetAndNotify(ref selectedBenchId, value);
                // A null ID or one the lookup does not find sets SelectedBench to whatever
                // GetBenchById returns for it, which then flows on to CurrentBench.
                SelectedBench = DatabaseContainer.GetBenchById(value);
                UpdateProjectState();
            }
        }

        public Employee SelectedEmployee
        {
            get => selectedEmployee;
            set
            {
                // Unlike the bench setter, this does not write back to SelectedEmployeeId, so
                // there is no cycle between the two properties.
                SetAndNotify(ref selectedEmployee, value);
                UpdateProjectState();
            }
        }
        public Employee CurrentEmployee
        {
            get => currentEmployee;
            set
            {
                // Before the employee is replaced, the outgoing employee's ID is written to the
                // current bench's LastOperatorId. Nothing is written when there was no previous
                // employee or no bench.
                if (currentEmployee?.EmployeeId is { } empId && CurrentBench is not null)
                {
                    CurrentBench.LastOperatorId = empId;
                }
                // The null-conditional access lets a null employee be logged, with empty name
                // parts.
                AuditLogger.Info($"Set Employee to: {value?.FirstName} \"{value?.NickName}\" {value?.LastName}");
                SetAndNotify(ref currentEmployee, value);
            }
        }
        public int? SelectedEmployeeId
        {
            get => selectedEmployeeId;
            set
            {
                // The early return needs the loaded employee to match the ID as well. So setting
                // ID 5 again reloads from the database when SelectedEmployee is null or belongs to
                // another ID.
                if (selectedEmployeeId == value && SelectedEmployee is not null && SelectedEmployee?.EmployeeId == value) return;
                SetAndNotify(ref selectedEmployeeId, value);
                SelectedEmployee = DatabaseContainer.GetEmployeeById(value);
                UpdateProjectState();
            }
        }

        /// <summary>
        /// Raised from the duration timer's thread-pool callback, after that callback has stopped
        /// acquisition.
        /// </summary>
        public event EventHandler AcquistionTimerFinished;

        /// <summary>
        /// determines whether the frame should be logged based on the camera state
        /// </summary>
        /// <param name="camera"></param>
        /// <returns></returns>
        private bool ShouldLogFrame(ICamera camera)
        {
            // Only Retiga cameras are checked: frames are skipped while the camera handle is
            // missing or a disconnect is in progress. Every other camera type logs its frames.
            if (camera is RetigaCamera retigaCam)
            {
                if (!retigaCam.HasCamera) { return false; }
                if (retigaCam.CameraIsDisconnecting) { return false; }
            }

            return true;
        }

        /// <summary>
        /// project-specific method for starting image acquisition timer and thread
        /// </summary>
        /// <returns></returns>
        public async Task StartImageAcquisition()
        {
            // Without a camera the method logs a critical error and returns before any state,
            // timer or subscription is touched.
            if (!HardwareAbstraction.Instance.ConnectedCameras.Any())
            {
                ErrorLogger.Critical("No Cameras Connected", null, "CAMERA");
                return;
            }

            // The first connected camera and microscope are used. The microscope may be null, and
            // it is passed on to stack naming in the loop.
            runningCamera = HardwareAbstraction.Instance.ConnectedCameras[0];
            runningMicroscope = HardwareAbstraction.Instance.ConnectedMicroscopes.Any() ? HardwareAbstraction.Instance.ConnectedMicroscopes[0] : null;
            // Saving stays enabled for the whole run; StopImageAcquisition disables it again.
            runningCamera.EnableSaving();
            // StopImageAcquisition removes this subscription. Each start adds one, so each start
            // needs a matching stop to keep the handler from being attached twice.
            runningCamera.CameraForcedDisconnected += RunningCamera_CameraForcedDisconnected;
            RawImageStack newStack = new RawImageStack
            {
                DeviceId = runningCamera.DeviceId.Value,
                IsSnapshot = false,
                Name = ImageStackName
            };
            // The registration is awaited before the loop thread exists, so no frame is captured
            // until the new stack has been registered.
            RawImageStack dbStack = await LoggingControl.Instance.DetermineNewRawImageStackIDAsync(newStack);

            // The thread runs RunImageAcquisition. The running flag is set before Start, so
            // IsAcquisitionRunning is true while the loop runs.
            _imageAcquisitionThread = new Thread(RunImageAcquisition);
            _imageAcquisitionRunning = true;
            _imageAcquisitionThread.Start();
            // This arms the stop timer only when AcquisitionDuration is positive; otherwise the
            // run continues until stopped.
            StartAcquisitionTimer();

            // The stopwatch and the one-second dispatcher timer feed SecondTimeElapsed and
            // MilliSecondTimeElapsed for display only; they do not pace captures.
            metaInfoStopwatch.Restart();
            metaInfoUpdateTimer.Tick += DispatcherTimerTick_;
            metaInfoUpdateTimer.Interval = new TimeSpan(0, 0, 0, 1);
            metaInfoUpdateTimer.Start();
            // The loop measures the cadence with this stopwatch. It also captures immediately
            // while CurrentFrame is 0, whatever the elapsed time.
            _imageAcquisitionLoopTimer = Stopwatch.StartNew();
            // The loop compares this start time against two cadences to decide that no frame has
            // been saved.
            stackStartTime = DateTime.Now;
            // Clears a failure flag that the loop may have set during a previous run.
            runningCamera.IsImageAcqFailed = false;
            OnPropertyChanged(nameof(IsAcquisitionRunning));
            AuditLogger.Notice($"Starting time lapse acquisition at interval of {ImageAcquisitionCadence.TotalMilliseconds} ms");
        }

        /// <summary>
        /// Prepares the camera, stack and timers the same way as StartImageAcquisition, but starts
        /// no loop thread and no duration timer. Only the running flag is set, and the elapsed
        /// display ticks every 100 ms instead of every second. When no camera is connected it logs
        /// a critical error and changes nothing.
        /// </summary>
        private async Task StartTriggeredImageAcquistion()
        {
            if (HardwareAbstraction.Instance.ConnectedCameras.Any())
            {
                this.runningMicroscope = HardwareAbstraction.Instance.ConnectedMicroscopes.Any() ? HardwareAbstraction.Instance.ConnectedMicroscopes[0] : null;
                this.runningCamera = HardwareAbstraction.Instance.ConnectedCameras[0];
                runningCamera.EnableSaving();
                runningCamera.CameraForcedDisconnected += RunningCamera_CameraForcedDisconnected;

                //If in timelapse/run my: we want to save the image stack automatically based on params in main tab
                //until user moves on or stops capture
                RawImageStack newImageStackToSaveAs = new()
                {
                    DeviceId = runningCamera.DeviceId.Value,
                    IsSnapshot = false,
                    Name = this.ImageStackName
                };

                //Setup metadata for stack in case using auto stages.
                if (SelectedAutostageSetup?.AutostageSteps is not null and { Count: > 0 })
                    newImageStackToSaveAs.MetadataJson = Newtonsoft.Json.JsonConvert.SerializeObject(AutoStagesToStackMetadata(SelectedAutostageSetup.AutostageSteps));

                await LoggingControl.Instance.DetermineNewRawImageStackIDAsync(newImageStackToSaveAs);

                // No thread is created here, so StopImageAcquisition finds a null thread and skips
                // the join, while the flag still reports the acquisition as running.
                _imageAcquisitionRunning = true;

                metaInfoStopwatch.Restart();

                metaInfoUpdateTimer.Tick += DispatcherTimerTick_;
                metaInfoUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                metaInfoUpdateTimer.Start();

                _imageAcquisitionLoopTimer = Stopwatch.StartNew();

                OnPropertyChanged("IsAcquisitionRunning");

                AuditLogger.Notice("Starting triggered time lapse acquisition", "GENERAL");
            }
            else
            {
                ErrorLogger.Critical("No Camera Connected, cannot start Triggered Time Lapse", null, "CAMERA", true);
            }
        }

        /// <summary>
        /// event Handler for when the camera is forcebly Disconnected.
        /// throws class that inherits from cameraDiconnectedEventArgs
        /// when camera is physically unplugged, the Type of the args is a SaperaCameraDisconnectedEventArgs
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RunningCamera_CameraForcedDisconnected(object sender, CameraDisconnectedEventArgs e)
        {
            // The event may arrive on the loop thread; StopImageAcquisition skips its join in that
            // case. The auto stage time lapse is stopped as well, and CanStartAutoStaging is
            // announced because the camera is gone.
            StopImageAcquisition();
            StopAutoStageTimeLapse();
            OnPropertyChanged(nameof(CanStartAutoStaging));
        }

        public async Task TakeSnapshot()
        {
            // A snapshot is refused while any acquisition is running or when no camera is
            // connected; both cases log the same critical message.
            if (!IsAcquisitionRunning && HardwareAbstraction.Instance.ConnectedCameras.Any())
            {
                runningCamera = HardwareAbstraction.Instance.ConnectedCameras[0];
                // The snapshot uses a local microscope and leaves runningMicroscope as it was.
                IMicroscope microscope = HardwareAbstraction.Instance.ConnectedMicroscopes.Any() ? HardwareAbstraction.Instance.ConnectedMicroscopes[0] : null;
                AuditLogger.Notice("Taking snapshot");
                runningCamera.EnableSaving();

                //check Image For Any Changes BEFORE, then save image and check if image has changed.
                //                if not changed, wait some number of milliseconds related to the camera exposure and try again
                long[] oldSavableImageHistogram = new long[(int)Math.Pow(2, runningCamera.BitDepth)];
                // Each histogram has one bin per possible pixel value, 2 to the power of BitDepth;
                // a 12-bit camera gives 4096 bins.
                long[] newSavableImageHistogram = new long[(int)Math.Pow(2, runningCamera.BitDepth)];
                int debugSnapAttempts = 0;
                QuickProfiler.Instance.StartInterval();
                while (true)
                {
                    ((RetigaCamera)runningCamera).FillHistogramBytes(oldSavableImageHistogram);

                    // Waits three exposures, with Task.Delay taking the value as milliseconds, but
                    // never less than 300 ms. An exposure of 50 waits 300 ms, and an exposure of
                    // 200 waits 600 ms.
                    await Task.Delay(Math.Max(300, (int)(runningCamera.Exposure * 3)));

                    // Each attempt takes the histogram before and after one grab. A new image is
                    // accepted as soon as any bin differs.
                    runningCamera.AcquireSavableImage();

                    ((RetigaCamera)runningCamera).FillHistogramBytes(newSavableImageHistogram);
                    bool isImageChanged = false;
                    // isAllBlack stays true only when the images match and every bin of the new
                    // histogram is zero; the first nonzero bin or first difference clears it.
                    bool isAllBlack = true;
                    if (oldSavableImageHistogram.Length == newSavableImageHistogram.Length)
                    {
                        for (int i = 0; i < oldSavableImageHistogram.Length; i++)
                        {
                            if (isAllBlack && newSavableImageHistogram[i] != 0)
                            {
                                isAllBlack = false;
                            }
                            if (oldSavableImageHistogram[i] != newSavableImageHistogram[i])
                            {
                                isImageChanged = true;
                                isAllBlack = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Histograms of different lengths are treated as a changed image, which
                        // ends the retry loop.
                        isImageChanged = true;
                    }

                    if (isImageChanged)
                    {
                        break;
                    }
                    else
                    {
                        ErrorLogger.Error($"Snapshot image is the same as the previous image, grabbing new image", null, "CAMERA");
                        if (isAllBlack) ErrorLogger.Error("Snapshot image is all black", null, "CAMERA");
                        debugSnapAttempts++;
                        // After ten unchanged grabs, saving is disabled and the method returns
                        // before the snapshot stack is created or any frame is logged.
                        if (debugSnapAttempts >= 10)
                        {
                            ErrorLogger.Critical($"SNAPSHOT VERIFY FAILED: Snapshot image is the same as the previous image, attempted to save 10 times and failed. Saving snapshot anyway, may want to verify it is as expected.", null, "CAMERA");
                            runningCamera.DisableSaving();
                            return;
                        }
                        
                    }
                }
                QuickProfiler.Instance.StopInterval();

                // The snapshot stack is registered only after a changed image has been confirmed.
                RawImageStack newStack = new RawImageStack
                {
                    DeviceId = runningCamera.DeviceId.Value,
                    IsSnapshot = true,
                    Name = ImageStackName
                };
                RawImageStack dbStack = await LoggingControl.Instance.DetermineNewRawImageStackIDAsync(newStack);
                string stackName = LoggingControl.Instance.GetSnapshotPath(runningCamera, microscope, ImageStackName);
                // The path is built before SnapshotNum is incremented, so the count reflects
                // snapshots already taken when the path is made.
                runningCamera.SnapshotNum++;
                if (ShouldLogFrame(runningCamera))
                {
                    LoggingControl.LogNativeFrame(runningCamera.SavableImageFrame.Bitmap, stackName);
                }
                // Device data is logged even when ShouldLogFrame skipped the frame itself.
                LoggingControl.LogDevice(runningCamera);
                runningCamera.DisableSaving();
            }
            else
            {
                //error condition
                ErrorLogger.Critical($"Cannot take snapshot, image acquisition is running", null, "CAMERA");
            }
        }
        /// <summary>
        /// Makes up to five attempts to take the shared acquisition lock, waiting 1 ms each time,
        /// and returns false once all five fail. After the lock is taken, a capture error is logged
        /// but the method still returns true, and the finally block releases the lock on both
        /// paths.
        /// </summary>
        private async Task<bool> TriggerImageAcquisition()
        {
            int retries = 0;
            while (true)
            {
                if (retries >= 5)
                {
                    ErrorLogger.Critical($"Image Acquisition Loop Error", null, "CAMERA");
                    return false;
                }

                if (Monitor.TryEnter(_imageAcquisitionLock, 1))
                {
                    try
                    {
                        string stackName = LoggingControl.Instance.GetImageStackName(runningCamera, runningMicroscope, ImageStackName);
                        runningCamera.AcquireSavableImage();
                        //dispatcher invoke update LoggingControl.LastSavedImage
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LoggingControl.LastSavedImage = ((RetigaCamera)runningCamera).HighResDisplayImageFrame.Bitmap.ToDisplayBitmapSource(System.Windows.Media.PixelFormats.Rgb48);
                        });
                        if (ShouldLogFrame(runningCamera))
                        {
                            LoggingControl.LogNativeFrame(runningCamera.SavableImageFrame.Bitmap, stackName);
                        }
                        LoggingControl.LogDevice(runningCamera);
                        // CurrentFrame counts saved frames; the loop's first-frame handling
                        // depends on it being nonzero after a capture.
                        runningCamera.CurrentFrame++;
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Critical("Image Acquisition Loop Error", e, "CAMERA");
                    }
                    finally
                    {
                        Monitor.Exit(_imageAcquisitionLock);
                    }

                    break;
                }

                // The console write is the only pause between attempts besides the 1 ms lock
                // timeout.
                await Console.Out.WriteLineAsync($"LOCK FAIL : Image Acquisition Lock Failed. Retries {retries}");
                retries++;
            }
            return true;
        }

        /// <summary>
        /// project-specific method for running image acquisition loop
        /// </summary>
        private void RunImageAcquisition()
        {
            // Runs on the dedicated thread until the running flag is cleared. A pass captures only
            // when the cadence has elapsed or no frame has been taken yet; a pass that is not due
            // captures nothing and the loop checks again.
            int consecutiveExceptionCount = 0;
            while (_imageAcquisitionRunning)
            {
                try
                {
                    // While paused, the loop sleeps in 100 ms steps and skips the capture and
                    // failure checks.
                    if (IsImageAcqPaused)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // Before the first frame, the loop waits for the same settling time as a
                    // snapshot: three exposures, with a 300 ms floor.
                    if (runningCamera.CurrentFrame == 0)
                        Thread.Sleep(Math.Max(300, (int)(runningCamera.Exposure * 3)));

                    //if we have a stack start and an exposure, but the acquired images DID NOT FIRE the event for acquisition in the alloted time
                    if (runningCamera.CurrentFrame == 0 && stackStartTime < DateTime.Now.AddMilliseconds(-ImageAcquisitionCadence.TotalMilliseconds * 2))
                    {
                        runningCamera.IsImageAcqFailed = true;
                        if (HALib.UnixTime() - lastAcqErrorPrintElapse > 5)
                        {
                            ErrorLogger.Critical($"Image Acquisition has been running without Saving any images for 2x longer than the Acquistion Time of {ImageAcquisitionCadence.TotalMilliseconds} ms. may need to restart", null, "CAMERA");
                            lastAcqErrorPrintElapse = (long)HALib.UnixTime();
                        }

                    }
                    // Dynamic light mode opens the shutter ahead of each capture. On the first
                    // frame the shutter opens and the loop waits one second.
                    if (HardwareAbstraction.Instance.ConnectedLightSources.Any() && LightSourceMode == LightSourceMode.Dynamic)
                    {
                        ILightSource light = HardwareAbstraction.Instance.ConnectedLightSources[0];
                        if (runningCamera.CurrentFrame == 0)
                        {
                            light.OpenShutter();
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            // The time left until the next capture is measured in TimeSpan ticks
                            // of 100 ns, so 10000000 is one second. The shutter opens once the
                            // time left drops to the larger of one second and 100 times
                            // ComTimeAverage. With a 10 s cadence and 9.2 s elapsed, 0.8 s is left
                            // and the shutter opens.
                            long timeLeft = (ImageAcquisitionCadence - _imageAcquisitionLoopTimer.Elapsed).Ticks;
                            if (timeLeft <= Math.Max(10000000, (light.ComTimeAverage * 100)) && !light.IsOpeningShutter)
                            {
                                light.OpenShutter();
                            }
                        }
                    }

                    // Capture is due when the cadence has elapsed, when the stopwatch is not
                    // running, or on the first frame. The restart right after measuring makes the
                    // cadence run from the start of one capture to the start of the next.
                    if ((_imageAcquisitionLoopTimer.Elapsed >= _imageAcquistionCadence || !_imageAcquisitionLoopTimer.IsRunning) || runningCamera.CurrentFrame == 0)
                    {
                        double timeDifference = (ImageAcquisitionCadence - _imageAcquisitionLoopTimer.Elapsed).TotalMilliseconds;
                        _imageAcquisitionLoopTimer.Restart();
                        if (timeDifference > ImageAcquisitionCadence.TotalMicroseconds)
                            AuditLogger.Warning($@"Image Acquisition Loop Overrun: {timeDifference}ms");

                        string stackName = LoggingControl.Instance.GetImageStackName(runningCamera, runningMicroscope, ImageStackName);
                        runningCamera.AcquireSavableImage();
                        // The display image is refreshed only in dynamic light mode.
                        if (LightSourceMode == LightSourceMode.Dynamic)
                        {
                            //dispatcher invoke update LoggingControl.LastSavedImage, not waited for:
                            //StopImageAcquisition may be joining this thread on the UI thread
                            Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                LoggingControl.LastSavedImage = ((RetigaCamera)runningCamera).HighResDisplayImageFrame.Bitmap.ToDisplayBitmapSource(System.Windows.Media.PixelFormats.Rgb48);
                            });
                        }
                        if (ShouldLogFrame(runningCamera))
                        {
                            LoggingControl.LogNativeFrame(runningCamera.SavableImageFrame.Bitmap, stackName);
                        }
                        LoggingControl.LogDevice(runningCamera);
                        runningCamera.CurrentFrame++;

                        // The save rate is refreshed after every saved frame.
                        ImageSaveRate = LoggingControl.GetImageSaveRate();
                        if (HardwareAbstraction.Instance.ConnectedLightSources.Any() && LightSourceMode == LightSourceMode.Dynamic)
                        {
                            ILightSource light = HardwareAbstraction.Instance.ConnectedLightSources[0];
                            // The shutter is closed after each capture. The loop thread then
                            // blocks until the light source's communication statistics are
                            // recalculated, before the next pass.
                            light.CloseShutter();
                            light.CalculateComStats().GetAwaiter().GetResult();
                        }
                    }

                    // Any pass that finishes without an exception resets the error count, so only
                    // an unbroken run of failures triggers the stop.
                    consecutiveExceptionCount = 0;
                }
                catch (Exception e)
                {
                    consecutiveExceptionCount++;
                    ErrorLogger.Critical("Image Acquisition Loop Error", e, "CAMERA");
                    // After 20 failing passes in a row, the stop is called from this thread. It
                    // clears the running flag and skips the join, so the loop ends after the
                    // current pass.
                    if (consecutiveExceptionCount >= 20)
                    {
                        ErrorLogger.Critical("Image Acquisition Loop Error: Too many consecutive errors, stopping acquisition", null, "CAMERA");
                        StopImageAcquisition();
                    }
                }
            }
        }

        /// <summary>
        /// project-specific method for stopping image acquisition timer and thread
        /// </summary>
        public async void StopImageAcquisition()
        {
            // Being async void, callers cannot await this method. Everything before the final
            // delay runs synchronously, and the 2 s delay at the end holds up no caller.
            if (HardwareAbstraction.Instance.ConnectedCameras.Any())
            {
                // The first connected camera is taken again, so with no camera connected neither
                // DisableSaving nor the unsubscribe runs.
                runningCamera = HardwareAbstraction.Instance.ConnectedCameras[0];
                runningCamera?.DisableSaving();
                runningCamera.CameraForcedDisconnected -= RunningCamera_CameraForcedDisconnected;
            }
            // Clearing the flag ends the loop, and Join waits for the thread to exit. If this is
            // called from inside the loop thread, for example after too many errors or from the
            // forced disconnect handler, Join is skipped so the thread does not wait on itself.
            if (_imageAcquisitionThread != null)
            {
                _imageAcquisitionRunning = false;
                if (_imageAcquisitionThread != Thread.CurrentThread) _imageAcquisitionThread.Join();
                _imageAcquisitionThread = null;
            }
            // Disposes the duration timer and sets AcquisitionDuration to 0, so a later start arms
            // no timer until a duration is set again.
            ResetAcquisitionTimer();
            _imageAcquisitionLoopTimer.Stop();
            metaInfoStopwatch.Stop();
            metaInfoUpdateTimer.Stop();

            LoggingControl.Instance.ResetImageStack();
            // The flag was cleared above only when a loop thread existed; a triggered acquisition
            // keeps reporting running here.
            OnPropertyChanged(nameof(IsAcquisitionRunning));
            await Task.Delay(2000);
        }

        /// <summary>
        /// project-specific method for resetting acquisition timer
        /// </summary>
        public void ResetAcquisitionTimer()
        {
            // DateTime.MinValue in AcqTimerDueTime means no timer is pending.
            AcquisitionTimer?.Dispose();
            AcquisitionTimer = null;
            AcqTimerDueTime = DateTime.MinValue;
            AcquisitionDuration = 0;
        }

        private void DispatcherTimerTick_(object sender, EventArgs e)
        {
            // Both values come from the same stopwatch read twice, for displays in seconds and in
            // milliseconds.
            SecondTimeElapsed = metaInfoStopwatch.Elapsed.TotalSeconds;
            MilliSecondTimeElapsed = metaInfoStopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// project-specific method for setting acquisition timer duration and starting timer
        /// </summary>
        /// <param name="milliSeconds"></param>
        public void SetAcquisitionTimerDuration(int milliSeconds)
        {
            // When acquisition is not running, the value is only stored and is used by the next
            // StartImageAcquisition. A zero or negative value during a run disposes the current
            // timer and arms no new one.
            AcquisitionDuration = milliSeconds;
            // Starting again while running replaces the timer with the new duration counted from
            // now. The previous timer is disposed first.
            if (IsAcquisitionRunning)
            {
                AcquisitionTimer?.Dispose();
                StartAcquisitionTimer();
            }
        }
        /// <summary>
        /// project-specific method for starting acquisition timer
        /// </summary>
        public void StartAcquisitionTimer()
        {
            // Only positive durations arm the timer; zero or negative return here and leave
            // AcqTimerDueTime unchanged.
            if (!(AcquisitionDuration > 0)) return;
            // The due time is computed from the same duration passed to the timer; 60000 gives now
            // plus 60 s.
            AcqTimerDueTime = DateTime.Now.AddMilliseconds(AcquisitionDuration);
            // Period -1 makes this a one-shot timer, and its callback runs on a thread-pool
            // thread. Checking IsAcquisitionRunning makes a timer that fires after a manual stop
            // do nothing and raise no event.
            AcquisitionTimer = new Timer(delegate
            {
                if (IsAcquisitionRunning)
                {
                    StopImageAcquisition();
                    AcquistionTimerFinished?.Invoke(this, EventArgs.Empty);
                }
            }, null, AcquisitionDuration,
                -1);
        }

        public Timer AcquisitionTimer { get; set; }
        /// <summary>
        /// Holds when the duration timer will fire, or DateTime.MinValue after a reset.
        /// </summary>
        public DateTime AcqTimerDueTime { get; set; }
        public int AcquisitionDuration { get; set; }


        /// <summary>
        /// project-specific field
        /// </summary>
        public string ImageStackName
        {
            get => _ImageStackName;
            set { SetAndNotify(ref _ImageStackName, value); }
        }

        /// <summary>
        /// project-specific field
        /// </summary>
        public Bitmap LiveImage
        {
            get => _liveImage;
            set
            {
                SetAndNotify(ref _liveImage, value, ignoreEquals: true);
            }
        }

        /// <summary>
        /// project-specific field
        /// </summary>
        public bool IsAcquisitionRunning
        {
            // Read-only: only the start and stop methods change the flag, by writing the field
            // directly and raising the change notification themselves.
            get
            {
                return _imageAcquisitionRunning;
            }
        }

        /// <summary>
        /// project-specific field
        /// </summary>
        public bool IsForcedCameraDisconnectDetected
        {
            get => _isForcedCameraDisconnectDetected;
            set
            {
                // Also announces CanStartAutoStaging on every assignment.
                SetAndNotify(ref _isForcedCameraDisconnectDetected, value);
                OnPropertyChanged(nameof(CanStartAutoStaging));
            }
        }

        /// <summary>
        /// project-specific method for initializing project setup
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task InitializeProjectSetup(IProgress<StandardProgress> progress = null)
        {
            // Steps run in order: database refresh, resume check, run phase, then the Initialized
            // flag. A resume check that throws is logged as critical and initialization continues.
            // Advanced settings are loaded only after the project is marked initialized.
            AuditLogger.Info($"Initializing Project Setup...");

            EnableProjectChanges = false;
            progress?.Report(new StandardProgress(25, $"Updating from Database"));
            // The default externalInitQueryTrigger of true means this only waits for init queries
            // already running. UpdateFromDB sets EnableProjectChanges back to true partway
            // through, so it is already true during the resume check and SetRunPhase.
            await UpdateFromDB();
            progress?.Report(new StandardProgress(50, $"Running Checksum"));

            try
            {
                CheckResumeRun();
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Checking for a Run to Resume failed", e, "SYSTEM");
            }

            progress?.Report(new StandardProgress(75, $"Running Checksum"));
            SetRunPhase();
            progress?.Report(new StandardProgress(100, $"Project Initialized"));
            Initialized = true;
            EnableProjectChanges = true;
            UpdateProjectState();
            await LoadConfigFile.LoadAdvancedSettingsConfigurations();
            if (AdvancedSettings is not null)
            {
                // The override is in milliseconds, so 5000 gives a 5 s cadence. A running loop
                // picks up the new cadence on its next pass.
                ImageAcquisitionCadence = new TimeSpan(0, 0, 0, 0, AdvancedSettings.CameraTimeIntervalOverrideMs);
            }
        }

        /// <summary>
        /// project-specific method for updating recipe list from database
        /// </summary>
        /// <param name="progress"></param>
        /// <param name="externalInitQueryTrigger"></param>
        /// <returns></returns>
        public async Task UpdateFromDB(IProgress<StandardProgress> progress = null, bool externalInitQueryTrigger = true)
        {
            // Passing false for externalInitQueryTrigger starts the init queries here. In both
            // cases the method then polls UpdatingFromDB every 100 ms with no time limit, logging
            // every tenth poll, roughly once a second.
            AuditLogger.Debug("Update From DB...");

            EnableProjectChanges = false;
            progress?.Report(new StandardProgress(10, $"Starting Init Query"));

            int retry = 0;
            if (!externalInitQueryTrigger)
            {
                AuditLogger.Debug("Trigger Init Queries...");
                await DB.CallInitQueriesAndInitializeSelectLists();
            }
            while (DB.UpdatingFromDB)
            {
                if (retry % 10 == 0)
                {
                    AuditLogger.Debug($"*** Waiting for Init Queries to finish updating...");
                }
                await Task.Delay(100);
                retry++;
            }

            // Added to Help Auto Log issues
            if (CurrentRun != null && CurrentRun.Name.Contains("AutoLog"))
            {
                AuditLogger.Debug("AutoLog Run detected, checking for resume...");
                CheckResumeRun();
            }

            AuditLogger.Debug("Load Recipe List...");
            progress?.Report(new StandardProgress(60, $"Loading Recipes"));
            // Recipes load while EnableProjectChanges is still false; project changes are
            // re-enabled only afterwards.
            RecipeFactory.Instance.LoadRecipeList();

            EnableProjectChanges = true;

            AuditLogger.Debug($"Update Project State...");
            progress?.Report(new StandardProgress(80, $"Updating Projects"));
            UpdateProjectState();

            if (CurrentTest != null)
            {
                OnPropertyChanged(nameof(TestSample));
                // The test's samples are replaced with a fresh query. A sample is flagged when any
                // note on its target sample is newer than the previous cache refresh.
                CurrentTest.TestSample = new ObservableCollection<TestSample>(await DatabaseContainer.GetUpdatedTestSamples(CurrentTest));
                foreach (TestSample testSample in CurrentTest.TestSample)
                {
                    ICollection<INoteLookup> TargetSampleNotes = StorageAbstractionLayer.GetNotesForObject(testSample.TargetSample);
                    if (TargetSampleNotes.Count > 0)
                    {
                        if (TargetSampleNotes.Any(tn => tn.Note.DateTime > Interbase.PreviousCacheRefresh))
                        {
                            testSample.TargetSample.IsNewSampleNotes = true;
                            AuditLogger.Notice($@"New Target Sample Notes detected");
                        }
                    }
                }
                OnPropertyChanged(nameof(CurrentTest));

                // Check for new Test Notes
                ICollection<INoteLookup> notes = StorageAbstractionLayer.GetNotesForObject(CurrentTest);
                if (notes.Count > 0)
                {
                    if (notes.Any(tn => tn.Note.DateTime > Interbase.PreviousCacheRefresh))
                    {
                        CurrentTest.IsNewTestNotes = true;
                        AuditLogger.Notice($@"New Test Notes detected");
                    }
                }
            }

            AuditLogger.Debug($"Update From DB Complete");
            progress?.Report(new StandardProgress(100, $"Update From DB Complete"));
        }
        #region Project Specific: Automated Log Project

        /// <summary>
        /// event for when any Autostage lists update, ensures the listeners know to iterate over the list
        /// In some cases both of these events are raised, listeners should dedup references.
        /// </summary>
        public event EventHandler<AutoStagesGeneratedEventArgs> AutoStagingStepsGenerated;

        /// <summary>
        /// Event for when the selected autostage setup is changed
        /// </summary>
        public event EventHandler SelectedAutostageSetupChanged;

        /// <summary>
        /// Command for reloading Autostaging setup from the database
        /// </summary>
        [Loggable(Message = "ProjectExecution : Reload Auto Staging Information from Database", Severity = LoggingSeverity.Audit)]
        public RelayCommand ReloadAutoStagingCommand { get; set; }

        /// <summary>
        /// Command for starting the auto stage time lapse operation
        /// </summary>
        [Loggable(Message = "ProjectExecution : Start auto stage time lapse", Severity = LoggingSeverity.Audit)]
        public RelayCommand StartAutoStageTimeLapseCommand { get; set; }

        /// <summary>
        /// Command for stopping the auto stage time lapse operation
        /// </summary>
        [Loggable(Message = "ProjectExecution : Stop auto stage time lapse", Severity = LoggingSeverity.Audit)]
        public RelayCommand StopAutoStageTimeLapseCommand { get; set; }

        /// <summary>
        /// Command for displaying the live feed in the multi stage display window
        /// </summary>
        [Loggable(Message = "ProjectExecution : Display Live feed in Multi-Stage Display", Severity = LoggingSeverity.Audit)]
        public RelayCommand DisplayLiveFeedCommand { get; set; }

        /// <summary>
        /// project-specific method for reloading autostage setup configurations
        /// </summary>
        public async void ReloadAutostageSetupConfigurations()
        {
            // Being async void, callers continue before the reload finishes. An empty result
            // leaves SelectedAutostageSetup unchanged; otherwise it becomes the first setup marked
            // IsSelected, or null if none is marked.
            AvailableAutostageSetups = await LoadConfigFile.LoadAutostageSetupConfigurations();
            if (!AvailableAutostageSetups.Any()) return;
            SelectedAutostageSetup = AvailableAutostageSetups.FirstOrDefault(s => s.IsSelected);
        }

        /// <summary>
        /// create new autostage setup based on selecting and displaying devices in hardware abstraction
        /// </summary>
        /// <returns></returns>
        public AutostageSetup CreateNewAutostageSetup()
        {
            //new autostage setup with default values referenced from active database keys
            AutostageSetup setup = new AutostageSetup()
            {
                CreatedByUserId = (long)CurrentEmployee.EmployeeId,
                DateTimeCreated = DateTimeOffset.Now,
            };

            // A missing chip leaves ChipDesignId null. A missing camera or microscope gives device
            // ID 0, taken from the first connected device of each kind.
            setup.ChipDesignId = CurrentChip?.ChipDesignId;
            setup.CameraDeviceId = HardwareAbstraction.Instance.ConnectedCameras.FirstOrDefault()?.DeviceId ?? 0;
            setup.MicroscopeDeviceId = HardwareAbstraction.Instance.ConnectedMicroscopes.FirstOrDefault()?.DeviceId ?? 0;

            // The new setup is added to the available list and becomes the selection, which is
            // then returned.
            AvailableAutostageSetups.Add(setup);
            SelectedAutostageSetup = setup;

            return SelectedAutostageSetup;
        }

        #endregion
        public LightSourceMode LightSourceMode { get { return _lightSourceMode; } set { SetAndNotify(ref _lightSourceMode, value); } }
        /// <summary>
        /// This property and the loop share the backing field _imageAcquistionCadence, so a change
        /// is seen at the loop's next due check.
        /// </summary>
        public TimeSpan ImageAcquisitionCadence { get { return _imageAcquistionCadence; } set { SetAndNotify(ref _imageAcquistionCadence, value); } }
        public double SecondTimeElapsed { get { return secondTimeElapsed; } set { SetAndNotify(ref secondTimeElapsed, value); } }
        public double MilliSecondTimeElapsed { get { return milliSecondTimeElapsed; } set { SetAndNotify(ref milliSecondTimeElapsed, value); } }
    }

    /// <summary>
    /// Carries the generated steps to listeners of AutoStagingStepsGenerated.
    /// </summary>
    public class AutoStagesGeneratedEventArgs : EventArgs
    {
        public ObservableCollection<AutoStagingStep> Stages { get; set; }

    }
}
