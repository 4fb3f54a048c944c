/*
 * Holds the run, test and chip state that the execution panels bind to, and runs the camera steps
 * of a recipe. Most setters store through SetAndNotify and then call UpdateProjectState. The ID
 * setters and the entity setters update each other, so changing either one keeps the pair aligned.
 * Adding or removing a run sample saves the change through StorageAbstractionLayer first, then
 * updates CurrentRun.RunSample and the sample's in-use flag. Scanned items are routed to a
 * validator by their type. Camera steps go through one dispatcher, which pauses the recipe when a
 * step fails and then waits while the recipe is paused.
 */
using GeneralServices;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Concurrent;
using System.Linq;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    /// <summary>
    /// Methods for handling runs that are executed from a configuration created in the Recipe Editor
    /// </summary>
    public partial class ProjectExecution
    {
        public string CurrentRunChip
        {
            // Sorting by ChipId descending and then taking LastOrDefault picks the lowest ChipId.
            // For ChipIds 7 and 3 this gives 3, shown as "ChipId 3" when the chip has no name or
            // "C3: name" when it does. With no run, or no run chips, the placeholder is returned.
            get =>
                CurrentRun?.RunChip
                    ?.OrderByDescending(rc => rc.ChipId)
                    ?.LastOrDefault() is RunChip rc
                        ? (rc.Chip?.Name == null ? $"ChipId {rc.ChipId}" : $"C{rc.ChipId}: {rc.Chip?.Name}")
                        : "-- NO CHIP APPLIED --";
        }

        /// <summary>
        /// Picks the same run chip as CurrentRunChip, the one with the lowest ChipId, and returns
        /// its Chip, which can itself be null.
        /// </summary>
        public Chip CurrentChip =>
            CurrentRun
                ?.RunChip
                ?.OrderByDescending(rc => rc.ChipId)
                ?.LastOrDefault()
                ?.Chip;

        public Uri CurrentChipUri
        {
            get
            {
                // Raises a CurrentChip change each time the URI is read, so bindings on
                // CurrentChip refresh whenever this link is evaluated.
                OnPropertyChanged(nameof(CurrentChip));
                // Without a chip the id part falls back to 0, giving PortalURL + "/portal/chip/0".
                return new Uri(PortalURL + "/portal/chip/" + (CurrentChip?.ChipId ?? 0));
            }
        }

        /// <summary>
        /// True if the current run is not the same as the latest available run (utilizes test.runs)
        /// </summary>
        public bool IsOutDatedRun
        {
            get => _isOutdatedRun;
            set => SetAndNotify(ref _isOutdatedRun, value);
        }
        #region Run

        public int? SelectedRunTypeId
        {
            get => selectedRunTypeId;
            set
            {
                // Returning on an unchanged id means the phase reset and run-type lookup happen
                // only on a real change.
                if (selectedRunTypeId == value) return;
                // The phase type is reset to 1 before the new run type is stored, so a phase
                // chosen under the old run type does not carry over.
                SelectedPhaseTypeId = 1;
                SetAndNotify(ref selectedRunTypeId, value);
                // Assigning SelectedRunType runs UpdateProjectState inside that setter, and the
                // next line runs it again, so a run type change triggers it twice.
                SelectedRunType = DatabaseContainer.GetRunTypeById(value);
                UpdateProjectState();
            }
        }

        /// <summary>
        /// The currently selected runType from the Run Type Panel
        /// </summary>
        public RunType SelectedRunType
        {
            get => selectedRunType;
            set
            {
                // There is no equality check, so every assignment, even of the same run type,
                // raises a notification and refreshes project state.
                SetAndNotify(ref selectedRunType, value);
                UpdateProjectState();
            }
        }

        public RunType CurrentRunType
        {
            get => currentRunType;
            set => SetAndNotify(ref currentRunType, value);
        }

        /// <summary>
        /// The Prepared Sample that is selected from the dropdown select
        /// </summary>
        public TestSample SelectedTestSample
        {
            get => _selectedTestSample;
            set => SetAndNotify(ref _selectedTestSample, value);
        }

        public bool IsTestSampleAvailable
        {
            // Computed from CurrentTest.TestSample. Assignments to the setter have no effect, so
            // changes are announced by the SelectedTest and CurrentTest setters.
            get =>  (CurrentTest?.TestSample!=null && CurrentTest.TestSample.Count>0);
            set {
            }
        }

        public int? ScannedRunSample
        {
            get => _scannedRunSample;
            set => SetAndNotify(ref _scannedRunSample, value);
        }

        /// <summary>
        /// Applies the current scanned Prepared Sample within the USB decoder loop to the current run as a new RunSample
        /// </summary>
        [Loggable(Message = "ProjectExecution : Apply new Sample", Severity = LoggingSeverity.A_LOT)]
        public RelayCommand ApplySampleCommand { get; set; }

        private static async Task ApplyTestSampleToRun()
        {
            PreparedSample sample = new PreparedSample();
            await Task.CompletedTask;
        }

        [Loggable(Message = "ProjectExecution : Add Prepared Sample to Run Sample List", Severity = LoggingSeverity.A_LOT)]
        public RelayCommand AddToRunSampleCommand { get; set; }

        public async Task AddToRunSample(object sample)
        {
            // Anything that is not a PreparedSample, or a call with no current run, is ignored
            // without logging.
            if (sample is not PreparedSample prepSample) return;
            if (ProjectExecution.Instance.CurrentRun == null) return;
            try
            {
                // Validate not already in the list
                if (ProjectExecution.Instance.CurrentRun.RunSample?.Any(rs => rs.PreparedSampleId == prepSample.PreparedSampleId) ?? true)
                {
                    // This branch runs either on a duplicate PreparedSampleId or when
                    // CurrentRun.RunSample is null, because "?? true" treats a null list as a
                    // match. Both cases log the "already exists" error and add nothing.
                    ErrorLogger.Error(
                        $"Failed to load Prepared Sample {prepSample.PreparedSampleId} for Test {ProjectExecution.Instance.CurrentTest.TestId} because it already exists in the Run Sample list");
                    return;
                }

                // The run sample is saved through storage first; the local list changes only after
                // a saved record comes back.
                var dbRunSample = await StorageAbstractionLayer.AddNewRunSample(new RunSample()
                {
                    Run = ProjectExecution.Instance.CurrentRun,
                    RunId = ProjectExecution.Instance.CurrentRun.RunId,
                    PreparedSample = prepSample,
                    PreparedSampleId = prepSample.PreparedSampleId
                });
                // A null result leaves the sample not in use and the run's list unchanged.
                if (dbRunSample == null)
                {
                    ErrorLogger.Error($"Failed to save Prepared Sample {prepSample.PreparedSampleId} from Test {ProjectExecution.Instance.CurrentTest.TestId} because it was return null from cloud");
                    return;
                }

                prepSample.IsPreparedSampleInUse = true;
                // The returned record gets the caller's PreparedSample instance, so the list entry
                // and the sample whose flag was just set are the same object.
                dbRunSample.PreparedSample = prepSample;
                ProjectExecution.Instance.CurrentRun.RunSample.Add(dbRunSample);
                // nameof here yields "CurrentRun", so the notification is raised for this
                // instance's CurrentRun property.
                OnPropertyChanged(nameof(ProjectExecution.Instance.CurrentRun));
            }
            catch (Exception ex)
            {
                // Any exception is logged as critical instead of being thrown out of the command.
                // If it happens before the Add, the local list is left as it was.
                ErrorLogger.Critical("Error trying to create Run Samples", ex);
            }
        }

        [Loggable(Message = "ProjectExecution : Remove Prepared Sample from Run Sample List", Severity = LoggingSeverity.A_LOT)]
        public RelayCommand RemoveFromRunSampleCommand { get; set; }

        public void RemoveFromRunSample(object sample)
        {
            // Both sample lists must be ObservableCollections for IndexOf and Remove to work on
            // them; if either is not, the method returns silently.
            if (!(sample is RunSample runSample) || ProjectExecution.Instance.CurrentRun == null || ProjectExecution.Instance.CurrentRun.RunSample == null ||
                ProjectExecution.Instance.CurrentRun.RunSample is not System.Collections.ObjectModel.ObservableCollection<RunSample> observableRunSampleList ||
                ProjectExecution.Instance.CurrentTest.TestSample is not System.Collections.ObjectModel.ObservableCollection<TestSample> observableTestSampleList) return;
            try
            {
                int indexOfRunSample = observableRunSampleList.IndexOf(runSample);
                // The matching test sample is used only to decide whether to raise a CurrentTest
                // notification, so views bound to the test's samples refresh.
                var testSample = observableTestSampleList.FirstOrDefault(ts => ts.TargetSample.PreparedSample.Any(ps => ps.PreparedSampleId == runSample.PreparedSampleId));
                if (testSample != null)
                {
                    OnPropertyChanged(nameof(ProjectExecution.Instance.CurrentTest));
                }
                // A run sample that is not in the list is neither removed from storage nor
                // flagged. Only the CurrentTest notification above may have been raised.
                if (indexOfRunSample == -1)
                    return;
                StorageAbstractionLayer.RemoveRunSample(runSample);
                // The in-use flag is cleared through the list's own entry at that index, so the
                // instance the list holds is the one marked free.
                observableRunSampleList[indexOfRunSample].PreparedSample.IsPreparedSampleInUse = false;
                ProjectExecution.Instance.CurrentRun.RunSample.Remove(runSample);
                OnPropertyChanged(nameof(ProjectExecution.Instance.CurrentRun));
            }
            catch (Exception ex)
            {
                ErrorLogger.Critical("Error trying to remove Run Samples", ex);
            }
        }

        /// <summary>
        /// Checks if the Preppped Sample Id is part of the Parent Sample Id on cloud, and then returns the PrePreparedSample if it exists
        /// </summary>
        public static async Task<PreparedSample> ValidatePreparedSample(long sampleId, long parentSampleId)
        {
            // Looks up the prepared sample with the shared API cancellation token.
            var sample = await Interbase.GetPreparedSample(sampleId, StorageAbstractionLayer.ApiCancellationSource.Token);
            // A sample is returned only when it exists and belongs to the given parent. For
            // example, TargetSampleId 12 with parentSampleId 12 returns it, while parentSampleId
            // 13 returns null.
            return sample?.TargetSampleId == parentSampleId ? sample : null;
        }

        /// <summary>
        /// Checks if Sample Id is valid, and returns the Sample
        /// </summary>
        public static async Task<PortalWebServer.Api.Data.Entities.Sample> ValidateSample(long sampleId)
        {
            var sample = new PortalWebServer.Api.Data.Entities.Sample();
            await Task.CompletedTask;
            return sample;
        }

        /// <summary>
        /// Uses the scanning type to check which scanned item we want and returns that scanned item
        /// </summary>
        public async Task<IScannable> ValidateScannedItem(long itemId, long parentId, Type scanningType)
        {
            IScannable returnItem;
            // The type patterns compare System.Type for exact equality, so a subclass of a listed
            // type falls through to default and yields null.
            switch (scanningType)
            {
                case Type t when t == typeof(PreparedSample):
                    returnItem = await ValidatePreparedSample(itemId, parentId);
                    break;
                case Type t when t == typeof(Wafer):
                    returnItem = ValidateWafer(itemId);
                    break;
                case Type t when t == typeof(ChipCarrier):
                    returnItem = ValidateChipCarrier(itemId);
                    break;
                case Type t when t == typeof(Chip):
                    returnItem = await ValidateChip(itemId);
                    break;
                case Type t when t == typeof(Device):
                    returnItem = await ValidateDevice(itemId, parentId);
                    break;
                case Type t when t == typeof(Sample):
                    returnItem = await ValidateSample(itemId);
                    break;
                default:
                    returnItem = null;
                    break;
            }
            return returnItem;
        }

        /// <summary>
        /// Checks that the Device is valid for the current analysis
        /// </summary>
        public static async Task<Device> ValidateDevice(long deviceId, long parentBenchId)
        {
            // The cast narrows the long id to int, so ids outside the int range are not passed
            // through unchanged.
            var device = await Interbase.GetDeviceByDeviceId((int)deviceId, StorageAbstractionLayer.ApiCancellationSource.Token);
            // The device is returned only when its BenchId matches the parent id; a missing device
            // or another bench gives null.
            return device?.BenchId == parentBenchId ? device : null;
        }

        #endregion

        #region Test

        /// <summary>
        /// Invoked when the Test is Changed
        /// </summary>
        public event EventHandler TestChanged;

        /// <summary>
        /// The currently selected Id from the Test Panel
        /// This is linked to the combobox/dropdown
        /// </summary>
        public int? SelectedTestId
        {
            get => selectedTestId;
            set
            {
                // The equality guard stops the loop between this setter and SelectedTest's setter
                // once both hold the same id.
                if (selectedTestId == value) return;
                SetAndNotify(ref selectedTestId, value);

                // When SelectedTest's setter calls this, selectedTest still holds the old test. So
                // the full test is loaded and assigned here, and the outer setter then stores its
                // own value afterwards.
                if (this.SelectedTest?.TestId != value)
                {
                    this.SelectedTest = DatabaseContainer.GetFullTestById(value);
                }

                UpdateProjectState();
            }
        }

        /// <summary>
        /// The currently selected Test from the Test Panel
        /// </summary>
        public Test SelectedTest
        {
            get => selectedTest;
            set
            {
                // Reference equality decides whether anything changes. A different instance with
                // the same TestId still runs the full update.
                if (selectedTest == value) return;

                //check if new value is same as current id
                if (this.SelectedTestId != value?.TestId)
                        this.SelectedTestId = value?.TestId;
                // The selected project follows the test's ProjectId, and a null test clears it.
                this.SelectedProjectId = value?.ProjectId;

                SetAndNotify(ref selectedTest, value);

                // The phase type list is rebuilt only after the new test is stored, so the rebuild
                // reads the new selection.
                this.UpdateFilteredPhaseTypeList(null);

                UpdateProjectState();
                // Both availability flags are computed from CurrentTest and have inert setters, so
                // they are re-announced here.
                OnPropertyChanged(nameof(IsTestChipAvailable));
                OnPropertyChanged(nameof(IsTestSampleAvailable));
            }
        }

        public Test CurrentTest
        {
            get => currentTest;
            set
            {
                // A missing TestType is filled from DatabaseContainer by TestTypeId before
                // storing. AvailableRunChipStatusOptions reads TestType.IsChipReusable.
                if (value != null && value.TestType == null)
                {
                    value.TestType = DatabaseContainer.GetTestTypeById(value.TestTypeId);
                }
                SetAndNotify(ref currentTest, value);
                // The selection panel is moved to the current test; assigning null leaves the
                // selection as it is.
                if (value != null && this.SelectedTest != value)
                {
                    this.SelectedTest = value;
                }
                // The URI and availability properties are computed, so their change notifications
                // are raised by hand.
                OnPropertyChanged(nameof(CurrentTestUri));
                OnPropertyChanged(nameof(IsTestChipAvailable));
                OnPropertyChanged(nameof(IsTestSampleAvailable));
                // TestChanged fires for every non-null assignment, even when the same test is
                // assigned again.
                if (value?.TestId != null) TestChanged?.Invoke(this, EventArgs.Empty); //invoke event based on whenever Test has been updated
            }
        }


        /// <summary>
        /// List of phases types based on the current batch type.
        /// </summary>
        public Dictionary<int, string> FilteredPhaseTypeList
        {
            get => filteredPhaseTypeList;
            set => SetAndNotify(ref filteredPhaseTypeList, value);
        }

        /// <summary>
        /// Url link to the URL for the current test selected
        /// </summary>
        public Uri CurrentTestUri => new Uri(PortalURL + "/portal/test/" + (CurrentTest == null ? string.Empty : CurrentTest.TestId.ToString()));

        /// <summary>
        /// Currently selected option from the dropdown list of the testChips for the current test
        /// </summary>
        public TestChip SelectedTestChip
        {
            get => _selectedTestChip;
            set => SetAndNotify(ref _selectedTestChip, value);
        }

        public bool IsTestChipAvailable
        {
            // Computed from CurrentTest.TestChip; assignments to the setter have no effect.
            get => (CurrentTest?.TestChip != null && CurrentTest.TestChip.Count > 0);
            set
            {
            }
        }

        public static async Task<bool> InsertRunChip(RunChip chip)
        {
            // Passes the run chip straight to DatabaseContainer and returns its success flag.
            return await DatabaseContainer.InsertRunChip(chip);
        }

        /// <summary>
        /// Updates the Chip
        /// </summary>
        public static async Task<bool> UpdateChip(Chip chip)
        {
            return await DatabaseContainer.UpdateChip(chip);
        }

        /// <summary>
        /// Gets the available options for run chip status
        /// </summary>
        public List<FinishRunChipOption> AvailableRunChipStatusOptions
        {
            // A new list is built on each read. A missing test or TestTypeId gives the default
            // four options. TestTypeIds 57 and 67 have fixed lists of their own. Any other type
            // chooses between the reusable and non-reusable lists through TestType.IsChipReusable.
            get
            {
                if (this.CurrentTest?.TestTypeId == null)
                {
                    return new List<FinishRunChipOption> {
                        FinishRunChipOption.ReturnToDep,
                        FinishRunChipOption.SentForRetest,
                        FinishRunChipOption.FinalCompleted,
                        FinishRunChipOption.ShippedWithABatch
                    };
                }
                else if (this.CurrentTest.TestTypeId == 57)
                {
                    return new List<FinishRunChipOption> {
                        FinishRunChipOption.ReturnToWB,
                        FinishRunChipOption.SentForAssemblyRetest,
                        FinishRunChipOption.ContinueForNextPhase,
                        FinishRunChipOption.FinalCompleted
                    };
                }
                else if (this.CurrentTest.TestTypeId == 67)
                {
                    return new List<FinishRunChipOption> {
                        FinishRunChipOption.ReturnToWB,
                        FinishRunChipOption.ReturnToAssembly,
                        FinishRunChipOption.ContinueForNextPhase,
                        FinishRunChipOption.SentForAssemblyRetest
                    };
                }
                else if (this.CurrentTest.TestType.IsChipReusable)
                {
                    //Other non-destructive tests should get default list
                    return new List<FinishRunChipOption> {
                        FinishRunChipOption.ReturnToDep,
                        FinishRunChipOption.SentForRetest,
                        FinishRunChipOption.FinalCompleted,
                        FinishRunChipOption.ShippedWithABatch
                    };
                }
                else
                {
                    //Any destructive tests should go to having the chip shipped back for installation
                    return new List<FinishRunChipOption> {
                        FinishRunChipOption.ShippedWithABatch,
                        FinishRunChipOption.SentForRetest,
                        FinishRunChipOption.FinalCompleted
                    };
                }
            }
        }

        #endregion

        #region Camera Steps

        private async Task<bool> ExecuteCameraStepAsync(RecipeStep recipeStep)
        {
            // A stop request, or a step whose device type is not connected to an ICamera, returns
            // false without logging or pausing.
            if (IsStopExecution || recipeStep.RecipeDeviceType?.ConnectedDevice is not ICamera) return false;

            int stepTypeId = recipeStep.RecipeStepTypeId;
            AuditLogger.Trace($"Executing Camera Step switch: StepTypeId {stepTypeId}");

            // Each handled case assigns stepSuccess. The default case returns early, so unknown
            // types skip the failure pause and the PauseIfPausedAsync wait.
            bool stepSuccess;
            switch (stepTypeId)
            {
                case (int)RecipeStepTypeEnum.StartTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Start Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteStartTimeLapse(recipeStep);
                    break;
                case (int)RecipeStepTypeEnum.StopTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Stop Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteStopTimeLapse();
                    break;
                case (int)RecipeStepTypeEnum.TakeSnapshot:
                    AuditLogger.Trace($"Executing Camera Step: Take Snapshot: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteTakeSnapshot();
                    break;
                case (int)RecipeStepTypeEnum.StartTriggeredTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Start Triggered Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteStartTriggeredTimeLapse();
                    break;
                case (int)RecipeStepTypeEnum.TriggerTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Trigger Image Acquisition: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteTriggerImageAcquisition();
                    break;
                case (int)RecipeStepTypeEnum.EndTriggeredTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Stop Triggered Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteStopTriggeredTimeLapse();
                    break;
                case (int)RecipeStepTypeEnum.StartStagedTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Start Staged Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteStartStagedTimeLapse();
                    break;
                case (int)RecipeStepTypeEnum.StopStagedTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Stop Staged Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteStopStagedTimeLapse();
                    AuditLogger.Trace($"Executing Camera Step: Stop Staged Time Lapse (Wait For Image Time Lapse): Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    // Because &= evaluates both sides, the image wait runs even when the stop
                    // failed. The step succeeds only if both parts succeed.
                    stepSuccess &= await ExecuteWaitForImageTimeLapse(recipeStep);
                    break;
                case (int)RecipeStepTypeEnum.SetCameraParameters:
                    AuditLogger.Trace($"Executing Camera Step: Set Camera Parameters: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteSetCameraParameters();
                    break;
                case (int)RecipeStepTypeEnum.WaitForImagesTimeLapse:
                    AuditLogger.Trace($"Executing Camera Step: Wait for Image Time Lapse: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteWaitForImageTimeLapse(recipeStep);
                    break;
                case (int)RecipeStepTypeEnum.LightSourceOn:
                // The three light-source step types share one handler, which reads the step to
                // tell them apart.
                case (int)RecipeStepTypeEnum.LightSourceOff:
                case (int)RecipeStepTypeEnum.SetLightSourceIntensity:
                    AuditLogger.Trace($"Executing Camera Step: Light Source Step: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteLightSourceStep(recipeStep);
                    break;
                default:
                    AuditLogger.Trace($"Camera Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteCameraStepAsync));
                    return false;
            }
            if (!stepSuccess)
            {
                ErrorLogger.Error("A Camera Step Failed! Pause Execution!");
                // On failure a pause is requested using the dispatcher's name. The wait below then
                // holds execution while the recipe stays paused.
                PauseRecipeCommand.Execute(nameof(ExecuteCameraStepAsync));
            }

            await PauseIfPausedAsync(recipeStep, nameof(ExecuteCameraStepAsync));
            return stepSuccess;
        }
        private async Task<bool> ExecuteWaitForImageTimeLapse(RecipeStep recipeStep)
        {
            // This check reads the step's own ConnectedDevice, while the dispatcher checked
            // RecipeDeviceType.ConnectedDevice.
            if (recipeStep.ConnectedDevice is not ICamera camera)
            {
                ErrorLogger.Error("Camera Not Found for Wait for Image Time Lapse", null, "RECIPE");
                return false;
            }
            // With no timer and no loop count, the loop below still runs until acquisition stops
            // or a flag is thrown. The warning tells the user to skip the step.
            if (AcquisitionTimer == null && LoopCount <= 0)
            {
                AuditLogger.Warning("No Timer or Loop Count for Wait for Image Time Lapse");
                recipeStep.WaitMessage = "Warning: No Timer or Loop Count for Wait Step, will not finish unless you skip the current step";
            }

            // Polls every 100 ms, rewriting the step's wait message, until acquisition ends or
            // FlagsThrown reports a flag.
            while (!FlagsThrown() && IsAcquisitionRunning)
            {
                if (AcquisitionTimer != null)
                {
                    if (IsRecipePaused) recipeStep.WaitMessage = "Timer Paused";
                    else
                    {
                        // Formatted as days:hh:mm:ss. For example, 90061 seconds remaining shows
                        // "1:01:01:01".
                        string remaining = (AcqTimerDueTime - DateTime.Now).ToString(@"d\:hh\:mm\:ss");
                        recipeStep.WaitMessage = $"Time Remaining : {remaining}";
                    }
                }
                else if (LoopCount > 0 && AutoStagingLoopWaitTime > double.Epsilon)
                    recipeStep.WaitMessage = $"Loops Remaining : {RemainingLoops}\nTime Remaining until next Loop : {Math.Round(WaitTimeRemaining, 0)} sec";
                else if (LoopCount > 0)
                    recipeStep.WaitMessage = $"Loops Remaining : {RemainingLoops}";
                else if (AutoStagingLoopWaitTime > double.Epsilon)
                    recipeStep.WaitMessage = $"Time Remaining until next Loop : {Math.Round(WaitTimeRemaining, 1)} sec";
                else if (IsStopRequested & IsAutoTimeLapseRunning)
                    recipeStep.WaitMessage = "Waiting for Autostaging to Stop";
                else recipeStep.WaitMessage = "Waiting for User to Skip Step";
                await Task.Delay(100);
            }
            // A normal end, with acquisition stopped and no flags, returns true. Otherwise
            // ReturnFlagBool decides the result.
            return !FlagsThrown() || ReturnFlagBool();
        } 

        private bool ExecuteSetCameraParameters()
        {
            //set Image Acquisition Cadence
            ImageAcquisitionCadence = TimeSpan.FromSeconds(1 / Convert.ToDouble(CurrentStepParameters.FrameRate ?? 0.5));
            return true;
        }

        private bool ExecuteStopTimeLapse()
        {
            // Stopping always reports success, whatever StopImageAcquisition does.
            StopImageAcquisition();
            return true;
        }

        private async Task<bool> ExecuteStartTimeLapse(RecipeStep recipeStep)
        {
            // Refuses to start a second acquisition while one is running.
            if (this.IsAcquisitionRunning)
            {
                ErrorLogger.Error("Time Lapse Already Running", null, "RECIPE");
                return false;
            }

            int? currentTimeout = (int?)(CurrentStepParameters.TimeLimit);
            // A positive TimeLimit is multiplied by 1000, so 30 becomes 30000. A null or
            // non-positive limit leaves the previous AcquisitionDuration in place.
            if (currentTimeout is > 0) AcquisitionDuration = (int)currentTimeout * 1000;
            await StartImageAcquisition();
            return true;
        }

        /// <summary>
        /// Take a single snapshot, create run image and add it to test
        /// </summary>
        private async Task<bool> ExecuteTakeSnapshot()
        {
            // A snapshot is refused while a time lapse is acquiring.
            if (IsAcquisitionRunning)
            {
                ErrorLogger.Error("Time Lapse Already Running", null, "RECIPE");
                return false;
            }

            await TakeSnapshot();
            return true;
        }

        private async Task<bool> ExecuteStartTriggeredTimeLapse()
        {
            // A triggered time lapse cannot start while another acquisition is running.
            if (IsAcquisitionRunning)
            {
                ErrorLogger.Error("Time Lapse Already Running", null, "RECIPE");
                return false;
            }

            await StartTriggeredImageAcquistion();
            return true;
        }
        private bool ExecuteStopTriggeredTimeLapse()
        {
            // The triggered time lapse is stopped the same way as the plain time lapse.
            return ExecuteStopTimeLapse();
        }

        private async Task<bool> ExecuteTriggerImageAcquisition()
        {
            // There is no running check here. Success is reported once TriggerImageAcquisition
            // completes without throwing.
            await TriggerImageAcquisition();
            return true;
        }

        #endregion
    }
}
