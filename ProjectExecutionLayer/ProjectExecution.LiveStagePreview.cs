/*
 * Runs the automated staging time lapse, which cycles through the steps of the selected autostage
 * setup. For each step it moves the microscope, refreshes that step's preview while the stage
 * moves, drives the light, waits and triggers an image capture, with an optional wait between
 * loops and an optional loop limit. The step index, finishedFirstLoop, LoopRuntime, RemainingLoops
 * and IsCurrentlyWaiting carry the run's state from one pass to the next. A separate background
 * loop pushes bench, device and session stats to the portal while the install is licensed. A live
 * preview loop refreshes the live image on the dispatcher while no time lapse or acquisition runs
 * and the live feed is on.
 */
using GeneralServices;
using GeneralServices.Partials;
using HardwareAbstractionLayer;
using HardwareAbstractionLayer.Services.Alerts.Interfaces;
using HardwareAbstractionLayer.Services.Email.Interfaces;
using HardwareInterfaces;
using HardwareInterfaces.Exceptions;
using HardwareInterfaces.ProjectP2.Light;
using HardwareInterfaces.ProjectP2.Microscope;
using Keyence.AR.Communication;
using LoggingClass;
using Newtonsoft.Json;
using Ocsf;
using Ocsf.Proxies.WebSocket;
using Ocsf.Ws;
using PortalAccess;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// <summary>
        /// Each pass of the outer loop runs one step. With three steps the index goes 0, 1, 2 and
        /// then wraps to 0, which marks the end of one full loop.
        /// </summary>
        private async Task AutoStageTask()
        {
            try
            {
                while (IsAutoTimeLapseRunning)
                {
                    // While paused, no step, wait or loop counter changes until the pause clears.
                    if (IsImageAcqPaused)
                    {
                        await Task.Delay(100); // wait until image save operation has fully completed to avoid hardware deadlock?
                        continue;
                    }

                    // The between-loop wait starts only at index 0 after at least one full pass.
                    // WaitTimeRemaining counts from the LoopRuntime restart at the start of the
                    // previous loop, so with a 60 s wait and a 45 s loop, 15 s remain. All steps
                    // are deselected so no step shows as active during the wait.
                    if (AutoStagingLoopWaitTime > double.Epsilon && !IsCurrentlyWaiting && selectedAutomatedStagingStepIndex == 0 && finishedFirstLoop)
                    {
                        WaitTimeRemaining = AutoStagingLoopWaitTime - (LoopRuntime.ElapsedMilliseconds / 1000d);
                        IsCurrentlyWaiting = true;

                        //set all autostaging selected step to false, FinalSetCameraSettings will have highlighted last used cubeIndex.
                        _selectedStagingStep = null;
                        OnPropertyChanged(nameof(SelectedStagingStep));
                        foreach (var autoStep in SelectedAutostageSetup.AutostageSteps)
                        {
                            autoStep.IsSelected = false;
                        }
                    }
                    else if (AutoStagingLoopWaitTime > double.Epsilon && !IsCurrentlyWaiting)
                    {
                        WaitTimeRemaining = AutoStagingLoopWaitTime - (LoopRuntime.ElapsedMilliseconds / 1000d);
                    }

                    // Recomputes the remaining time every 100 ms until it runs out. A stop request
                    // ends the wait early after calling StopAutoStageTimeLapse.
                    while (WaitTimeRemaining > double.Epsilon && IsCurrentlyWaiting)
                    {
                        await Task.Delay(100);

                        WaitTimeRemaining = AutoStagingLoopWaitTime - (LoopRuntime.ElapsedMilliseconds / 1000d);

                        if (IsStopRequested)
                        {
                            StopAutoStageTimeLapse();
                            break;
                        }
                    }

                    // Restarting only at index 0 makes LoopRuntime measure whole loops, which the
                    // wait computation above depends on.
                    if (selectedAutomatedStagingStepIndex == 0)
                        LoopRuntime.Restart();

                    // Counts one loop as finished each time index 0 comes round again after the
                    // first pass. With LoopCount of 0 or less no loop limit applies, and the run
                    // continues until stopped or failed.
                    if (LoopCount > 0 && finishedFirstLoop && selectedAutomatedStagingStepIndex == 0)
                        RemainingLoops--;

                    if (LoopCount > 0 && RemainingLoops == 0)
                    {
                        IsAutoTimeLapseRunning = false;

                        AuditLogger.Info($"Auto staging time lapse finishing total loops of {LoopCount}", "GENERAL");
                        break;
                    }

                    // Clearing the flag lets the next wait start when index 0 is reached again.
                    if (IsCurrentlyWaiting)
                        IsCurrentlyWaiting = false;

                    //update the autostagesetup with the step that we are about to run selected.
                    _selectedStagingStep = SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex]; //new solution to avoid unexpected changes to each autoStagingSetup step settings.
                    SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex].IsSelected = true;
                    // Deselects every step whose Order differs from the step about to run.
                    foreach (var autoStep in SelectedAutostageSetup.AutostageSteps.Where(a => a.Order != SelectedStagingStep.Order))
                    {
                        autoStep.IsSelected = false;
                    }
                    // The backing field was set directly, so the change is announced by hand.
                    OnPropertyChanged(nameof(SelectedStagingStep));

                    //error loop
                    var maxTries = 3;
                    var errorCount = 0;
                    // Retries the move every 200 ms and gives up after the fourth failed attempt.
                    // Clearing IsAutoTimeLapseRunning then skips the capture below and ends the
                    // outer loop after this pass.
                    while (!microscope.MoveComponents(SelectedStagingStep))
                    {
                        await Task.Delay(200);
                        if (++errorCount > maxTries)
                        {
                            ErrorLogger.Critical("Error trying to move microscope during auto staging. Microscope responded with failure more than 3 times", null, "MICROSCOPE", true);
                            IsAutoTimeLapseRunning = false;
                            IsAutoStageErrorOccurred = true;
                            break;
                        }
                    }

                    //make sure the microscope is no longer moving before trying to acquire image
                    await Application.Current.Dispatcher.Invoke(() => UpdateLiveStageImage());

                    // Without a light source the pass goes straight to the capture timing.
                    if (light != null)
                    {
                        if (LightSourceMode == LightSourceMode.PULSE) //in pulsing mode we need to open the shutter manually.
                        {
                            light.OpenShutter();
                        }

                        // Item2 of CubeLightValue is used as the intensity. A failure is logged,
                        // but the step still captures.
                        var setLightResult = light.SetIntensity((int)SelectedStagingStep.CubeLightValue.Item2);
                        if (!setLightResult)
                            ErrorLogger.Critical("Error trying to set light intensity during auto staging", null, "LIGHT", true);
                    }

                    //logic to not allow an empty AutostageSetup to be saved and actually fully call CameraSavesImages.
                    if (SelectedAutostageSetup?.AutostageSteps.Any() != true)
                    {
                        // Thrown inside the try, so the catch below logs it and flags the run as
                        // errored.
                        throw new Exception("No auto staging steps found");
                    }

                    //wait one frame length before closing shutter (and another frame to open shutter before acquisition)

                    var frameLength_ms = (1.0 / camera.CalculateFrameRate() * 1000);
                    // At 20 fps a frame is 50 ms, so three frames give 150 ms. The delay is the
                    // larger of that and ImageAcqTimeDelay, truncated to whole milliseconds.
                    var capturedImageLength_ms = (int)Math.Max(frameLength_ms*3, ImageAcqTimeDelay);

                    //...closing shutter
                    await Task.Delay(capturedImageLength_ms);

                    var successfulCapture = false;
                    // Rechecked because a failed move or a stop can have cleared the running flag
                    // during this pass.
                    if(IsAutoTimeLapseRunning)
                    {
                        //capture image
                        successfulCapture = await TriggerImageAcquisition();

                        // A failed capture is logged, but the index still advances to the next
                        // step.
                        ImageSaveRate = LoggingControl.GetImageSaveRate();
                        if (!successfulCapture)
                            ErrorLogger.Critical("Error trying to take image during auto staging", null, "CAMERA", true);

                        // The saved image is stored on the step only if that step is still
                        // selected.
                        if (SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex].IsSelected)
                            SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex].LastImage = LoggingControl.LastSavedImage;

                        //increment the step we are about to perform at the end of the loop
                        selectedAutomatedStagingStepIndex++;

                        // Wrapping past the last step starts the next loop and enables the
                        // between-loop wait and the loop counting above.
                        if (selectedAutomatedStagingStepIndex >= SelectedAutostageSetup.AutostageSteps.Count)
                        {
                            selectedAutomatedStagingStepIndex = 0; // select the first step in AutoStagingSetup to start on the next run
                            finishedFirstLoop = true;
                            if (IsStopRequested)
                            {
                                StopAutoStageTimeLapse(); //if we are in the middle, but have a stop requested, we want to terminate this IsAutoTimeLapseRunning loop and gracefully stop the time lapse.
                            }
                        }
                    }

                    if (light != null)
                    {
                        // Closing the shutter and waiting one more capture length lets the last
                        // frame finish before the next step moves.
                        if (LightSourceMode == LightSourceMode.PULSE) //in pulsing mode we need to close the shutter manually.
                        {
                            light.CloseShutter();

                            //...wait for a frame to finish recording with the light, before we step to the next step/close this one out.
                            await Task.Delay(capturedImageLength_ms);
                        }
                    }

                    // Dwell between steps, in seconds; for example, 2.5 becomes 2500 ms.
                    if (AutoStagingTime > double.Epsilon)
                    {
                        AuditLogger.Debug($"Waiting {AutoStagingTime} seconds before moving to the next stage", "GENERAL");
                        await Task.Delay((int)(AutoStagingTime * 1000));
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // Any exception ends the run and sets the error flag that the move-failure path
                // also sets.
                ErrorLogger.Critical("Error trying to run auto stage time lapse", ex, "MICROSCOPE", true);
                IsAutoTimeLapseRunning = false;
                IsAutoStageErrorOccurred = true;
            }
            finally
            {
                // Runs on every exit from the try, so StopAutoStageTimeLapse can be called more
                // than once in a run, after the calls inside the loop.
                StopAutoStageTimeLapse();
            }
        }

        /// <summary>
        /// Copies the live image into the current step's LastImage every 50 ms while any microscope
        /// component is busy, then once more after it settles. The copy uses the current step
        /// index, so the index must not change while this runs.
        /// </summary>
        private async Task UpdateLiveStageImage()
        {
            while (microscope.IsAnythingBusy())
            {
                SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex].LastImage = LiveImage.ToDisplayBitmapSource(PixelFormats.Rgb48);

                await Task.Delay(50);
            }

            //update after scanning is complete to capture edges
            SelectedAutostageSetup.AutostageSteps[selectedAutomatedStagingStepIndex].LastImage = LiveImage.ToDisplayBitmapSource(PixelFormats.Rgb48);
        }

        /// <summary>
        /// After a 30 s start delay, loops while licensed. Without a bench, after an API timeout or
        /// during a DB init, it retries in 30 s. Otherwise it syncs and sleeps 300000 ms, which is
        /// five minutes. UpdateBenchStats runs before the timeout and init checks.
        /// </summary>
        private async void SyncBenchStatsInBackground()
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            var startDelaySeconds = 30;
            var retryDelaySeconds = 30;

            AuditLogger.Debug($"Wait {startDelaySeconds}s to start background autobench sync", "GENERAL");
            await Task.Delay(startDelaySeconds * 1000);
            AuditLogger.Debug("Start background autobench sync from Project Execution", "GENERAL");

            while (IsLicensed)
            {
                if (CurrentBench == null)
                {
                    await Task.Delay(retryDelaySeconds * 1000);
                    continue;
                }

                UpdateBenchStats();

                if (TaskHandlingLib.ApiTimedOut)
                {
                    await Task.Delay(retryDelaySeconds * 1000);
                    continue;
                }

                if (StorageAbstractionLayer.InInitDataFromDB)
                {
                    await Task.Delay(retryDelaySeconds * 1000);
                    continue;
                }

                AuditLogger.Info($"Updating Bench Portal Stats: " +
                                 $"Flow: {CurrentBench.CurrentHighestFlow}; " +
                                 $"Pressure: {CurrentBench.CurrentHighestPressure}; " +
                                 $"Temperature: {CurrentBench.CurrentHighestTemperature};", "GENERAL");

                // Stamps the sync time in Unix seconds truncated to int. UpdateBenchAsync is not
                // awaited, so the loop continues without its result.
                CurrentBench.DateTimeLastSync = (int)HALib.UnixTime();
                DB.UpdateBenchAsync(CurrentBench);

                if (CurrentRun != null)
                {
                    // A run that started more than 12 hours ago is flagged as outdated; for
                    // example, one started 13 hours ago gives true.
                    var runStart = HALib.UnixTimeToLocalDateTime(CurrentRun?.DateTimeStart ?? long.MaxValue);
                    IsOutDatedRun = (DateTime.Now - runStart).TotalHours > 12;
                }

                var deviceCount = 0;
                // Counts every connected device, moves any device with a different bench id onto
                // the current bench, and updates each device's record.
                foreach (var device in HAL.AllConnectedDevices())
                {
                    deviceCount++;

                    if (CurrentBench != null && device.BenchId != CurrentBench.BenchId)
                        device.BenchId = CurrentBench.BenchId;

                    try
                    {
                        UpdateDeviceBaseByDeviceId(device);
                    }
                    catch (Exception ex)
                    {
                        // An error on one device is logged and the loop goes on with the remaining
                        // devices.
                        ErrorLogger.Error("Error updating device by device id: " + device.Nickname, ex, "API", true);
                    }
                }

                // The device count from this pass is sent with the session stats.
                await LoggingAbstractionLayer.Instance.LogSessionStats(deviceCount, CurrentEmployee);

                await Task.Delay(300000);
            }
        }

        /// <summary>
        /// Refreshes the live image until a time lapse or acquisition starts, the live feed is
        /// turned off, or there is no selected step or no steps. Each pass awaits UpdateLiveImage
        /// run on the dispatcher, so the refresh rate depends on that method.
        /// </summary>
        private async Task RunLiveStagePreview()
        {
            while (!IsAutoTimeLapseRunning && !IsAcquisitionRunning && IsDisplayLiveFeed)
            {
                if (SelectedStagingStep == null || SelectedAutostageSetup?.AutostageSteps.Any() != true)
                    break;

                await Application.Current.Dispatcher.Invoke<Task>(UpdateLiveImage);
            }
        }
    }
}
