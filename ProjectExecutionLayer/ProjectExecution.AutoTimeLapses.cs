/*
 * Runs an automated microscope time-lapse over the steps of the selected autostage setup, and
 * pairs a recipe device type with the connected devices that can fill it. The start method first
 * checks the hardware and steps and saves the setup's device metadata. It then starts triggered
 * acquisition and hands a repeating loop of passes to a background task. Each pass visits the
 * steps one by one: it moves the stage, sets up light and camera, grabs and colourises an image,
 * and may add it to the running stack. The stop flag, the status flags and the progress
 * notifications are shared between that task and the rest of the class, and the loop ends only
 * when a stop is requested.
 */
using GeneralServices;
using HardwareAbstractionLayer;
using HardwareInterfaces;
using HardwareInterfaces.DeviceBase;
using Newtonsoft.Json;
using PortalWebServer.Api.Data.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Console = System.Console;

namespace CalsaLin;

public partial class ProjectExecution : NotifiableBase
{
    public async Task StartAutoTimeLapsesAction()
    {
        // Starting needs at least one microscope, at least one camera and a non-empty step list. A
        // light source is optional. Otherwise nothing starts and only a critical error is logged.
        if (HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedCameras.Any() && (SelectedAutostageSetup?.AutostageSteps?.Any() == true))
        {
            IsAutoTimeLapseRunning = true;
            IsAutoStageErrorOccurred = false;
            IsDisplayLiveFeed = false;
            selectedAutomatedStagingStepIndex = 0; //This is solely to save metadata with the correct x/y.

            ICamera camera = HardwareAbstraction.Instance.ConnectedCameras[0];
            IMicroscope microscope = HardwareAbstraction.Instance.ConnectedMicroscopes[0];
            // With no light source connected, light is null, so every lamp call below uses the
            // null-conditional operator and is skipped.
            ILightSource light = HardwareAbstraction.Instance.ConnectedLightSources.Any() ? HardwareAbstraction.Instance.ConnectedLightSources[0] : null;

            SelectedAutostageSetup.LastUsedDate = DateTimeOffset.Now;
            SelectedAutostageSetup.CameraDeviceId = camera?.DeviceId ?? 0;
            SelectedAutostageSetup.MicroscopeDeviceId = microscope?.DeviceId ?? 0;
            SelectedAutostageSetup.ChipDesignId = CurrentChip?.ChipDesignId;
            // The setup's last-used date and device and chip IDs are saved before any image is
            // taken.
            await SaveAutostagesToDB();

            // Each step starts the run unselected and with no image, so no step still shows a
            // picture from an earlier run.
            foreach (var step in SelectedAutostageSetup.AutostageSteps)
            {
                step.IsSelected = false;
                step.LastImage = null;
            }

            await StartTriggeredImageAcquistion();

            IsCurrentlyWaiting = false;
            IsStopRequested = false;

            // The first pass starts at once, and each later pass waits first.
            bool finishedFirstLoop = false;
            RemainingLoops = LoopCount; //This is solely for display; Not needed for logic.

            // The loop task is discarded, so this method completes once setup is done while the
            // passes go on running in the background.
            _ = Task.Run(async () =>
            {
                do
                {
                    // Before a later pass, one loop period is taken off the elapsed time. For
                    // example, 70 elapsed seconds with a LoopTime of 60 leaves 10.
                    if (finishedFirstLoop)
                    {
                        //We need to wait, but justWaited will set the remaining time accordingly.
                        ElapsedSecondsSinceLastIteration -= LoopTime;
                        IsCurrentlyWaiting = true;
                        await justWait().ConfigureAwait(true);
                    }
                    else
                        finishedFirstLoop = true;

                    int totalStepsCompleted = 0;
                    // The steps of one pass run one at a time, because they share the stage and
                    // camera, and a pass ends only when every step has returned.
                    await Parallel.ForEachAsync(
                        SelectedAutostageSetup.AutostageSteps,
                        new ParallelOptions { MaxDegreeOfParallelism = 1 },
                        async (step, _) =>
                        {
                            // Once a stop is requested, each remaining step of the pass returns at
                            // once, so the pass ends quickly. The flag is checked again inside the
                            // lock in case it changed meanwhile.
                            if (IsStopRequested)
                                return;

                            lock (this)
                            {
                                if (IsStopRequested)
                                    return;
                                // The number shown comes from the shared counter of steps
                                // completed in this pass.
                                AddMessage($"Starting Stage {totalStepsCompleted + 1} of {SelectedAutostageSetup.AutostageSteps.Count}");
                            }

                            bool keepTryingThis;
                            // A NullReferenceException retries the same step with no limit on
                            // attempts. Any other exception ends the whole run.
                            do
                            {
                                keepTryingThis = false;
                                try
                                {
                                    var timeLapseStarted = DateTime.Now;
                                    // Hardware is set in this order: stage, reflector, field mode,
                                    // lamp, shutter and intensity. A fixed delay then passes
                                    // before the camera is configured and triggered.
                                    microscope.Stage_XYPosition_um(new XYPosition_um(step.X, step.Y));
                                    microscope.Reflector_Position(step.Reflector);
                                    if (step.IsDarkField)
                                        light?.DarkField();
                                    else
                                        light?.BrightField();
                                    light?.EnableLamp();
                                    // The shutter opens only when the lamp reports it is enabled
                                    // and the step asks for the lamp on.
                                    light?.SetShutterState(light.LampEnabled && step.IsLampOn);
                                    light?.SetIntensity(step.LightIntensity);
                                    await Task.Delay(magnificationDelayMilliseconds).ConfigureAwait(true);
                                    camera.SetExposureTimeInMilliseconds(step.ExposureTime);
                                    camera.CurrentPixelReadoutRateType = step.CameraReadoutRate;
                                    camera.SetFrameDelayMilliseconds(1);
                                    // The blocking acquisition runs on the thread pool and is
                                    // awaited, so the step keeps its place in the sequence.
                                    System.Windows.Media.Imaging.BitmapSource grayscaleImageSource = await Task.Run(() => camera.AcquireSingleImage()).ConfigureAwait(true);
                                    // LastImage is written under the step's own lock.
                                    lock(step)
                                        step.LastImage = CameraImagePipeline.GrayscaleToColor(grayscaleImageSource, step.RedMinIntensity, step.RedMaxIntensity, step.GreenMinIntensity, step.GreenMaxIntensity, step.BlueMinIntensity, step.BlueMaxIntensity);
                                    // The raw grayscale frame is stored only while a running image
                                    // stack exists, tagged with the step's position, reflector,
                                    // lamp and colour limits.
                                    if (runningImageStack != null)
                                    {
                                        DatabaseContainer.AddRawStackImageFrame(camera, grayscaleImageSource, runningImageStack, DimensionNames.PositionIndex, step.StepNumber, step.PositionX, step.PositionY, step.Reflector, step.LampName, step.LightIntensity, step.RedMinIntensity, step.RedMaxIntensity, step.GreenMinIntensity, step.GreenMaxIntensity, step.BlueMinIntensity, step.BlueMaxIntensity);
                                    }
                                    var nonSaveElapsed = (DateTime.Now - timeLapseStarted).TotalSeconds;
                                    var timeToWait = 0;
                                    // Only steps that do not save images are padded out to their
                                    // time-lapse length. For example, 5 seconds with 1.2 already
                                    // elapsed gives a wait of 3800 ms.
                                    if (!step.SaveImage && nonSaveElapsed < step.TimelapseSeconds)
                                    {
                                        timeToWait = Convert.ToInt32((step.TimelapseSeconds - nonSaveElapsed) * 1000);
                                        await Task.Delay(timeToWait).ConfigureAwait(true);
                                    }
                                    // When an exception is thrown before this line, the lamp is
                                    // left as it was. A retry enables it again.
                                    light?.DisableLamp();
                                }
                                catch (NullReferenceException ex)
                                {
                                    ErrorLogger.Instance.Log(this.GetType().Name, "Unable to grab image", ex.Message);
                                    AddMessage("Unable to grab image. Retrying.");
                                    keepTryingThis = true;
                                }
                                catch (Exception ex)
                                {
                                    ErrorLogger.Instance.Log(this.GetType().Name, "Error trying to set up microscope", ex.Message);
                                    // The flags stop the run. The raised stop request makes the
                                    // remaining steps return and ends the outer loop after this
                                    // pass.
                                    IsAutoTimeLapseRunning = false;
                                    IsAutoStageErrorOccurred = true;
                                    IsStopRequested = true;
                                    MessageBox.Show("Microscope Error. Check microscope then restart process.");
                                    return;
                                }
                            } while (keepTryingThis);

                            // The counter is shared by the step bodies and is incremented
                            // under the lock.
                            lock(this)
                                totalStepsCompleted++;
                            // Progress is announced after every finished step and once more after
                            // the whole pass.
                            OnPropertyChanged("AutoTimeLapseProgressPercentage");
                        });

                    OnPropertyChanged("AutoTimeLapseProgressPercentage");

                    // The loop condition does not test this count, so it alone never ends the run.
                    RemainingLoops--; //For display

                } while (!IsStopRequested);

                // These flags are cleared only after the loop exits on a stop request.
                IsAutoTimeLapseRunning = false;
                IsCurrentlyWaiting = false;
            });
        }
        else
        {
            ErrorLogger.Critical("Error trying to start Auto-Staging: Missing microscope or camera connection, or no auto staging steps found", null, "MICROSCOPE", true);
        }
    }
        
}

/// <summary>
/// Holds a recipe device type, the connected devices of the matching hardware kind, and the device
/// chosen for it. The list is built once, in the constructor.
/// </summary>
public class RecipeDeviceAssociator
{
    private RecipeDeviceType recipeDeviceType = null;
    private IDeviceBase selectedDevice = null;
    private List<IDeviceBase> connectedDevicesList = null;


    public RecipeDeviceAssociator(RecipeDeviceType rdt)
    {
        this.recipeDeviceType = rdt;
        // The type must be set before loading, because loading switches on its DeviceType ID.
        LoadConnectedDevicesList();
    }

    public RecipeDeviceType RecipeDeviceType
    {
        get { return recipeDeviceType; }
        set { recipeDeviceType = value; }
    }

    public IDeviceBase SelectedDevice
    {
        get { return selectedDevice; }
        set
        {
            this.selectedDevice = value;
            // The log line reads the new device's name, so assigning null throws here after the
            // field has been set.
            AuditLogger.Debug("Recipe Device Type: " + this.RecipeDeviceType.Type + " ASSOCIATED WITH: " + this.SelectedDevice.Name, "GENERAL");
        }
    }

    public List<IDeviceBase> ConnectedDevicesList
    {
        get { return connectedDevicesList; }
        set { connectedDevicesList = value; }
    }

    private void LoadConnectedDevicesList()
    {
        List<IDeviceBase> connectedDevices = new List<IDeviceBase>();

        // ID 6 gathers the connected valves and ID 4 the connected pumps. Any other ID leaves the
        // list empty.
        switch (this.RecipeDeviceType.DeviceType.DeviceTypeId)
        {
            case 6:
                foreach (IValve valve in ProjectExecution.HAL.ConnectedValves)
                {
                    connectedDevices.Add(valve);
                }
                break;
            case 4:
                foreach (IPump pump in ProjectExecution.HAL.ConnectedPumps)
                {
                    connectedDevices.Add(pump);
                }
                break;
        }

        // The list is replaced as a whole, and then its count and each device name are logged.
        ConnectedDevicesList = connectedDevices;

        AuditLogger.Debug($"## {ConnectedDevicesList.Count} Devices Connected!", "GENERAL");
        foreach (IDeviceBase device in ConnectedDevicesList)
        {
            AuditLogger.Debug("Device Name: " + device.Name, "GENERAL");
        }
    }

}
