/*
 * Runs a designed recipe and lets the UI control it while it runs. VerifyRecipeCanStart collects
 * blocking problems and sets IsReadyToStart. StartRecipe saves the run recipe record, clears the
 * control flags and hands off to ExecuteRecipe on a new thread. ExecuteRecipe walks the phases in
 * order and calls ExecuteRecipePhase, which runs each step through ExecuteRecipeStep. Pause,
 * resume, skip and stop only set or clear the shared booleans IsRecipePaused, IsSkipPhase,
 * IsSkipStep and IsStopExecution; the loops read these between phases and steps, and
 * PauseIfPausedAsync reads them while it waits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// <summary>
        /// Alerts the class that an image acquisition loop has started running and shouldn't be
        /// started again unless this is set to false.  This is set to false if we want to stop acquisition loop.
        /// </summary>
        public bool IsImageAcqPaused
        {
            get => _isImageAcqPaused;
            set
            {
                SetAndNotify(ref _isImageAcqPaused, value);
            }
        }

        public bool DoesRecipeStartTimeLapse
        {
            get => _doesRecipeStartTimeLapse;
            set
            {
                SetAndNotify(ref _doesRecipeStartTimeLapse, value);
                // DoesRecipeDoImageAcquisition is computed from this flag, so its change is raised
                // too; without it, bindings to the combined value would not refresh.
                OnPropertyChanged("DoesRecipeDoImageAcquisition");
            }
        }

        public bool DoesRecipeTakeSnapshots
        {
            get => _doesRecipeTakeSnapshots;
            set
            {
                SetAndNotify(ref _doesRecipeTakeSnapshots, value);
                // Raised for the same reason as in DoesRecipeStartTimeLapse: the combined property
                // depends on this flag.
                OnPropertyChanged("DoesRecipeDoImageAcquisition");
            }
        }

        public bool DoesRecipeDoAutoStaging
        {
            get => _doesRecipeDoAutoStaging;
            set
            {
                SetAndNotify(ref _doesRecipeDoAutoStaging, value);
                // Raised so the combined DoesRecipeDoImageAcquisition value refreshes when auto
                // staging changes.
                OnPropertyChanged("DoesRecipeDoImageAcquisition");
            }
        }

        /// <summary>
        /// True when any of the three flags is set; for example, only auto staging on gives true.
        /// The non-short-circuit | still gives the plain OR result.
        /// </summary>
        public bool DoesRecipeDoImageAcquisition => DoesRecipeStartTimeLapse | DoesRecipeTakeSnapshots | DoesRecipeDoAutoStaging;

        /// <summary>
        /// An image will be captured and recorded at this rate during the recipe run
        /// - in seconds
        /// - -1 for no image capture during the recipe run
        /// </summary>
        public double ImageSaveRate
        {
            get => _imageSaveRate;
            set
            {
                SetAndNotify(ref _imageSaveRate, value);
            }
        }

        /// <summary>
        /// Each recipe command carries a Loggable attribute with its message and Info severity.
        /// </summary>
        [Loggable(Message = "ProjectExecution : Start Recipe", Severity = LoggingSeverity.Info)]
        public RelayCommand StartRecipeCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Resume Recipe", Severity = LoggingSeverity.Info)]
        public RelayCommand ResumeRecipeCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Pause Recipe", Severity = LoggingSeverity.Info)]
        public RelayCommand PauseRecipeCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Stop Recipe", Severity = LoggingSeverity.Info)]
        public RelayCommand StopRecipeCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Skip Phase", Severity = LoggingSeverity.Info)]
        public RelayCommand SkipPhaseCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Skip Step", Severity = LoggingSeverity.Info)]
        public RelayCommand SkipStepCommand { get; set; }
        [Loggable(Message = "ProjectExecution : Restart Recipe Setup", Severity = LoggingSeverity.Info)]
        public RelayCommand RestartRecipeSetupCommand { get; set; }

        /// <summary>
        /// Executes a recipe created by the designer.
        /// </summary>
        /// <param name="selectedRecipe">The recipe to be executed.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task StartRecipe(object selectedRecipe)
        {
            // Anything that is not a Recipe, including null, is logged as critical and the method
            // returns before any flag or record is touched.
            if (!(selectedRecipe is PortalWebServer.Api.Data.Entities.Recipe opRecipe))
            {
                ErrorLogger.Critical($"Selected Recipe is not a valid Recipe! {selectedRecipe}. Recipe Cannot Start");
                return;
            }
            SetCamerWindowFlags();

            // Loads the run recipe for the current run and this recipe, stamps it with the Unix
            // time cast to int, and bumps NumberOfStarts so restarts are counted.
            OperatingRunRecipe = DatabaseContainer.GetRunRecipeById(CurrentRun.RunId, opRecipe.RecipeId);
            OperatingRunRecipe.DateTimeLastUpdated = (int)HALib.UnixTime();
            OperatingRunRecipe.NumberOfStarts += 1;


            // Attaches the designer recipe to the record and copies its metadata before the record
            // is saved.
            OperatingRunRecipe.Recipe = opRecipe;
            OperatingRunRecipe.SetRecipeMetadata(OperatingRunRecipe.Recipe);

            AuditLogger.Trace($"Starting Recipe {OperatingRunRecipe.Recipe?.Name} : {OperatingRunRecipe.RecipeId}");
            bool recipeUpdated = false;
            int tries = 0;
            // Up to 10 save attempts with a 50 ms wait after each failure, so about 500 ms of
            // waiting at worst. tries grows only on failure, and a tenth failure leaves
            // recipeUpdated false.
            while (!recipeUpdated && tries < 10)
            {
                recipeUpdated = await DatabaseContainer.InsertOrUpdateRunRecipe(OperatingRunRecipe);
                if (!recipeUpdated)
                {
                    await Task.Delay(50); // contention 
                    tries++;
                }
            }

            // If no save succeeded, the method returns here, so no flags are reset and no
            // execution thread starts.
            if (!recipeUpdated)
            {
                ErrorLogger.Critical($"Failed to save Recipe to buffer! {selectedRecipe}. Recipe Cannot Start");
                return;
            }

            // The flags must be cleared before the thread starts, because ExecuteRecipe returns at
            // once if IsStopExecution is still true from an earlier stop.
            IsStopExecution = false;
            IsSkipPhase = false;
            IsSkipStep = false;
            IsRecipePaused = false;
            // A fresh map for each run, keyed by phase id, step id and control variable name.
            RecipeSequences = new Dictionary<(int phaseId, int stepId, string controlVar), int>();

            // In Order to start rendering the step we need to notify the recipe
            //-------------------------------------------------------------------
            OnPropertyChanged(nameof(SelectedRecipe));
            // Also raised on the selected recipe itself so the step being rendered updates.
            SelectedRecipe.OnPropertyChanged(nameof(SelectedRecipe.SelectedRecipeStep));
            OnPropertyChanged(nameof(AttachedRecipeDevices));

            // Execute on Thread
            var recipeExecutionThread = new Thread(ExecuteRecipe);
            // StartRecipe returns once the thread is started, not when the recipe ends.
            // ExecuteRecipe is async void, so this thread runs it only up to its first incomplete
            // await; the rest continues as task continuations.
            recipeExecutionThread.Start();
        }

        /// <summary>
        /// Checks whether the selected recipe can be started and collects the reasons it cannot.
        /// </summary>
        public void VerifyRecipeCanStart()
        {
            // A new collection on each call drops earlier errors. With no recipe selected, one
            // error is added and the method returns before IsReadyToStart is assigned.
            RecipeStartErrorList = new ObservableCollection<string>();
            if (SelectedRecipe == null)
            {
                RecipeStartErrorList.Add("A recipe must be selected");
                return;
            }

            // Adds one message per configured device that lacks a connected device; two
            // unconnected devices give two messages.
            if (SelectedRecipe?.ConfiguredDevices?.Any(x => x.ConnectedDevice is null) == true)
            {
                foreach (var cd in SelectedRecipe.ConfiguredDevices)
                {
                    if (cd.ConnectedDevice is null)
                    {
                        RecipeStartErrorList.Add($"Device Type {cd.Type} is missing a connected device");
                    }
                }
            }

            // Each configured variable whose value is null or empty adds its own message.
            if (SelectedRecipe?.ConfiguredVariables?.Any(x => string.IsNullOrEmpty(x.Value)) == true)
            {
                foreach (var cv in SelectedRecipe.ConfiguredVariables)
                {
                    if (string.IsNullOrEmpty(cv.Value))
                    {
                        RecipeStartErrorList.Add($"Variable ({cv.Variable}) is missing a value");
                    }
                }
            }

            // Flattens the steps of all phases; the query is lazy and is re-enumerated by each Any
            // below.
            var recipeSteps = SelectedRecipe.RecipePhase.SelectMany(x => x.RecipeStep);

            // Auto staged time lapse steps need a connected microscope and at least one auto stage
            // step; both messages can be added together.
            if (recipeSteps.Any(x => x.RecipeStepTypeId == (int)RecipeStepTypesEnumeration.AutostagedTimeLapse))
            {
                if (!HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
                    RecipeStartErrorList.Add("A Microscope must be connected to execute Auto Staging");

                if (SelectedAutostageSetup?.AutostageSteps == null || SelectedAutostageSetup?.AutostageSteps.Count == 0)
                    RecipeStartErrorList.Add("Auto Staging Steps must be defined to execute Auto Staged Time Lapse. Generate them in the Camera Window->Auto Staging Tab.");
            }

            // Checks each Set Microscope Parameter step on its own and reports it as phase
            // sequence dot step sequence.
            if (recipeSteps.Any(x => x.RecipeStepTypeId == (int)RecipeStepTypesEnumeration.SetMicroscopeParameter))
            {
                foreach (var recipePhase in SelectedRecipe.RecipePhase)
                {
                    foreach (var recipeStep in recipePhase.RecipeStep)
                    {
                        if (recipeStep.RecipeStepTypeId == (int)RecipeStepTypesEnumeration.SetMicroscopeParameter)
                        {
                            var pv = recipeStep.RecipeStepPropertyValue.FirstOrDefault(x => x.PropertyId == (int)RecipeStepPropertyEnumeration.CubeType);
                            // A step with no CubeType property gets an error, and continue skips
                            // its hardware check.
                            if (pv == null)
                            {
                                RecipeStartErrorList.Add($"A Cube Type must be defined for the Set Microscope Parameter Step {recipeStep.RecipePhase.Sequence}.{recipeStep.Sequence}. None were found");
                                continue;
                            }

                            // With no microscope connected, the cube check is skipped for this
                            // step. Otherwise only the first connected microscope is used, and the
                            // cube must match the Item2 of some configured cube entry.
                            if (!HardwareAbstraction.Instance.ConnectedMicroscopes.Any()) continue;
                            if (HardwareAbstraction.Instance.ConnectedMicroscopes.First().CubeSlider == null)
                                RecipeStartErrorList.Add($"A Cube Slider must be connected to execute Set Microscope Parameter");
                            else if (!HardwareAbstraction.Instance.ConnectedMicroscopes.First().CubeSlider.ConfiguredCubeList.Any(c => c.Item2 == pv.Value))
                                RecipeStartErrorList.Add($"Recipe step {recipeStep.RecipePhase.Sequence}.{recipeStep.Sequence} is configured to set Micrscope cube to {pv.Value}, but Microscope is not configured with that cube type.");

                        }
                    }
                }
            }

            // Either shutter step type requires at least one connected light source.
            if (recipeSteps.Any(x => x.RecipeStepTypeId == (int)RecipeStepTypesEnumeration.LightShutterOpen ||
                 x.RecipeStepTypeId == (int)RecipeStepTypesEnumeration.LightShutterClose))
            {
                if (!HardwareAbstraction.Instance.ConnectedLightSources.Any())
                    RecipeStartErrorList.Add("A Light Source must be connected to execute Light Shutter Control");
            }

            // Ready only when no error of any check above was collected.
            IsReadyToStart = !RecipeStartErrorList.Any();
        }

        public void PauseRecipe(object parameter = null)
        {
            // The actor for the audit log: "User" when no parameter is given, otherwise the
            // parameter's text.
            String who = parameter == null ? "User" : parameter.ToString();
            //Increment the Pause/Skip value in the selected recipe step
            if (SelectedRecipe.SelectedRecipeStep != null && !IsRecipePaused)
            {
                // PauseCount is counted only when not already paused, so repeated pause requests
                // count once. The break ends only the inner loop, and the outer loop goes on
                // through the remaining phases.
                foreach (var runRecipePhase in SelectedRecipe.RecipePhase)
                {
                    foreach (var runRecipeStep in runRecipePhase.RecipeStep)
                    {
                        if (runRecipeStep.RecipeStepId == SelectedRecipe.SelectedRecipeStep.RecipeStepId)
                        {
                            runRecipeStep.PauseCount++;
                            break;
                        }
                    }
                }
            }

            AuditLogger.Info($"Paused by {who}");
            // The flag is set even when no step is selected; the running recipe acts on it in
            // PauseIfPausedAsync.
            IsRecipePaused = true;


        }

        public void ResumeRecipe()
        {
            AuditLogger.Info($"Resume Recipe...");
            // Clearing the flag ends the wait in PauseIfPausedAsync within one 250 ms poll.
            IsRecipePaused = false;
        }

        public void SkipPhase()
        {
            //Increment the Pause/Skip value in the selected recipe step
            if (SelectedRecipe.SelectedRecipeStep != null)
            {
                // The phase is found through the selected step's RecipePhaseId, and its SkipCount
                // is increased once.
                foreach (var runRecipePhase in SelectedRecipe.RecipePhase)
                {
                    if (runRecipePhase.RecipePhaseId == SelectedRecipe.SelectedRecipeStep.RecipePhaseId)
                    {
                        runRecipePhase.SkipCount++;
                        break;
                    }
                }
            }
            // ExecuteRecipePhase checks this before each step and leaves the phase; it also ends a
            // pause wait. ExecuteRecipe clears it before the next phase.
            IsSkipPhase = true;
        }

        public void SkipStep()
        {
            //Increment the Pause/Skip value in the selected recipe step
            if (SelectedRecipe.SelectedRecipeStep != null)
            {
                foreach (var runRecipePhase in SelectedRecipe.RecipePhase)
                {
                    foreach (var runRecipeStep in runRecipePhase.RecipeStep)
                    {
                        // Counts the skip on the matching step. IsSkipStep is cleared by
                        // ExecuteRecipePhase before every step and also ends a pause wait.
                        if (runRecipeStep.RecipeStepId == SelectedRecipe.SelectedRecipeStep.RecipeStepId)
                        {
                            runRecipeStep.SkipCount++;
                            break;
                        }
                    }
                }
            }
            IsSkipStep = true;
        }

        public void StopRecipe(object parameter)
        {
            // Same actor rule as PauseRecipe: null becomes "User".
            String who = parameter == null ? "User" : parameter.ToString();
            AuditLogger.Info($"Stopped by {who}");

            // Checked before each phase and each step, and it ends a pause wait. It stays set
            // until StartRecipe clears it.
            IsStopExecution = true;
            // Camera window flags are reset right away; ExecuteRecipe resets them again when it
            // finishes.
            ResetCameraWindowFlags();

        }

        /// <summary>
        /// Executes the LoopStart step: Starts the staged time lapse imaging loop.
        /// </summary>
        /// <returns>True if the staging loop was successfully started, false otherwise.</returns>
        private async Task<bool> ExecuteStartStagedTimeLapse()
        {
            // A second start is refused while acquisition is running, and false tells the caller
            // the step did not start a loop.
            if (IsAcquisitionRunning)
            {
                ErrorLogger.Error("Time Lapse Already Running");
                return false;
            }

            // The step parameters change LoopCount and the wait time only when present, so
            // otherwise earlier values stay in force. The ushort cast keeps the low 16 bits in an
            // unchecked context, so 70000 becomes 4464.
            var loopCount = CurrentStepParameters.CompositeFrameLoopCount;
            var stageTime = CurrentStepParameters.StagedLoopWaitTime;

            if (loopCount.HasValue)
                LoopCount = (ushort)loopCount.Value;
            if (stageTime.HasValue)
                AutoStagingLoopWaitTime = stageTime.Value;

            await RunAutoStageTimeLapse();
            return true;
        }

        /// <summary>
        /// Executes the LoopEnd step: Stops the staged time lapse imaging loop.
        /// </summary>
        /// <returns>True if the staging loop was successfully stopped.</returns>
        private bool ExecuteStopStagedTimeLapse()
        {
            // Only requests the stop and reports true without waiting for the loop to end.
            RequestStopAutoStageTimeLapse();
            return true;
        }

        public void SetRecipeRunStatus()
        {
            // Status is picked by priority: no record, stopped, paused, complete, running if a
            // step is selected, else not running. A run that is both stopped and paused shows
            // STOPPED.
            if (OperatingRunRecipe == null)
            {
                RecipeRunStatus = "No Recipe Started";
                RecipeRunStatusColor = "White";
            }
            else
                if (IsStopExecution)
            {
                RecipeRunStatus = "STOPPED";
                RecipeRunStatusColor = "Red";
            }
            else
                    if (IsRecipePaused)
            {
                RecipeRunStatus = "Paused";
                RecipeRunStatusColor = "Orange";
            }
            else
                        if (IsRecipeComplete)
            {
                RecipeRunStatus = "Recipe Complete!";
                RecipeRunStatusColor = "Green";
            }
            else
                            if (SelectedRecipe.SelectedRecipeStep != null)
            {
                RecipeRunStatus = "Running";
                RecipeRunStatusColor = "Green";
            }
            else
            {
                RecipeRunStatus = "Not Running";
                RecipeRunStatusColor = "White";
            }

        }

        private void RestartRecipeSetup()
        {
            // Only clears IsRecipeOperating; no other flag or record is changed.
            IsRecipeOperating = false;
        }
        /// <summary>
        /// Asynchronously pauses the recipe execution if <see cref="IsRecipePaused"/> is true.
        /// </summary>
        /// <param name="recipeStep">The current recipe step.</param>
        /// <param name="callLocation">The stack location of the caller.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task PauseIfPausedAsync(RecipeStep recipeStep, string callLocation = null)
        {
            // Returns at once when not paused. Otherwise all recipe pumps stop before the wait and
            // the paused pumps resume after it.
            if (!IsRecipePaused) return;
            StopAllRecipePumps();
            int printCounter = 0;
            // Polls every 250 ms until resume, stop, skip phase or skip step. The notice is logged
            // when printCounter is 0, 8, 16 and so on, so about every 2 seconds.
            while (IsRecipePaused && !IsStopExecution)
            {
                if (IsSkipPhase || IsSkipStep)
                {
                    break;
                }
                await Task.Delay(250);
                if (printCounter++ % 8 == 0)
                {
                    AuditLogger.Notice("RECIPE EXECUTION PAUSED!");
                }
            }

            // Runs on every way out of the wait, including a stop.
            ResumeAllPausedPumps();
        }

        /// <summary>
        /// Executes the recipe phases and steps.
        /// </summary>
        private async void ExecuteRecipe()
        {
            // Guards against a stop flag already set before the thread got here.
            if (IsStopExecution) return;
            IsRecipeComplete = false;
            IsRecipeOperating = true;

            // Orders phases by Sequence with RecipePhaseId as tie-break, and copies them to a list
            // so the indexed loop works on a fixed order.
            List<RecipePhase> recipePhasesToRun = SelectedRecipe.RecipePhase.OrderBy(x => x.Sequence).ThenBy(x => x.RecipePhaseId).ToList();
            // The phase index is a field, not a local; the loop reads and advances it on each
            // pass.
            currentPhaseSequenceNumber = 0;

            //===================================================
            //Execute recipe Phases in order 
            //--------------------------------------------------
            for (; currentPhaseSequenceNumber < recipePhasesToRun.Count; currentPhaseSequenceNumber++)
            {
                AuditLogger.Trace($"Looping in {nameof(ExecuteRecipe)}, about to start phase {recipePhasesToRun[currentPhaseSequenceNumber].Sequence}");
                var recipePhase = recipePhasesToRun[currentPhaseSequenceNumber];

                // Cleared for each phase so a skip aimed at the previous phase does not carry
                // over.
                IsSkipStep = false;
                IsSkipPhase = false;

                if (IsStopExecution)
                {
                    AuditLogger.Info("Stop Execution Flag Caught! @ExecuteRecipe");
                    break;
                }

                RecipeFactory.Instance.CurrentRecipePhase = recipePhase;
                // Repetitions start at 1 for every phase.
                PhaseRepetitions = 1;
                AuditLogger.Trace($"Starting Phase {recipePhase.Sequence} with repetitions = {PhaseRepetitions}");
                await ExecuteRecipePhase(recipePhase); // This method executes all steps in a phase
            }

            // Every phase's ExecutionCount is reset after the loop, whether it ended normally or
            // by a stop.
            foreach (var phase in SelectedRecipe.RecipePhase)
            {
                phase.ExecutionCount = 0;
            }

            // The status is set to Complete on both a normal end and a stop, and it is saved with
            // the same 10 tries and 50 ms waits as in StartRecipe.
            OperatingRunRecipe.Status = "Complete";
            bool recipeUpdated = false;
            int tries = 0;
            while (!recipeUpdated && tries < 10)
            {
                recipeUpdated = await DatabaseContainer.InsertOrUpdateRunRecipe(OperatingRunRecipe);
                if (!recipeUpdated)
                {
                    await Task.Delay(50); // contention 
                    tries++;
                }
            }

            if (!recipeUpdated)
            {
                // A failed final save is only logged; the rest of the wrap-up still runs.
                ErrorLogger.Critical($"Failed to save Recipe in conclusion to buffer!");
            }

            ResetCameraWindowFlags();
            IsRecipeComplete = true;
            // Clears the backing field directly, and the change is raised at the end of the
            // method.
            _attachedRecipeDevices = null;

            // After a stop, auto stage time lapse and image acquisition are also stopped.
            if (IsStopExecution)
            {
                AuditLogger.Info("Forcing stoppage of Imaging (if applicable)");
                StopAutoStageTimeLapse();
                StopImageAcquisition();
            }

            OnPropertyChanged(nameof(AttachedRecipeDevices));
        }

        /// <summary>
        /// Sets <paramref name="newRunProps"/> as the new per run properties, and saves them to the database
        /// </summary>
        /// <param name="newRunProps"></param>
        public async void SetRunPropertyValues(ICollection<RunPropertyValue> newRunProps)
        {
            // Entries with a null Value are removed from the passed collection itself; ToList
            // takes a snapshot so removing does not break the enumeration.
            foreach (var runPropertyValue in newRunProps.Where(x => x.Value is null).ToList())
                newRunProps.Remove(runPropertyValue);
            foreach (var runPropertyValue in newRunProps)
            {
                // Each remaining entry is tied to the current run before the collection replaces
                // the run's values and is saved. The method is async void, so callers cannot await
                // the save.
                runPropertyValue.RunId = CurrentRun.RunId;
            }
            CurrentRun.RunPropertyValue = newRunProps;
            await DatabaseContainer.InsertOrUpdateRunPropertyValues(newRunProps);
        }

        /// <summary>
        /// This method executes each step in a phase
        /// </summary>
        /// <param name="phase"></param>
        private async Task ExecuteRecipePhase(RecipePhase phase)
        {
            if (IsStopExecution) return;

            // The phase type is loaded only when it is not already attached.
            if (phase.PhaseType == null)
                phase.PhaseType = DatabaseContainer.GetPhaseTypeById(phase.PhaseTypeId);
            AuditLogger.Trace($"Starting Phase {phase.Sequence} of type {phase.PhaseType.Type}");
            // The phase start is awaited before any step of the phase runs.
            await StartNewPhase(phase.PhaseType);
            AuditLogger.Trace("Phase " + phase.PhaseType.Type + " started. ");

            ContinueCurrentPhase = true;
            // Counts runs of this phase; ExecuteRecipe resets the count at the end.
            phase.ExecutionCount++;

            //============================================
            // foreach step inside of phase, execute.
            //============================================
            foreach (var recipeStep in phase.RecipeStep.OrderBy(x => x.Sequence))
            {
                // Cleared before each step so a skip affects only the step it was aimed at.
                IsSkipStep = false;
                // Stop and skip phase are checked only between steps, so a running step is not cut
                // short by this loop.
                if (IsStopExecution)
                {
                    AuditLogger.Info("Stop Execution Flag Caught! @ExecuteRecipePhase");
                    break;
                }
                if (IsSkipPhase)
                {
                    AuditLogger.Info("Skip Phase Flag Caught! @ExecuteRecipePhase");
                    break;
                }
                try
                {
                    // The selected step and its parameters are set first, so the UI highlight and
                    // step code such as ExecuteStartStagedTimeLapse see the current step.
                    SelectedRecipe.SelectedRecipeStep = recipeStep;
                    CurrentStepParameters = new StepParameters(recipeStep);

                    AuditLogger.Trace($"Starting Step sequence #({recipeStep.Sequence}) of type {recipeStep.RecipeStepType.Type}, Type Id {recipeStep.RecipeStepTypeId}, " +
                        $"Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Step Name ({recipeStep.Name})");

                    // executes the steps here
                    RecipeTimelineLog log = await ExecuteRecipeStep(recipeStep);
                    AuditLogger.Trace($"Completed Step sequence #({recipeStep.Sequence}) of type {recipeStep.RecipeStepType.Type}, Type Id {recipeStep.RecipeStepTypeId}, " +
                        $"Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Step Name ({recipeStep.Name})");

                    // The timeline log returned for the step is added to the recipe's logs.
                    SelectedRecipe.RecipeLogs.Add(log);
                    // The 250 ms pause after each step keeps the current step's highlight visible.
                    await Task.Delay(250); // helps to display the highlight on the current step
                }
                catch (Exception e)
                {
                    // A failing step stops the whole recipe through the stop command, logging the
                    // method name as the actor. The next pass of the loop sees IsStopExecution and
                    // breaks.
                    ErrorLogger.Critical($"Major Error executing recipe step {recipeStep.RecipeStepId}. Stopping recipe Execution", e);
                    StopRecipeCommand.Execute(nameof(ExecuteRecipePhase));
                }
            }
        }
    }
}
