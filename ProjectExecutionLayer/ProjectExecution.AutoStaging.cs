/*
 * Manages autostaging for the first connected microscope. It builds steps from an XY location, a
 * filter cube/light position and an optional Z objective, saves them to the database as device
 * property values and reloads them, and runs a looped time-lapse that visits each step and
 * acquires an image. Steps live in SelectedAutostageSetup.AutostageSteps, and edits go through
 * TriggerAutoStagingStepsGenerated, which notifies listeners and then saves. The run is driven by
 * the shared IsAutoTimeLapseRunning, IsStopRequested, IsCurrentlyWaiting, RemainingLoops and
 * WaitTimeRemaining, all reset by StopAutoStageTimeLapse. Selecting a step by hand outside a run
 * moves the hardware and starts the live feed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DB_Connection;
using GeneralServices;
using HardwareInterfaces;
using Newtonsoft.Json;
using PortalWebServer.Api.Data.Entities;
using LoggingClass;
using File = System.IO.File;
using System.Windows.Documents;

namespace CalsaLin;

public partial class ProjectExecution : NotifiableBase
{
    #region Private Functions

    /// <summary>
    /// Builds one step from three position pairs. The cube pair's Item1 is the cube type and its
    /// Item2 the light percentage. Returns null for an undefined or None cube type, and callers
    /// skip null results. The Z pair is optional: without it, the Z key and value stay null and the
    /// text is "N/A". For example, an XY value of (12.5, 3) gives the text "12.5,3".
    /// </summary>
    private AutoStagingStep CreateAutostageStep(KeyValuePair<string, Tuple<double, double>> xyInfo,
        KeyValuePair<string, Tuple<double, double>> cubeInfo, KeyValuePair<string, Tuple<double, double>>? zObjInfo)
    {
        CubeType cubeType;
        // Item1 is a double, and the int cast truncates it before the check, so 2.7 is tested as
        // 2.
        if (Enum.IsDefined(typeof(CubeType), (int)cubeInfo.Value.Item1))
        {
            cubeType = (CubeType)(int)cubeInfo.Value.Item1;
        }
        else
        {
            // Anything below this point is an invalid Cube setting. Enum of 0 is a null fluorescent cube setting (meaning T-lamp), and we ignore the step.
            return null;
        }

        if (cubeType == CubeType.None)
        {
            return null;
        }

        // The key fields are what SaveAutostagesToDB matches against the microscope's position
        // dictionaries, and the value fields feed AutoStagesToStackMetadata and the light
        // intensity.
        var step = new AutoStagingStep
        {
            XYLocationKey = xyInfo.Key,
            XyLocationValue = xyInfo.Value,
            XYLocationText = $"{xyInfo.Value.Item1},{xyInfo.Value.Item2}",
            CubeLightKey = cubeInfo.Key,
            CubeLightValue = cubeInfo.Value,
            CubeLightText = $"{cubeType.Description()} : {cubeInfo.Value.Item2}%",
            ZObjectiveKey = zObjInfo?.Key,
            ZObjectiveValue = zObjInfo?.Value,
            ZObjectiveText = zObjInfo.HasValue
                ? $"{zObjInfo.Value.Value.Item1}{zObjInfo.Value.Value.Item2}"
                : "N/A",
        };
        return step;
    }

    /// <summary>
    /// Reload autostaging steps from database and application context.
    /// </summary>
    private async void ReloadAutoStaging()
    {
        // If no saved autostages are found, we will create one.
        if (SelectedAutostageSetup == null && !AvailableAutostageSetups.Any())
        {
            ErrorLogger.Error("Creating new Autostage configuration, as none have been created before",
                category: LogCategories.MICROSCOPE);
            // With no setups at all, a fresh one is created and nothing is read from the database.
            CreateNewAutostageSetup();
            return;
        }
        
        if (SelectedAutostageSetup == null)
            return;

        if (!HAL.ConnectedMicroscopes.Any())
            return;

        // Only the first connected microscope is used. Its stored properties whose names contain
        // "AutostageStep" each hold "(xyId,cubeId,zId)" property IDs written by
        // SaveAutostagesToDB.
        var microscope = HAL.ConnectedMicroscopes[0];
        var dbMicroscope = await DatabaseContainer.GetDeviceFromIDevice(microscope);
        if (dbMicroscope == null)
            return;

        // The query is lazy and is evaluated again by Any and by the foreach.
        var savedAutostages = dbMicroscope.DevicePropertyValue.Where(dpv => dpv.Property?.Name?.Contains("AutostageStep") == true);

        if (!savedAutostages.Any())
        {
            AuditLogger.Notice("No saved autostages found in the database");
            return;
        }

        // The list is cleared only after saved entries are known to exist, so an empty database
        // leaves the current steps in place.
        SelectedAutostageSetup.AutostageSteps.Clear();
        foreach (var stage in savedAutostages)
        {
            // "(5,7,0)" becomes "5,7,0" and then the three parts "5", "7" and "0".
            string cleanedValue = stage.Value.Replace("(", "").Replace(")", "");
            string[] values = cleanedValue.Split(',');

            if (values.Length != 3)
            {
                ErrorLogger.Error("Error parsing autostage value " + stage.Value + " from the database. " +
                                  "Requires 3 values, regardless if they are valid",
                    category: LogCategories.MICROSCOPE);
                continue;
            }

            // (0,0,0) is the value SaveAutostagesToDB writes into slots left over after the list
            // shrank, so these slots are skipped silently.
            if (values[0] == "0" && values[1] == "0" && values[2] == "0")
            {
                continue;
            }

            // Each ID is resolved to the device property value with that PropertyId. A Z ID with
            // no match leaves zObjectiveDpv null, and the step is then built without an objective.
            var xyDpv = dbMicroscope.DevicePropertyValue.FirstOrDefault(d => d.PropertyId == int.Parse(values[0]));
            var cubeDpv = dbMicroscope.DevicePropertyValue.FirstOrDefault(d => d.PropertyId == int.Parse(values[1]));
            var zObjectiveDpv = dbMicroscope.DevicePropertyValue.FirstOrDefault(d => d.PropertyId == int.Parse(values[2]));

            // XY and cube are required. Z is optional.
            if (xyDpv == null || cubeDpv == null)
            {
                ErrorLogger.Error("Error parsing autostage value " + stage.Value + " from the database. " +
                                  "Could not find the required Device Property Values",
                    category: LogCategories.MICROSCOPE);
                continue;
            }

            // Get last result from splitting the propetry name. For example, PE.FilterCubeLightPositions.C ==> C
            string xyIndexKey = xyDpv.Property.Name.Split('.').LastOrDefault();
            // The last dot-separated segment is the key that SaveAutostagesToDB built into the
            // name, and it indexes the microscope's dictionaries below. Those indexers throw if
            // the key is absent.
            string cubeIndexKey = cubeDpv.Property.Name.Split('.').LastOrDefault();
            string zObjectiveIndexKey = zObjectiveDpv?.Property.Name.Split('.').LastOrDefault();

            // Create tuple pairs for the enums, as this is what the objects require
            var xyValue = new KeyValuePair<string, Tuple<double, double>>(xyIndexKey,
                microscope.XYStageLocations[xyIndexKey]);
            var cubeValue = new KeyValuePair<string, Tuple<double, double>>(cubeIndexKey,
                microscope.FilterCubeLightPositions[cubeIndexKey]);

            KeyValuePair<string, Tuple<double, double>>? zObjectiveValue = null;
            if (zObjectiveIndexKey != null)
            {
                zObjectiveValue = new KeyValuePair<string, Tuple<double, double>>(zObjectiveIndexKey,
                    microscope.ZStageObjectivePositions[zObjectiveIndexKey]);
            }

            // A step whose cube type is None or undefined comes back null and is left out.
            var step = CreateAutostageStep(xyValue, cubeValue, zObjectiveValue);
            if (step != null)
                SelectedAutostageSetup.AutostageSteps.Add(step);
        }

        // Unlike TriggerAutoStagingStepsGenerated, this raises the event without saving back to
        // the database.
        AutoStagingStepsGenerated?.Invoke(this, new AutoStagesGeneratedEventArgs
        {
            Stages = SelectedAutostageSetup.AutostageSteps,
        });
        OnPropertyChanged(nameof(CanStartAutoStaging));
        VerifyRecipeCanStart();
    }

    /// <summary>
    /// Removes the step only if it is in the selected setup's list. Otherwise it logs and returns
    /// without raising any event.
    /// </summary>
    public async Task DeleteAutostagingStep(AutoStagingStep step)
    {
        AuditLogger.Info(
            $"Deleting autostaging step {step.XYLocationText}:{step.CubeLightText}:{step.ZObjectiveText}");
        int index = SelectedAutostageSetup.AutostageSteps.IndexOf(step);
        if (index < 0)
        {
            ErrorLogger.Error(
                $"Cant find autostaging step {step.XYLocationText}:{step.CubeLightText}:{step.ZObjectiveText}, in list.", 
                category: LogCategories.MICROSCOPE);
            return;
        }

        SelectedAutostageSetup.AutostageSteps.Remove(step);
        // Saving afterwards rewrites the slots from the shortened list and resets the trailing
        // slot to (0,0,0).
        await TriggerAutoStagingStepsGenerated();
    }
    
    /// <summary>
    /// Returns quietly when no microscope, database device or selected setup exists.
    /// </summary>
    public async Task SaveAutostagesToDB()
    {
        if (!HAL.ConnectedMicroscopes.Any())
        {
            // Don't log anything at Debug level, as this is called everytime the steps event is fired in the backend
            return;
        }

        // i names the slots. It counts across both loops, so the reset loop continues from the
        // first index after the last step.
        int i = 0;
        var microscope = HAL.ConnectedMicroscopes[0];
        var dbMicroscope = await DatabaseContainer.GetDeviceFromIDevice(microscope);

        if (dbMicroscope == null || SelectedAutostageSetup == null)
            return;

        foreach (var step in SelectedAutostageSetup?.AutostageSteps)
        {
            // The slot name comes from HALib.ExcelColumnNameFromInt(i). The index advances before
            // the checks below, so a skipped step still uses up an index.
            string autoStagePropName = "Microscope.AutostageStep." + HALib.ExcelColumnNameFromInt(i++);
            var xyPropLetter = microscope.XYStageLocations.FirstOrDefault(x => x.Key == step.XYLocationKey);
            var cubePropLetter = microscope.FilterCubeLightPositions.FirstOrDefault(x => x.Key == step.CubeLightKey);
            // With no Z key, FirstOrDefault yields a default pair whose Key is null. The property
            // name built from it then ends in ".", and the Z ID falls back to 0 unless a property
            // has that exact name.
            var zObjectiveLetter = microscope.ZStageObjectivePositions.FirstOrDefault(x => x.Key == step.ZObjectiveKey);

            if (!microscope.XYStageLocations.Any(x => x.Key == step.XYLocationKey) ||
                !microscope.FilterCubeLightPositions.Any(x => x.Key == step.CubeLightKey))
            {
                ErrorLogger.Error(
                    $"AutoStageStep {step.XYLocationText}:{step.CubeLightText}:{step.ZObjectiveText}, is missing a corresponding position from the microscope setup. Cannot save",
                    category: LogCategories.MICROSCOPE);
                continue;
            }

            // Names follow DeviceType.DictionaryName.Key, whose last segment ReloadAutoStaging
            // reads back as the key.
            string xyDevProp = $"{microscope.DeviceType}.{nameof(microscope.XYStageLocations)}.{xyPropLetter.Key}";
            string cubeDevProp =
                $"{microscope.DeviceType}.{nameof(microscope.FilterCubeLightPositions)}.{cubePropLetter.Key}";
            string zObjectiveDevProp =
                $"{microscope.DeviceType}.{nameof(microscope.ZStageObjectivePositions)}.{zObjectiveLetter.Key}";

            // ?? 0 turns a missing property into ID 0. That counts as missing for XY and cube, but
            // is stored as-is for Z.
            var xyDpvId = dbMicroscope.DevicePropertyValue
                .FirstOrDefault(d => d.Property.Name == xyDevProp)?.PropertyId ?? 0;
            var cubeDpvId = dbMicroscope.DevicePropertyValue
                .FirstOrDefault(d => d.Property.Name == cubeDevProp)?.PropertyId ?? 0;
            var zObjectiveDpvId = dbMicroscope.DevicePropertyValue
                .FirstOrDefault(d => d.Property.Name == zObjectiveDevProp)?.PropertyId ?? 0;

            if (xyDpvId == 0 || cubeDpvId == 0)
            {
                ErrorLogger.Error(
                    $"AutoStageStep {step.XYLocationText}:{step.CubeLightText}:{step.ZObjectiveText}, is missing a corresponding Device Property Value from the microscope setup. Cannot save",
                    category: LogCategories.MICROSCOPE);
                continue;
            }

            // For example, XY ID 5, cube ID 7 and no objective are stored as "(5,7,0)".
            string value = $"({xyDpvId},{cubeDpvId},{zObjectiveDpvId})";
            await DB.UpdateDevicePropertyValue(microscope, autoStagePropName, value);
        }

        bool stillNeedUpdate = true;
        // Later slots that already exist are reset to (0,0,0) until the first name not found. For
        // example, if five slots exist and three steps were processed, the slots at indices 3 and
        // 4 are reset, and the loop stops at index 5.
        while (stillNeedUpdate)
        {
            string resetAutoStagePropName = "Microscope.AutostageStep." + HALib.ExcelColumnNameFromInt(i++);
            if (dbMicroscope.DevicePropertyValue.Any(d => d.Property.Name == resetAutoStagePropName))
            {
                AuditLogger.Debug("Resetting " + resetAutoStagePropName + " to (0,0,0)");
                await DB.UpdateDevicePropertyValue(microscope, resetAutoStagePropName, "(0,0,0)");
            }
            else
            {
                AuditLogger.Debug("Stopping update at " + resetAutoStagePropName);
                stillNeedUpdate = false;
            }
        }
    }

    public async Task TriggerAutoStagingStepsGenerated()
    {
        // Listeners are notified first, then the steps are saved, so the database matches the list
        // a recipe reads after generation.
        AutoStagingStepsGenerated?.Invoke(this,new AutoStagesGeneratedEventArgs { Stages = SelectedAutostageSetup?.AutostageSteps});
        OnPropertyChanged(nameof(CanStartAutoStaging));

        // Save to database so when we GenerateAutostages, our recipe can see the values being saved.
        await SaveAutostagesToDB();
    }

    /// <summary>
    /// Sets the IsAutoTimeLapseRunning to true. Runs until manually stopped.
    /// </summary>
    private async Task RunAutoStageTimeLapse()
    {
        // A run needs a microscope, a camera, a light source and at least one step.
        if (!HAL.ConnectedMicroscopes.Any()
            || !HAL.ConnectedCameras.Any()
            || !HAL.ConnectedLightSources.Any()
            || SelectedAutostageSetup?.AutostageSteps.Any() != true)
        {
            ErrorLogger.Error(
                "Cannot run auto-staging as required planes of hardware or stages are missing. Check logs for details.",
                category: LogCategories.MICROSCOPE);
            return;
        }

        // Set timelapse to running, which prevents the user from making any changes from the display live feed autostage clicks
        IsAutoTimeLapseRunning = true;
        // These notifications let the bound controls re-read their enabled state now that a run is
        // active.
        OnPropertyChanged(nameof(CanStartAutoStaging));
        OnPropertyChanged(nameof(CanGenerateAutoStages));
        OnPropertyChanged(nameof(CanReloadAutoStages));
        // A LoopCount of 0 means unlimited. ushort.MaxValue acts as the marker and is never
        // decremented. A LoopCount of 3 gives three passes, then a stop.
        RemainingLoops = LoopCount == 0 ? ushort.MaxValue : LoopCount;
        // Triggered acquisition is started once before the first pass, and StopAutoStageTimeLapse
        // ends it.
        await StartTriggeredImageAcquistion();

        do
        {
            var stepIndex = 0;
            foreach (var step in SelectedAutostageSetup.AutostageSteps)
            {
                // A stop request is honoured only at the start of a pass, after a pass, or during
                // the wait, so a pass in progress always finishes.
                if (IsStopRequested && stepIndex == 0)
                {
                    // If looping, and looped back around to first stage, check if we need to exit out
                    StopAutoStageTimeLapse();
                    return;
                }

                // Setting the step during a run skips the setter's hardware moves and turns the
                // live feed off.
                SelectedStagingStep = step;
                // Waits 200 ms after selecting the step before acquiring.
                await Task.Delay(200);

                // If acquire requires us to stop, do so early (used by PlanAcquisition)
                if (!await ImageAcquisition())
                {
                    StopAutoStageTimeLapse();
                    return;
                }

                stepIndex++;
            }

            // Get out once we have used up the remaining non-infinite loops
            if (RemainingLoops != ushort.MaxValue)
            {
                // Only finite counts are decremented. The run stops when the count reaches 0.
                RemainingLoops -= 1;
                if (RemainingLoops == 0)
                {
                    StopAutoStageTimeLapse();
                    return;
                }
            }

            if (IsStopRequested)
            {
                StopAutoStageTimeLapse();
                return;
            }

            // If we do not need to exit out, then we trigger the wait timer before continueing the loop steps
            WaitTimeRemaining = AutoStagingLoopWaitTime;
            if (WaitTimeRemaining > 0)
            {
                // Remain inside this while loop until the wait is complete
                IsCurrentlyWaiting = true;
                while (IsCurrentlyWaiting)
                {
                    if (IsStopRequested)
                    {
                        IsCurrentlyWaiting = false;
                        StopAutoStageTimeLapse();
                        return;
                    }

                    WaitTimeRemaining = (WaitTimeRemaining >= 1)
                        ? WaitTimeRemaining - 1
                        : 0;

                    // Exiting via continue re-tests IsCurrentlyWaiting, which is now false, and
                    // skips the last sleep.
                    if (WaitTimeRemaining == 0)
                    {
                        IsCurrentlyWaiting = false;
                        continue; // Exit the wait time
                    }

                    await Task.Delay(1000);
                }
            }
        } while (true);
    }

    /// <summary>
    /// Works as a toggle: a second call while a stop is pending cancels it.
    /// </summary>
    private void RequestStopAutoStageTimeLapse()
    {
        if (IsStopRequested)
        {
            AuditLogger.Info("Stop of autostage time lapse has been cancelled");
            IsStopRequested = false;
            return;
        }
        else
        {
            AuditLogger.Info(
                "Requesting stop of autostage time lapse. Will stop once the last stage in the loop is complete");
            // The flag is only read by RunAutoStageTimeLapse at its check points, so the current
            // pass completes first.
            IsStopRequested = true;
        }
    }

    /// <summary>
    /// Stops the IsAutoTimeLapseRunning
    /// </summary>
    private void StopAutoStageTimeLapse()
    {
        // Clear the acquired structures dictionary
        AcquiredStructureKeys?.Clear();

        // On stop, the first step is selected and the microscope moved to it, so the hardware
        // rests on the list's start.
        if (HAL.ConnectedMicroscopes.Any() && SelectedAutostageSetup?.AutostageSteps.Any() == true)
        {
            // When we stop the time lapse, set the set back to the first in the list.
            SelectedStagingStep = SelectedAutostageSetup.AutostageSteps.First();
            HAL.ConnectedMicroscopes.First().MoveComponents(SelectedStagingStep);
        }

        IsAutoTimeLapseRunning = false;
        IsStopRequested = false;
        IsCurrentlyWaiting = false;

        // Zeroing is harmless because RunAutoStageTimeLapse re-derives both values when a new run
        // starts.
        RemainingLoops = 0;
        WaitTimeRemaining = 0;

        StopImageAcquisition();
        // The start button's state is refreshed after IsAutoTimeLapseRunning is cleared.
        OnPropertyChanged(nameof(CanStartAutoStaging));
    }

    private async Task DisplayLiveFeed()
    {
        if (!HAL.ConnectedCameras.Any() || !HAL.ConnectedLightSources.Any())
        {
            ErrorLogger.Error("No cameras or lightsource connected. live feed unable to start",
                category: LogCategories.MICROSCOPE);
            IsDisplayLiveFeed = false;
            return;
        }

        // Polls the first camera in a loop while IsDisplayLiveFeed is true. Each frame goes to the
        // selected step's LastImage, with about 200 ms between captures.
        while (IsDisplayLiveFeed)
        {
            var camera = HAL.ConnectedCameras[0];
            ImageAcquiredEventArgs args = await camera.CaptureSingleImage();
            
            // The flag is re-checked after the capture await because it may be cleared meanwhile,
            // and in that case the frame is dropped.
            if (IsDisplayLiveFeed == false)
                return;

            // A null result ends the feed and clears the flag, so a later selection can restart
            // it.
            if (args == null)
            {
                // 1 Image Capture Failed returns null event argument. Assume the user has manually disconnected the camera
                AuditLogger.Debug("1 Image Capture Failed returns null event argument. Assume the user has manually disconnected the camera");
                OnPropertyChanged(nameof(CanStartAutoStaging));
                IsDisplayLiveFeed = false;
                return;
            }

            if (SelectedStagingStep != null)
            {
                SelectedStagingStep.LastImage = args.ConvertedToImageSource();
            }

            await Task.Delay(200);
        }
    }

    #endregion

    #region Outside Accessible Functions

    /// <summary>
    /// Converts steps into acquisition metadata of distinct cubes, XY positions and Z objectives.
    /// Each position ID is HALib.IntFromExcelColumnName of the step's key, and the first step with
    /// a given ID wins. Throws when no camera or microscope is connected.
    /// </summary>
    public static RawImageStackMetadata AutoStagesToStackMetadata(IEnumerable<AutoStagingStep> stepsToConvert)
    {
        if (!HAL.ConnectedCameras.Any() || !HAL.ConnectedMicroscopes.Any())
        {
            throw new Exception("No camera or microscope connected");
        }

        var cubes = new List<Cube>();
        var xyPositions = new List<XYPosition>();
        var zObjectives = new List<ZObjective>();

        foreach (var stage in stepsToConvert)
        {
            if (stage.CubeLightKey != null
                && !cubes.Any(c => c.PositionId == HALib.IntFromExcelColumnName(stage.CubeLightKey)))
            {
                // Each cube gets the first camera's current exposure, cast to int at call time, so
                // every cube shares one exposure.
                cubes.Add(new Cube(HALib.IntFromExcelColumnName(stage.CubeLightKey),
                    ((CubeType)(int)stage.CubeLightValue.Item1).Description(),
                    (int)stage.CubeLightValue.Item1,
                    stage.CubeLightValue.Item2,
                    (int)HAL.ConnectedCameras[0].Exposure,
                    stage.CubeLightText));
            }

            if (stage.XYLocationKey != null
                && !xyPositions.Any(x => x.PositionId == HALib.IntFromExcelColumnName(stage.XYLocationKey)))
            {
                xyPositions.Add(new XYPosition(HALib.IntFromExcelColumnName(stage.XYLocationKey),
                    stage.XYLocationText,
                    stage.XyLocationValue.Item1,
                    stage.XyLocationValue.Item2));
            }

            // Steps without an objective add nothing here, so the Z list can be shorter than the
            // cube and XY lists or empty.
            if (stage.ZObjectiveKey != null
                && !zObjectives.Any(z => z.PositionId == HALib.IntFromExcelColumnName(stage.ZObjectiveKey)))
            {
                zObjectives.Add(new ZObjective(HALib.IntFromExcelColumnName(stage.ZObjectiveKey),
                    ((ObjectiveType)(int)stage.ZObjectiveValue.Item1).Description(),
                    (int)stage.ZObjectiveValue.Item1,
                    stage.ZObjectiveValue.Item2,
                    stage.ZObjectiveText));
            }
        }

        int cameraId = HAL.ConnectedCameras[0].DeviceId.Value;
        int? microscopeId = HAL.ConnectedMicroscopes[0].DeviceId;
        // The light source ID is null when none is connected, whereas camera and microscope are
        // guaranteed by the check above.
        int? lightSourceId = HAL.ConnectedLightSources.Any()
            ? HAL.ConnectedLightSources[0].DeviceId
            : null;

        return new RawImageStackMetadata(cameraId, microscopeId, lightSourceId, cubes, xyPositions, zObjectives);
    }
    
    public AutoStagingStep SelectedStagingStep
    {
        get => _selectedStagingStep;
        // A null value only notifies. Otherwise, outside a run, the setter moves the first
        // microscope, sets the light to the cube's percentage, starts the live feed if it is off,
        // and marks just this step as selected.
        set
        {
            SetAndNotify(ref _selectedStagingStep, value);

            if (value == null)
                return;

            if (!IsAutoTimeLapseRunning && HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
            {
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].MoveComponents(SelectedStagingStep);
            }

            if (!IsAutoTimeLapseRunning && HardwareAbstraction.Instance.ConnectedLightSources.Any() && SelectedStagingStep != null)
            {
                HardwareAbstraction.Instance.ConnectedLightSources[0].SetIntensity((int)SelectedStagingStep.CubeLightValue.Item2);
            }

            // Because null has already returned, the else branch runs only during a time-lapse,
            // where it turns the live feed off.
            if (!IsAutoTimeLapseRunning && value != null)
            {
                if (!IsDisplayLiveFeed)
                {
                    IsDisplayLiveFeed = true;
                    DisplayLiveFeedCommand.Execute(null);
                }
                // This has been manually selected. Set this as isSelected, change image display

                ManuallySelectedStagingStepIndex =
                    SelectedAutostageSetup.AutostageSteps.IndexOf(SelectedStagingStep);
                // Every other step is deselected and its LastImage cleared, so only the chosen
                // step shows the live image.
                foreach (var autostagingStep in SelectedAutostageSetup.AutostageSteps.Where(x => x != SelectedAutostageSetup.AutostageSteps[ManuallySelectedStagingStepIndex]))
                {
                    autostagingStep.IsSelected = false;
                    autostagingStep.LastImage = null;
                }

                SelectedAutostageSetup.AutostageSteps[ManuallySelectedStagingStepIndex].IsSelected = true;
            }
            else
            {
                // Not manually selected, stop the live feed
                IsDisplayLiveFeed = false;
            }
        }
    }

    public int ManuallySelectedStagingStepIndex
    {
        get => _manuallySelectedStagingStepIndex;
        set 
        { 
            SetAndNotify(ref _manuallySelectedStagingStepIndex, value);
        }
    }

    public ObservableCollection<AutostageSetup> AvailableAutostageSetups
    {
        get => _availableAutostageSetups; 
        set
        {
            SetAndNotify(ref _availableAutostageSetups, value);
        }
    }

    /// <summary>
    /// Marks setups as selected by Name, so any setup sharing the new one's name is marked, and so
    /// is the new instance itself. A null value deselects all.
    /// </summary>
    public AutostageSetup SelectedAutostageSetup
    {
        get => _selectedAutostageSetup;
        set
        {
            SetAndNotify(ref _selectedAutostageSetup, value);
            foreach (var setup in AvailableAutostageSetups)
            {
                if (value == null)
                {
                    setup.IsSelected = false;
                }
                else if (setup.Name == value.Name)
                {
                    setup.IsSelected = true;
                    _selectedAutostageSetup.IsSelected = true;
                }
                else
                {
                    setup.IsSelected = false;
                }
            }

            OnPropertyChanged(nameof(CanStartAutoStaging));
            SelectedAutostageSetupChanged?.Invoke(this, EventArgs.Empty);
            // Listeners receive the new setup's steps, or null, without anything being saved.
            AutoStagingStepsGenerated?.Invoke(this, new AutoStagesGeneratedEventArgs { Stages = SelectedAutostageSetup?.AutostageSteps });
        }
    }

    public bool CanStartAutoStaging
    {
        get
        {
            // Starting needs no active run or acquisition, at least one step, no forced camera
            // disconnect, and a connected camera and microscope.
            return !IsAutoTimeLapseRunning
                   && SelectedAutostageSetup?.AutostageSteps.Any() == true
                   && !IsAcquisitionRunning
                   // Temp workaround until we get hot-detection of light source connections
                   # region Temp Workaround
                   && !IsForcedCameraDisconnectDetected
                   # endregion
                   && HardwareAbstraction.Instance.ConnectedCameras.Any()
                   && (HardwareAbstraction.Instance.ConnectedMicroscopes.Any());
        }
    }
    
    public bool CanGenerateAutoStages
    {
        get
        {
            // Generating needs the first microscope to have at least one XY location and one cube
            // position. Z positions are not required, matching how steps treat the objective as
            // optional.
            return (HAL.ConnectedMicroscopes.Any()
                    && HAL.ConnectedMicroscopes[0].XYStageLocations?.Any() == true)
                && (HAL.ConnectedMicroscopes[0].FilterCubeLightPositions?.Any() == true);
        }
    }
    
    public bool CanReloadAutoStages
    {
        // Reloading has the same hardware requirements as generating.
        get => CanGenerateAutoStages;
    }

    #endregion
}
