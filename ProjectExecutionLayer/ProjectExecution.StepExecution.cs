/*
 * Runs one recipe step and holds the run-state flags that steer it. ExecuteRecipeStep saves the
 * run recipe status and waits out any pause. It then either returns early on the stop or skip
 * flags, or dispatches on the connected device type to a device-specific executor, recording the
 * outcome in a RecipeTimelineLog. Wait loops poll FlagsThrown to leave early and return
 * ReturnFlagBool, which is false only when a stop was requested. Setting IsRecipePaused freezes
 * and later re-arms the acquisition timer. The density-viscosity executors read their setpoints
 * from CurrentStepParameters rather than from the step passed in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection.Metadata;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// <summary>
        /// This function is for executing the recipe step
        /// </summary>
        private async Task<RecipeTimelineLog> ExecuteRecipeStep(RecipeStep recipeStep)
        {
            var startTime = HALib.UnixTime();
            var log = new RecipeTimelineLog(recipeStep);
            recipeStep.StepStartTime = DateTime.Now;
            // The status is "Stopping" when the recipe is not operating or a stop was requested.
            // It is written to OperatingRunRecipe before the save below, so the stored row
            // reflects it.
            string status = (IsRecipeOperating && !IsStopExecution) ? "Running" : "Stopping";
            OperatingRunRecipe.Status = status;
            OperatingRunRecipe.SetRecipeMetadata(SelectedRecipe);
            // These notifications make bound views re-read the selected step and the device list.
            // The AttachedRecipeDevices getter rebuilds a fresh collection on each read.
            SelectedRecipe.OnPropertyChanged(nameof(SelectedRecipe.SelectedRecipeStep));
            SetRecipeRunStatus();
            OnPropertyChanged(nameof(AttachedRecipeDevices));

            bool runRecipeUpdated = false;
            int tries = 0;

            // Saving the run recipe status is attempted up to 10 times, 50 ms apart, whether an
            // attempt throws or returns false.
            while (!runRecipeUpdated && tries < 10)
            {
                try
                {
                    AuditLogger.Trace($"Inside while of {nameof(ExecuteRecipeStep)}, Recipe Step ({recipeStep.Name}) with status {status}. Insert/Update of Run Recipe", LogCategories.GENERAL);
                    runRecipeUpdated = await DatabaseContainer.InsertOrUpdateRunRecipe(OperatingRunRecipe);
                    AuditLogger.Trace("Complete Insert/Update of Run Recipe", LogCategories.GENERAL);
                }
                catch (Exception e)
                {
                    ErrorLogger.Critical($"Failed to update Run Recipe ({OperatingRunRecipe.RunId}|{OperatingRunRecipe.RecipeId}) with status {status}", e, LogCategories.RECIPE);
                }
                // After ten failed attempts the loop ends and the step goes on to run anyway. A
                // failed save only leaves Critical log entries; no exception reaches the caller.
                if (!runRecipeUpdated)
                {
                    await Task.Delay(50);
                    tries++;
                }
            }



            // The pause state is recorded before waiting, so the log shows whether this step
            // started paused.
            log.IsPaused = IsRecipePaused;
            AuditLogger.Trace($"Before PauseIfPausedAsync in ExecuteRecipeStep for {recipeStep.Name}", LogCategories.GENERAL);
            await PauseIfPausedAsync(recipeStep, nameof(ExecuteRecipeStep));
            AuditLogger.Trace($"After PauseIfPausedAsync in ExecuteRecipeStep for {recipeStep.Name}", LogCategories.GENERAL);
            // The skip and stop flags are read only after the pause wait returns, so a flag set
            // while paused still applies to this step.
            log.IsSkipped = IsSkipStep;
            log.IsStopped = IsStopExecution;

            // Stop is checked before the skip flags, so with both set the log says "Stopped". Both
            // early returns keep Action without the " Completed" or " Failed" suffix.
            if (IsStopExecution)
            {
                AuditLogger.Info("Stop Execution Flag Caught! @ExecuteRecipeStep", LogCategories.GENERAL);
                log.Action = "Stopped";
                log.EndTime = HALib.UnixTime();
                return log;
            }

            if (IsSkipPhase || IsSkipStep)
            {
                string phase = IsSkipPhase ? "IsSkipPhase" : "IsSkipStep";
                AuditLogger.Info($"{phase} Flag Caught! @ExecuteRecipeStep", LogCategories.GENERAL);
                log.Action = "Skipped";
                log.EndTime = HALib.UnixTime();
                return log;
            }



            // A step with no device type or no connected device resolves to DeviceTypes.NULL and
            // runs as a deviceless step.
            int deviceTypeId = recipeStep.RecipeDeviceType?.ConnectedDevice?.DeviceTypeId ?? (int)DeviceTypes.NULL;

            AuditLogger.Trace($"About to choose step to execute for ({recipeStep.Name}, StepId {recipeStep.RecipeStepId}, StepTypeId {recipeStep.RecipeStepTypeId}) Device Type Id is {deviceTypeId}", LogCategories.GENERAL);


            // Cases that call no executor leave this false, so their Action ends in "Failed". For
            // example, "Missing Syringe Step!! Thus the step Failed".
            bool success = false;

            switch (deviceTypeId)
            {
                case (int)DeviceTypes.NULL:
                    AuditLogger.Trace($"Executing Deviceless Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteDevicelessStepAsync(recipeStep);
                    log.Action = nameof(ExecuteDevicelessStepAsync);
                    break;
                // Both strain-capable device types share the pressure-sensor executor.
                case (int)DeviceTypes.STRAINCONTROLLER:
                case (int)DeviceTypes.MANIFOLDWITHSTRAIN:
                    AuditLogger.Trace($"Executing Pressure Sensor Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecutePressureSensorStepAsync(recipeStep);
                    log.Action = nameof(ExecutePressureSensorStepAsync);
                    break;
                case (int)DeviceTypes.FLUIGENT:
                    AuditLogger.Trace($"Executing Pump Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecutePumpStepAsync(recipeStep);
                    log.Action = nameof(ExecutePumpStepAsync);
                    break;
                case (int)DeviceTypes.TEMPERATURESENSOR:
                    ErrorLogger.Warning("Steps are not implemented for temperature sensors!", null, LogCategories.SYSTEM);
                    log.Action = "Missing Temp Sensor Step!! Thus the step";
                    break;
                case (int)DeviceTypes.VALVE:
                    AuditLogger.Trace($"Executing Valve Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteValveStepAsync(recipeStep);
                    log.Action = nameof(ExecuteValveStepAsync);
                    break;
                case (int)DeviceTypes.LIGHTSOURCE:
                    AuditLogger.Trace($"Executing Light Source Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteLightSourceStep(recipeStep);
                    log.Action = nameof(ExecuteLightSourceStep);
                    break;
                case (int)DeviceTypes.SYRINGEPUMP:
                    AuditLogger.Trace($"Executing Syringe Step for {recipeStep.Name}", LogCategories.GENERAL);
                    ErrorLogger.Warning("Steps are not implemented for syringes!", null, LogCategories.SYSTEM);
                    log.Action = "Missing Syringe Step!! Thus the step";
                    break;
                case (int)DeviceTypes.DENSITYVISCOSITYSENSOR:
                    AuditLogger.Trace($"Executing Density Viscosity Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteDensityViscosityStepAsync(recipeStep);
                    log.Action = nameof(ExecuteDensityViscosityStepAsync);
                    break;
                case (int)DeviceTypes.MICROSCOPE:
                    AuditLogger.Trace($"Executing Microscope Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteMicroscopeStep(recipeStep);
                    log.Action = nameof(ExecuteMicroscopeStep);
                    break;
                case (int)DeviceTypes.TEMPERATURECONTROLLERTC720:
                    AuditLogger.Trace($"Executing Temperature Controller Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteTemperatureControllerStepAsync(recipeStep);
                    log.Action = nameof(ExecuteTemperatureControllerStepAsync);
                    break;
                case (int)DeviceTypes.CAMERA:
                    AuditLogger.Trace($"Executing Camera Step for {recipeStep.Name}", LogCategories.GENERAL);
                    success = await ExecuteCameraStepAsync(recipeStep);
                    log.Action = nameof(ExecuteCameraStepAsync);
                    break;
                default:
                    ErrorLogger.Warning($"Steps are not implemented for device type id {deviceTypeId}!", null, LogCategories.SYSTEM);
                    log.Action = "Device Type Not Found!! Thus the step";
                    break;
            }
            log.EndTime = HALib.UnixTime();
            // The suffix joins the executor name, for example "ExecutePumpStepAsync" plus "
            // Completed" when the pump step returned true.
            log.Action += success ? " Completed" : " Failed";
            return log;
        }

        /// <summary>
        /// Gives the result a wait loop should return after FlagsThrown reports a flag. Stop yields
        /// false, which counts as failure. Skip phase or skip step yields true, so the step counts
        /// as done. With no flag set it also returns true.
        /// </summary>
        public bool ReturnFlagBool()
        {
            if (IsStopExecution)
            {
                AuditLogger.Notice("Stop Execution Flag Caught! @ReturnFlagBool: return false", LogCategories.GENERAL);
                return false;
            }
            else if (IsSkipPhase)
            {
                AuditLogger.Notice("Skip Phase Flag Caught! @ReturnFlagBool: return true", LogCategories.GENERAL);
                return true;
            }
            else if (IsSkipStep)
            {
                AuditLogger.Notice("Skip Step Flag Caught! @ReturnFlagBool: return true", LogCategories.GENERAL);
                return true;
            }
            else return true;
        }

        /// <summary>
        /// True when any of stop, skip phase or skip step is set. Loops use it to leave early and
        /// then take their result from ReturnFlagBool.
        /// </summary>
        public bool FlagsThrown()
        {
            if (IsStopExecution)
            {
                return true;
            }
            else if (IsSkipPhase)
            {
                return true;
            }
            else if (IsSkipStep)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Sets the flags for the Camera Window
        /// </summary>
        public void SetCamerWindowFlags()
        {
            // Without a selected recipe, all three camera window flags are cleared, the same as
            // ResetCameraWindowFlags.
            if (SelectedRecipe == null)
            {
                DoesRecipeStartTimeLapse = false;
                DoesRecipeTakeSnapshots = false;
                DoesRecipeDoAutoStaging = false;
            }
            else
            {
                // Flattens the steps of every phase. Each flag is true if at least one step
                // anywhere in the recipe has that step type.
                IEnumerable<RecipeStep> rsc = SelectedRecipe.RecipePhase.SelectMany(x => x.RecipeStep);
                DoesRecipeStartTimeLapse = rsc.Any(s => s.RecipeStepTypeId == (int)StepTypes.TIMELAPSEINFINITE);
                DoesRecipeTakeSnapshots = rsc.Any(s => s.RecipeStepTypeId == (int)StepTypes.CAPTURE);
                DoesRecipeDoAutoStaging = rsc.Any(s => s.RecipeStepTypeId == (int)StepTypes.AUTOSTAGE);
            }

        }

        public void ResetCameraWindowFlags()
        {
            DoesRecipeStartTimeLapse = false;
            DoesRecipeTakeSnapshots = false;
            DoesRecipeDoAutoStaging = false;
        }

        #region Step Property Value Finding
        /// <summary>
        /// Returns the value of the first property entry whose PropertyId matches. It returns null
        /// when there is no such entry or its text does not parse as a double. For example, "2.5"
        /// gives 2.5 and "abc" gives null.
        /// </summary>
        public static double? GetNumericPropertyValue(RecipeStep recipeStep, int propertyId)
        {
            var propertyValue = recipeStep.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == propertyId).FirstOrDefault();

            if (propertyValue == null)
            {
                return null;
            }
            else
            {
                // The overload without a provider parses using the current culture.
                if (double.TryParse(propertyValue.Value, out var doubleValue))
                {
                    return doubleValue;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion
        #region Selected Recipe Properties
        public Recipe SelectedRecipe
        {
            get => _selectedRecipe;
            set
            {
                // Preload Recipe with all properties so as to skip Database access later on.
                Recipe preloadedRecipe;
                // The factory's result is stored, not the assigned instance, so the getter returns
                // the preloaded recipe.
                preloadedRecipe = RecipeFactory.GetCompleteRecipeByRecipe(value);
                SetAndNotify(ref _selectedRecipe, preloadedRecipe);
            }
        }

        public RunRecipe OperatingRunRecipe
        {
            get => _operatingRunRecipe;
            set
            {
                SetAndNotify(ref _operatingRunRecipe, value);
            }
        }

        public string RecipeRunStatus
        {
            get => _recipeRunStatus;
            set
            {
                SetAndNotify(ref _recipeRunStatus, value);
            }
        }

        public string RecipeRunStatusColor
        {
            get => _recipeRunStatusColor;
            set
            {
                SetAndNotify(ref _recipeRunStatusColor, value);
            }
        }

        public string VerifyCriteriaMet
        {
            get => _verifyCriteriaMet;
            set => SetAndNotify(ref _verifyCriteriaMet, value);
        }

        public string PauseContinueStep
        {
            get => pauseContinueStep;
            set => SetAndNotify(ref pauseContinueStep, value);
        }
        #endregion

        #region Execution Change Flags
        public StepParameters CurrentStepParameters
        {
            get => currentStepParameters;
            set
            {
                currentStepParameters = value;
                // This raises a static-property notification on every assignment, with no equality
                // check here.
                NotifyStaticPropertyChanged(nameof(CurrentStepParameters));
            }
        }

        public bool IsRecipeOperating
        {
            get => _isRecipeOperating;
            set
            {
                SetAndNotify(ref _isRecipeOperating, value);
            }
        }

        public bool IsStopExecution
        {
            get => _isStopExecution;
            set
            {
                SetAndNotify(ref _isStopExecution, value);
                // The run status is recomputed after the new value is stored, so it sees the
                // updated flag.
                SetRecipeRunStatus();
            }
        }

        public bool IsRecipeComplete
        {
            get => isRecipeComplete;
            set
            {
                SetAndNotify(ref isRecipeComplete, value);
                // As with IsStopExecution, the run status is recomputed once the completion flag
                // has changed.
                SetRecipeRunStatus();
            }
        }

        public bool IsSkipStep
        {
            get => _isSkipStep;
            set
            {
                SetAndNotify(ref _isSkipStep, value);
            }
        }

        public bool IsSkipPhase
        {
            get => _isSkipPhase;
            set
            {
                SetAndNotify(ref _isSkipPhase, value);
            }
        }

        /// <summary>
        /// Pausing also freezes the acquisition timer and stores how long it had left. Resuming
        /// re-arms the timer once with that remainder. A remainder of zero or less means nothing was
        /// saved or the due time had passed, so the timer is left stopped.
        /// </summary>
        public bool IsRecipePaused
        {
            get => _isRecipePaused;
            set
            {
                SetAndNotify(ref _isRecipePaused, value);
                SetRecipeRunStatus();
                // Image acquisition pause state always follows the recipe pause state.
                IsImageAcqPaused = value;
                if (value)
                {
                    // The remainder can be negative when the due time has already passed. The
                    // resume branch then leaves the timer stopped.
                    PauseRemainingTime = AcqTimerDueTime - DateTime.Now;
                    // With no timer, the remainder is still recorded.
                    AcquisitionTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                }
                else
                {
                    if (PauseRemainingTime > TimeSpan.Zero)
                    {
                        AcqTimerDueTime = DateTime.Now.Add(PauseRemainingTime);
                        AcquisitionTimer?.Change(PauseRemainingTime, TimeSpan.Zero);
                    }
                    // Clearing the remainder means a later resume with no pause in between does
                    // not re-arm the timer.
                    PauseRemainingTime = TimeSpan.Zero;
                }
            }
        }

        public TimeSpan PauseRemainingTime
        {
            get => _pauseRemainingTime;
            set
            {
                SetAndNotify(ref _pauseRemainingTime, value);
            }
        }

        public bool IsReadyToStart
        {
            get => _isReadyToStart;
            set
            {
                SetAndNotify(ref _isReadyToStart, value);
            }
        }

        public bool IsPhaseRepeating
        {
            get => _isPhaseRepeating;
            set
            {
                SetAndNotify(ref _isPhaseRepeating, value);
            }
        }

        public int RepeatedCount
        {
            get => _repeatedCount;
            set
            {
                SetAndNotify(ref _repeatedCount, value);
            }
        }
        #endregion

        public ObservableCollection<IDeviceBase> AttachedRecipeDevices
        {
            get
            {
                // Collects the connected device of every step across all phases. Steps with no
                // device type or device contribute null, which stays in the sequence handed to
                // Distinct with RecipeDeviceComparer.
                IEnumerable<IDeviceBase> temp = SelectedRecipe?.RecipePhase?
                        .SelectMany(rp => rp.RecipeStep.Select(rs => rs.RecipeDeviceType?.ConnectedDevice))
                        .Distinct(new RecipeDeviceComparer());

                // With no selected recipe or no phases, the result is an empty collection. A new
                // collection replaces the cached one on each read.
                if (temp != null) _attachedRecipeDevices = new ObservableCollection<IDeviceBase>(temp);
                else _attachedRecipeDevices = [];

                return _attachedRecipeDevices;
            }
        }

        public ObservableCollection<string> RecipeStartErrorList
        {
            get => _recipeStartErrorList;
            set => SetAndNotify(ref _recipeStartErrorList, value);
        }
        #region Density Viscosity Steps

        private async Task<bool> ExecuteDensityViscosityStepAsync(RecipeStep recipeStep)
        {
            // A stop or a halted phase fails the step immediately, before any step type is
            // examined or any pause handling runs.
            if (IsStopExecution || !ContinueCurrentPhase) return false;

            var stepTypeId = recipeStep.RecipeStepTypeId;
            bool stepSuccess;

            try
            {
                AuditLogger.Trace($"Executing Density Viscosity Step switch: StepTypeId {stepTypeId}", LogCategories.GENERAL);
                switch (stepTypeId)
                {
                    case (int)StepTypes.WAITFORTEMPERATURE:
                        AuditLogger.Trace($"Executing Density Viscosity Step: Wait for Temperature: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})", LogCategories.GENERAL);
                        stepSuccess = await ExecuteDensityViscosityWaitForTemperatureAsync(recipeStep);
                        break;
                    case (int)StepTypes.WAITFORPOINTS:
                        AuditLogger.Trace($"Executing Density Viscosity Step: Wait for Points: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})", LogCategories.GENERAL);
                        stepSuccess = await ExecuteDensityViscosityWaitForPointsAsync(recipeStep);
                        break;
                    case (int)StepTypes.STARTSTREAMING:
                        AuditLogger.Trace($"Executing Density Viscosity Step: Start DV Sensor: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})", LogCategories.GENERAL);
                        stepSuccess = ExecuteDensityViscosityStart(recipeStep);
                        break;
                    case (int)StepTypes.STOPSTREAMING:
                        AuditLogger.Trace($"Executing Density Viscosity Step: Stop DV Sensor: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})", LogCategories.GENERAL);
                        stepSuccess = ExecuteDensityViscosityStop(recipeStep);
                        break;
                    default:
                        AuditLogger.Trace($"Density Viscosity Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})", LogCategories.GENERAL);
                        // An unknown step type returns false directly and skips the
                        // pause-on-failure and the pause wait below.
                        ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteDensityViscosityStepAsync));
                        return false;
                }
            }
            catch (Exception e)
            {
                // Exceptions from any executor count as failure and lead to the pause below. This
                // includes the nullable casts of missing temperature parameters.
                ErrorLogger.Error("Density Viscosity Step Error Caught!:\n", e, LogCategories.SYSTEM);
                stepSuccess = false;
            }


            // Any false result pauses the recipe, including a stop caught inside a wait loop,
            // where ReturnFlagBool gives false. Skips give true and do not pause.
            if (!stepSuccess)
            {
                ErrorLogger.Error("A Density Viscosity Step Failed! Pause Execution!", null, LogCategories.SYSTEM);
                // Pause Recipe
                PauseRecipeCommand.Execute(nameof(ExecuteDensityViscosityStepAsync));
            }

            // The method waits here via the same pause helper that ExecuteRecipeStep uses, so a
            // failure-triggered pause holds the step until resumed.
            await PauseIfPausedAsync(recipeStep, nameof(ExecuteDensityViscosityStepAsync));
            return stepSuccess;
        }

        private bool ExecuteDensityViscosityStop(RecipeStep recipeStep)
        {
            IDensityViscositySensor sensor = GetCurrentStepDensityViscosity(recipeStep);
            try
            {
                // If no sensor was found, the call on null throws inside this try, and the method
                // returns false.
                sensor.StopStreaming();
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Density Viscosity Stop Error Caught!:\n", e, LogCategories.SYSTEM);
                return false;
            }

            return true;
        }

        private bool ExecuteDensityViscosityStart(RecipeStep recipeStep)
        {
            // The target point count comes from CurrentStepParameters. When it has no value, the
            // sensor keeps its existing NumberOfPointsToCollect.
            int? points = CurrentStepParameters.NumberOfPoints;

            IDensityViscositySensor sensor = GetCurrentStepDensityViscosity(recipeStep);
            if (points.HasValue)
            {
                sensor.NumberOfPointsToCollect = points.Value;
            }

            try
            {
                sensor.StartStreaming();
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Density Viscosity Start Error Caught!:\n", e, LogCategories.SYSTEM);
                return false;
            }

            return true;
        }
        private IDensityViscositySensor GetCurrentStepDensityViscosity(RecipeStep recipeStep)
        {
            // Only a connected device implementing IDensityViscositySensor is accepted.
            if (recipeStep.ConnectedDevice is IDensityViscositySensor dvDevice)
            {
                AuditLogger.Notice("Current Density Viscosity: " + dvDevice.Nickname, LogCategories.GENERAL);
                return dvDevice;
            }
            else
            {
                ErrorLogger.Warning("No Density Viscosity found!", null, LogCategories.SYSTEM);
                // A missing sensor stops the whole recipe, not just this step, and callers receive
                // null.
                StopRecipeCommand.Execute(nameof(GetCurrentStepDensityViscosity));
                return null;
            }
        }

        private async Task<bool> ExecuteDensityViscosityWaitForTemperatureAsync(RecipeStep recipeStep)
        {
            IDensityViscositySensor dv = GetCurrentStepDensityViscosity(recipeStep);
            // A null sensor also fails this pattern, so this returns false without touching the
            // sensor.
            if (dv is not ITemperatureSensor tempDV)
            {
                ErrorLogger.Warning("No Density Viscosity Sensor with Temperature found!", null, LogCategories.SYSTEM);
                return false;
            }

            // These nullable casts throw InvalidOperationException when the parameter has no
            // value. The caller's try catches it as a step failure.
            double temperature = (double)CurrentStepParameters.Temperature;
            double tolerance = (double)CurrentStepParameters.TemperatureTolerance;
            double timeWithinTolerance = CurrentStepParameters.Time;


            bool isWithinTolerance = false;
            int printCounter = 0;
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The loop repeats until the temperature has been inside tolerance and the stopwatch
            // shows at least the required hold time in seconds.
            while (!isWithinTolerance || stopwatch.Elapsed.TotalSeconds < timeWithinTolerance)
            {
                if (FlagsThrown())
                {
                    return ReturnFlagBool();
                }

                // Check Falses
                if (IsStopExecution || !ContinueCurrentPhase) return false;


                int i = 0;
                // This polls every 100 ms while the reading is outside tolerance and logs a
                // waiting message every 50 polls, about every 5 seconds.
                while (!HALib.IsWithinTolerance(tempDV.Temperature, temperature, tolerance))
                {
                    if (FlagsThrown())
                    {
                        return ReturnFlagBool();
                    }
                    // Check Falses
                    if (IsStopExecution || !ContinueCurrentPhase) return false;

                    if (isWithinTolerance) AuditLogger.Warning($"Temperature has gone outside acceptable tolerance. Timer will be reset. " +
                                                                $"Temp Reading ({HALib.RoundToSignificantDigits(tempDV.Temperature, 3)}), " +
                                                                $"Setpoint ({temperature}), Tolerance({tolerance})", LogCategories.GENERAL);

                    if (i % 50 == 0) AuditLogger.Info($"Waiting for Temperature to reach {temperature}°C...", LogCategories.GENERAL);

                    await Task.Delay(100);
                    i++;
                    // The stopwatch restarts on each out-of-tolerance poll, so the hold time
                    // counts from the last bad reading.
                    stopwatch.Restart();
                }

                if (!isWithinTolerance) AuditLogger.Notice($"Temperature has entered acceptable tolerance. Timer will be started.", LogCategories.GENERAL);
                // Once set, this stays true for the rest of the call. Any later excursion logs the
                // tolerance warning on each poll.
                isWithinTolerance = true;
                if (printCounter % 50 == 0) AuditLogger.Info($"Temperature {temperature}°C is within tolerance!", LogCategories.GENERAL);

                int remainingMs;
                if (stopwatch.Elapsed.TotalSeconds < timeWithinTolerance)
                {
                    // The wait is sized to land on a 100 ms boundary of the remaining time. For
                    // example, a 5 s hold with 1.234 s elapsed leaves 3766 ms, giving a delay of
                    // 66 + 1 = 67 ms; the following waits are about 100 ms.
                    remainingMs = (int)(timeWithinTolerance * 1000 - stopwatch.Elapsed.TotalMilliseconds);
                    int delayMs = (remainingMs % 100) + 1;
                    // Clamping keeps the delay between 1 and 101 ms, even when truncation leaves
                    // remainingMs at 0.
                    delayMs = Math.Max(1, Math.Min(101, delayMs));
                    await Task.Delay(delayMs);
                }

                printCounter++;
            }

            return true;
        }

        /// <summary>
        /// This function waits for a specific number of points to be collected by the Density Viscosity Sensor.
        /// </summary>
        private async Task<bool> ExecuteDensityViscosityWaitForPointsAsync(RecipeStep recipeStep)
        {
            IDensityViscositySensor dv = GetCurrentStepDensityViscosity(recipeStep);
            int? points = CurrentStepParameters.NumberOfPoints;
            // When NumberOfPoints has no value, the target already set on the sensor is kept.
            if (points.HasValue)
            {
                dv.NumberOfPointsToCollect = points.Value;
            }
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // The first IsStreaming check happens only after this 100 ms wait.
            await Task.Delay(100);
            if (!dv.IsStreaming)
            {
                AuditLogger.Info($"Density Viscosity Sensor is not streaming!", LogCategories.GENERAL);
            }
            int i = 0;
            // The loop polls every 100 ms until streaming stops or the collected count reaches the
            // target. For example, with a target of 20 it ends once 20 points are in. Progress is
            // logged every 50 polls.
            while (dv.IsStreaming && dv.NumberOfPointsCollected < dv.NumberOfPointsToCollect)
            {
                if (FlagsThrown())
                {
                    return ReturnFlagBool();
                }
                if (i % 50 == 0) AuditLogger.Info($"Waiting for Density Viscosity Sensor to collect Points: {dv.NumberOfPointsCollected}/{dv.NumberOfPointsToCollect}", LogCategories.GENERAL);

                // Check Falses
                if (IsStopExecution || !ContinueCurrentPhase) return false;

                await Task.Delay(100);
                i++;
            }

            // The success message is logged only when the target was reached, not when streaming
            // ended early.
            if (!(dv.NumberOfPointsCollected < dv.NumberOfPointsToCollect))
            {
                AuditLogger.Info($"Density Viscosity Sensor has collected desired points: {dv.NumberOfPointsCollected}/{dv.NumberOfPointsToCollect}", LogCategories.GENERAL);
            }

            // True is returned whether the target was reached, streaming stopped first, or the
            // sensor was never streaming.
            return true;
        }
        #endregion
    }
}
