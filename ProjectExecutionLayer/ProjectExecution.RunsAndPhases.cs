/*
 * Holds the bindable state and lifecycle steps for runs, phases and operators on a bench, plus the
 * flags that control auto time-lapse acquisition. Each property stores its value through
 * SetAndNotify and raises change notices for the computed properties that read it. StartNewRun,
 * StartNewPhase, NewOperator and FinishRun each turn off EnableProjectChanges, write through
 * DatabaseContainer or DB, and reload the chain of test, project, contract and client. Most of
 * them end with SetLogs and UpdateProjectState. CheckResumeRun restores a crashed run and phase
 * for the bench that was last used on this machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using DB_Connection;
using GeneralServices;
using HardwareAbstractionLayer;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// <summary>
        /// The setter copies the new flag into _imageAcquisitionRunning and notifies every computed
        /// property that depends on it, so acquisition and auto-staging bindings stay in step with
        /// time-lapse state.
        /// </summary>
        public bool IsAutoTimeLapseRunning
        {
            get => _isAutoTimeLapseRunning;
            set
            {
                SetAndNotify(ref _isAutoTimeLapseRunning, value);
                // This reads the property after SetAndNotify, so it copies the value that was just
                // stored.
                _imageAcquisitionRunning = IsAutoTimeLapseRunning;
                OnPropertyChanged(nameof(IsAcquisitionRunning));
                OnPropertyChanged(nameof(CanStartAutoStaging));
                OnPropertyChanged(nameof(UsingLoopCount));
                OnPropertyChanged(nameof(UsingTimeDelay));
            }
        }
        public bool IsDisplayLiveFeed
        {
            get => _isDisplayLiveFeed;
            set => SetAndNotify(ref _isDisplayLiveFeed, value);
        }
        public bool IsStopRequested
        {
            get => _isStopRequested;
            set => SetAndNotify(ref _isStopRequested, value);
        }

        public bool IsAutoStageErrorOccurred
        {
            get => _isAutoStageErrorOccurred;
            set => SetAndNotify(ref _isAutoStageErrorOccurred, value);
        }
        public double AutoStagingTime
        {
            get => _autoStageTime;
            set
            {
                // Values strictly between double.Epsilon and 5 are rejected. The field keeps its
                // old value, but a change notice is still raised so the binding reads the old
                // value back. For example, entering 3 leaves the previous value shown, while 0 or
                // 5 is stored.
                if (value < 5 && value > double.Epsilon)
                {
                    OnPropertyChanged(nameof(AutoStagingTime));
                    return;
                }

                SetAndNotify(ref _autoStageTime, value);
                // UsingTimeDelay reads AutoStagingLoopWaitTime, not this property, yet it is
                // notified here as well.
                OnPropertyChanged(nameof(UsingTimeDelay));
            }
        }

        /// <summary>
        /// AutoStage Delay = Epsilon is when nothing is set in the UI, which means no auto stage triggers are running
        /// </summary>
       public double AutoStagingLoopWaitTime
        {
            get => _autoStagingLoopWaitTime;
            set
            {
                // This uses the same rejection rule as AutoStagingTime. A value of 2 snaps back in
                // the UI, while 0, Epsilon or 10 is stored.
                if (value < 5 && value > double.Epsilon)
                {
                    OnPropertyChanged(nameof(AutoStagingLoopWaitTime));
                    return;
                }

                SetAndNotify(ref _autoStagingLoopWaitTime, value);
                OnPropertyChanged(nameof(UsingTimeDelay));
            }
        }

        public double WaitTimeRemaining
        {
            get => _waitTimeRemaining;
            set
            {
                SetAndNotify(ref _waitTimeRemaining, value);
            }
        }
        
        /// <summary>
        /// RemainingLoops is a ushort, so it ranges from 0 to 65535.
        /// </summary>
        public ushort RemainingLoops
        {
            get => _remainingLoops;
            set
            {
                SetAndNotify(ref _remainingLoops, value);
            }
        }

        public ushort LoopCount
        {
            get => _loopCount;
            set
            {
                // UsingLoopCount depends on LoopCount, so it is notified with it.
                SetAndNotify(ref _loopCount, value);
                OnPropertyChanged(nameof(UsingLoopCount));
            }
        }
        /// <summary>
        /// This is true only while time-lapse is running with a nonzero LoopCount. For example,
        /// LoopCount 3 with time-lapse stopped gives false.
        /// </summary>
        public bool UsingLoopCount => LoopCount > 0 && IsAutoTimeLapseRunning;
        
        /// <summary>
        /// The result is true only when a real wait time is set (above Epsilon, which means unset)
        /// and time-lapse is running.
        /// </summary>
        public bool UsingTimeDelay => AutoStagingLoopWaitTime > double.Epsilon && IsAutoTimeLapseRunning;

        public bool IsCurrentlyWaiting
        {
            get => _isCurrentlyWaiting;
            set => SetAndNotify(ref _isCurrentlyWaiting, value);
        }

        public Stopwatch LoopRuntime
        {
            get => _loopRuntime;
            set => SetAndNotify(ref _loopRuntime, value);
        }

        public int ImageAcqTimeDelay
        {
            get => _imageAcqTimeDelay;
            set => SetAndNotify(ref _imageAcqTimeDelay, value);
        }
        
        public bool CanDisplayLiveFeed => !IsAutoTimeLapseRunning && !IsAcquisitionRunning;

        /// <summary>
        /// The id is resolved into the RunResultType entity through DatabaseContainer, and then the
        /// enable flags are recomputed. A null id is passed to the lookup as is.
        /// </summary>
        public int? SelectedRunResultTypeId
        {
            get => selectedRunResultTypeId;
            set
            {
                SetAndNotify(ref selectedRunResultTypeId, value);
                SelectedRunResultType = DatabaseContainer.GetRunResultTypeById(value);

                UpdateProjectState();
            }
        }
        /// <summary>
        /// SelectedRunResultType is the entity FinishRun passes to DatabaseContainer.FinishRun with
        /// the run result.
        /// </summary>
        public RunResultType SelectedRunResultType
        {
            get => selectedRunResultType;
            set => SetAndNotify(ref selectedRunResultType, value);
        }

        public bool EnableNewRun
        {
            get => enableNewRun;
            set
            {
                // EnableNewRun and EnableFinishRun notify each other. CheckEnableNewLogs keeps
                // them opposite, based on whether CurrentRun has a TestId.
                SetAndNotify(ref enableNewRun, value);
                OnPropertyChanged(nameof(EnableFinishRun));
            }
        }

        public bool EnableFinishRun
        {
            get => enableFinishRun;
            set
            {
                SetAndNotify(ref enableFinishRun, value);
                OnPropertyChanged(nameof(EnableNewRun));
            }
        }

        public bool EnableProjectChanges
        {
            get => _enableProjectChanges;
            set
            {
                SetAndNotify(ref _enableProjectChanges, value);
            }
        }

        public bool EnableNewPhase
        {
            get => enableNewPhase;
            set
            {
                SetAndNotify(ref enableNewPhase, value);
                OnPropertyChanged(nameof(NewPhaseDisabled));
            }
        }

        /// <summary>
        /// Short-circuiting means CurrentRun.RunId is read only when CurrentRun is not null. This
        /// is disabled when new phases are off, when there is no run, or when the run's id is 0.
        /// For example, enabled with RunId 0 still gives true.
        /// </summary>
        public bool NewPhaseDisabled => !(enableNewPhase && (CurrentRun != null)) || CurrentRun.RunId == 0;
        
        public bool EnableNewOperator
        {
            get => enableNewOperator; 
            set => SetAndNotify(ref enableNewOperator, value); 
        }

        /// <summary>
        /// EnableAddRunNote is notified from the CurrentRun setter and from UpdateBinding.
        /// </summary>
        public bool EnableAddRunNote => (CurrentRun != null);

        public bool EnableAddPhaseNote => (CurrentPhase != null);

        /// <summary>
        /// RunSuccess has three states: null means no result yet. Setting it refreshes VisResult
        /// and the enable flags.
        /// </summary>
        public bool? RunSuccess
        {
            get => runSuccess;
            set
            {
                SetAndNotify(ref runSuccess, value);
                OnPropertyChanged(nameof(VisResult));
                UpdateProjectState();
        }
        }

        /// <summary>
        /// This is true only when the run was marked as failed. A null result gives false.
        /// </summary>
        public bool VisResult => runSuccess.HasValue && !runSuccess.Value;

        public string RunPhaseNote => isRunNote ? "Add Run Note" : "Add Phase Note";

        /// <summary>
        /// The label text in RunPhaseNote follows this flag, so the flag notifies the label too.
        /// </summary>
        public bool IsRunNote
        {
            get => isRunNote;
            set
            {
                SetAndNotify(ref isRunNote, value);
                OnPropertyChanged(nameof(RunPhaseNote));
            }
        }

        /// <summary>
        /// Recomputes the enable flags and refreshes AllowNewPhaseOrOperator and CurrentRunChip.
        /// The lifecycle methods and the selection setters call it after state changes.
        /// </summary>
        public void UpdateProjectState()
        {
            CheckEnableNewLogs();
            OnPropertyChanged(nameof(AllowNewPhaseOrOperator));
            OnPropertyChanged(nameof(CurrentRunChip));
        }

        /// <summary>
        /// With no testId, the phase types come from SelectedTest's type. Otherwise the test is
        /// loaded by id. A missing test passes a null type id to the lookup.
        /// </summary>
        public void UpdateFilteredPhaseTypeList(int? testId = null)
        {
            if (testId == null)
            {
                FilteredPhaseTypeList = DatabaseContainer.GetPhaseTypeListByTestTypeId(SelectedTest?.TestTypeId);
                return;
            }

            var test = DatabaseContainer.GetTestById(testId, false);
            FilteredPhaseTypeList = DatabaseContainer.GetPhaseTypeListByTestTypeId(test?.TestTypeId);
        }

        /// <summary>
        /// With busy_thinking set, only EnableProjectChanges is turned off, and the other flags
        /// keep their values. CheckResumeRun uses this while it is restoring.
        /// </summary>
        private void CheckEnableNewLogs(bool busy_thinking = false)
        {
            if (busy_thinking)
            {
                EnableProjectChanges = false;
                return;
            }

            // Example: the run has a TestId, CurrentTest.TestId is 7 and SelectedTestId is 7. This
            // gives EnableNewPhase true, EnableNewRun false and EnableFinishRun true.
            EnableNewPhase = (CurrentRun != null && CurrentRun.TestId != null) && (CurrentTest?.TestId == SelectedTestId);
            // A new operator is allowed when a phase exists and the selected employee differs from
            // the current one. The comparison is also true when no employee is current.
            EnableNewOperator = ((CurrentPhase != null) && (CurrentEmployee == null || CurrentEmployee.EmployeeId != SelectedEmployee?.EmployeeId));
            EnableNewRun = CurrentRun?.TestId == null;
            EnableFinishRun = CurrentRun?.TestId != null;
            EnableProjectChanges = true;
        }

        /// <summary>
        /// Ends the open phase first, then creates the next one under CurrentRun, using the given
        /// type or else SelectedPhaseType. CurrentRun must not be null here, because it is
        /// dereferenced below.
        /// </summary>
        public async Task StartNewPhase(PhaseType newPhaseType = null)
        {
            EnableProjectChanges = false;

            if (CurrentPhase != null)
            {
                // The ended phase returned by EndPhase replaces the old reference, so the
                // CurrentPhase setter logs its id.
                CurrentPhase = await DatabaseContainer.EndPhase(CurrentPhase);
            }

            CurrentPhase = await DatabaseContainer.GetNewPhase(CurrentRun, newPhaseType ?? SelectedPhaseType, SelectedEmployee);

            CurrentPhaseType = CurrentPhase.PhaseType;

            CurrentRun.Phase.Add(CurrentPhase);

            // Adding to the Phase collection does not replace CurrentRun, so its notice is raised
            // by hand. The setter, and RunChanged, do not run.
            OnPropertyChanged(nameof(CurrentRun));

            // Each lookup below receives the previous result's id through ?., so one missing link
            // leaves the rest null.
            CurrentTest = DatabaseContainer.GetFullTestById(CurrentRun.TestId);
            CurrentProject = DatabaseContainer.GetProjectById(CurrentTest?.ProjectId, false);
            CurrentContract = DatabaseContainer.GetContractById(CurrentProject?.ContractId, false);
            CurrentClient = DatabaseContainer.GetClientById(CurrentContract?.ClientId, false);
            // The current employee becomes the last operator recorded on the new phase.
            CurrentEmployee = DatabaseContainer.GetEmployeeById(CurrentPhase.PhaseOperator.LastOrDefault()?.EmployeeId);

            CurrentBench.LastAutobenchVersion = DatabaseContainer.AutobenchVersion;
            // Stores the project and employee pair through StorageAbstractionLayer.
            StorageAbstractionLayer.SaveProjectRole(CurrentProject?.ProjectId, CurrentEmployee?.EmployeeId);

            // SetLogs comes after the whole context is reloaded, because it hands every Current
            // value to LoggingControl.
            SetLogs();
            EnableProjectChanges = true;
            UpdateProjectState();
        }

        /// <summary>
        /// NewOperator is async void, so callers cannot await it. With no open phase, it marks the
        /// run as failed and finishes it with the chip reset. If the selected employee already
        /// operates this phase, it only switches CurrentEmployee and writes nothing.
        /// </summary>
        public async void NewOperator()
        {
            EnableProjectChanges = false;

            if (CurrentPhase == null) //this shouldn't happen
            {
                AuditLogger.Notice("Phase not set? Finish the run!");
                // RunSuccess is set to false first, so FinishRun sends a failed result to the
                // database.
                RunSuccess = false;
                FinishRun(true, FinishRunChipOption.Reset_Chip);
                return;
            }

            //If the current employee is already a part of this PhaseOperator, don't create a new one, just set CurrentEmployee
            if (CurrentPhase.PhaseOperator.Where(x => x.EmployeeId == SelectedEmployeeId).Any())
            {
                CurrentEmployee = DatabaseContainer.GetEmployeeById(SelectedEmployeeId);

                EnableProjectChanges = true;
                UpdateProjectState();
                return;
            }

            // Throws when neither the employee nor its id is selected. Otherwise the id is
            // assigned again from a database lookup.
            if (SelectedEmployee == null)
            {
                if (SelectedEmployeeId == null)
                {
                    throw new Exception("SelectedEmployeeId Not Set!?");
                }

                SelectedEmployeeId = DatabaseContainer.GetEmployeeById(SelectedEmployeeId).EmployeeId;
            }

            var NewPhaseOperator = await DatabaseContainer.SetNewPhaseOperator(CurrentPhase, SelectedEmployee);
            // A new operator record is added to the phase only if the database returned one.
            if (NewPhaseOperator != null)
            {
                CurrentPhase.PhaseOperator.Add(NewPhaseOperator);
            }

            // CurrentEmployee is taken from the phase's matching operator entry. If there is no
            // match, it keeps its previous value.
            var po = CurrentPhase.PhaseOperator.Where(p => p.EmployeeId == SelectedEmployee.EmployeeId).FirstOrDefault();
            if (po != null)
            {
                CurrentEmployee = po.Employee;
            }

            StorageAbstractionLayer.SaveProjectRole(CurrentProject?.ProjectId, CurrentEmployee?.EmployeeId);

            EnableProjectChanges = true;
            UpdateProjectState();
        }

        private void SetLogs()
        {
            // The logging context must be set before StartNewLogs, so the new logs carry the
            // current client, project, run, phase and employee.
            LoggingControl.SetLoggingInfo(CurrentClient, CurrentProject, CurrentTest, CurrentRun, CurrentPhase, CurrentTest?.TestType, CurrentRunType, CurrentPhaseType, CurrentBench, CurrentEmployee);
            LoggingControl.StartNewLogs();
        }

        /// <summary>
        /// With Reuse_Chip, the run's chips are copied before the database closes the run so they
        /// can be attached again. If the database reports failure, it logs and returns with nothing
        /// changed. With reset false, CurrentRun stays in place. Otherwise a fresh run is created
        /// and the context is cleared.
        /// </summary>
        public async void FinishRun(bool reset = true, FinishRunChipOption runChipFinishStatus = FinishRunChipOption.Reset_Chip)
        {
            EnableProjectChanges = false;
            List<Chip> reuseChips = new List<Chip>();
            // Because of short-circuiting, CurrentRun is read here only for Reuse_Chip, and in
            // that case it must not be null.
            if (runChipFinishStatus == FinishRunChipOption.Reuse_Chip && CurrentRun.RunChip.Count != 0)
            {
                foreach (var chip in CurrentRun.RunChip)
                    reuseChips.Add(chip.Chip);
            }
            var finished = await DatabaseContainer.FinishRun(CurrentRun, CurrentPhase, RunSuccess, SelectedRunResultType, runChipFinishStatus);
            
            // Changes are turned back on before the result is checked, so a failed finish does not
            // leave the UI locked.
            EnableProjectChanges = true;

            if (!finished)
            {
                ErrorLogger.Critical("[ProjectExecution.FinishRun] Something broke?? Try again!");
                return;
            }

            if (!reset)
            {
                // With no reset, the saved chips are linked again as new RunChip entries that
                // carry the same run's RunId.
                if (runChipFinishStatus == FinishRunChipOption.Reuse_Chip && reuseChips.Count != 0)
                {
                    foreach (Chip chip in reuseChips)
                    {
                        var runChip = new RunChip() { ChipId = chip.ChipId, RunId = CurrentRun.RunId, Chip = chip };
                        CurrentRun.RunChip.Add(runChip);
                    }
                }
                OnPropertyChanged(nameof(CurrentRunChip));
                return;
        }

            // The new run goes on CurrentBench, or on SelectedBench when no bench is current.
            var bench = CurrentBench ?? SelectedBench;

            // reset values to prep for next run
            CurrentRun = (await DB.GetNewRunAndPhase(runType: null, selectedBench: bench, employee: SelectedEmployee ?? CurrentEmployee));
            // With reset, the saved chips are linked to the newly created run's RunId instead.
            if (runChipFinishStatus == FinishRunChipOption.Reuse_Chip && reuseChips.Count != 0)
            {
                foreach (Chip chip in reuseChips)
                {
                    var runChip = new RunChip() { ChipId = chip.ChipId, RunId = CurrentRun.RunId, Chip = chip };
                    CurrentRun.RunChip.Add(runChip);
                }
            }
            // The new run's first phase becomes current, and its last operator becomes the current
            // employee.
            var crp = CurrentRun?.Phase.FirstOrDefault();

            CurrentPhase = crp;
            CurrentEmployee = DatabaseContainer.GetEmployeeById(CurrentPhase?.PhaseOperator?.LastOrDefault()?.EmployeeId);

            // The context is cleared for the next run. Setting RunSuccess and
            // SelectedRunResultTypeId to null also triggers UpdateProjectState through their
            // setters.
            CurrentClient = null;
            CurrentProject = null;
            CurrentTest = null;
            CurrentRunType = null;
            CurrentPhaseType = null;
            RunSuccess = null;
            SelectedRunResultTypeId = null;

            UpdateProjectState();

            // SetLogs runs with the cleared context, so new logs carry no client, project or test.
            SetLogs();
        }

        /// <summary>
        /// Finishes the current run without a reset, passing on the chip option, and then builds a
        /// new run from the current selections.
        /// </summary>
        public async Task StartNewRun(FinishRunChipOption runChipFinishStatus)
        {
            EnableProjectChanges = false;

            FinishRun(false, runChipFinishStatus);

            //NEW RUN
            string runName = null;

            // A run name is generated only when a test is selected. Otherwise null is passed on.
            if (SelectedTest != null)
            {
                runName = DatabaseContainer.GetRunName(SelectedTest);
            }


            //New Run Variables
            Bench newRunBench = CurrentBench ?? SelectedBench;
            List<Chip> chipsToReload = new List<Chip>();
            // KeepRunAndChip is handled here, not in FinishRun. The current run's chips are saved
            // before CurrentRun is replaced.
            if (runChipFinishStatus == FinishRunChipOption.KeepRunAndChip && CurrentRun.RunChip.Any())
            {
                foreach (var runChip in CurrentRun.RunChip)
                {
                    chipsToReload.Add(runChip.Chip);
                }
            }

            Run run = await DB.GetNewRunAndPhase(
                runName,
                SelectedTest,
                newRunBench,
                SelectedRunType,
                SelectedPhaseType,
                SelectedEmployee);

            // Assigning CurrentRun runs its setter: it fills RunType, may reload recipes and
            // raises RunChanged for positive ids.
            CurrentRun = run;

            //Reconstruct chip/run connections BEFORE EMF events, otherwise If 2 chips of same type being used, it will rebind chips to run and create only 1 run chip connection.
            if (runChipFinishStatus == FinishRunChipOption.KeepRunAndChip && chipsToReload.Any())
            {
                // Each saved chip is linked through the RunChip that
                // StorageAbstractionLayer.MakeNewRunChipInCache returns. It is added only if the
                // run does not already hold that instance, so duplicate entries are avoided.
                foreach (Chip reloadingChip in chipsToReload)
                {
                    // Null chips are skipped, and all chips are skipped if no run was created.
                    if (CurrentRun == null || reloadingChip == null)
                        continue;
                    RunChip runChip = new RunChip { ChipId = reloadingChip.ChipId, RunId = CurrentRun.RunId, Chip = reloadingChip };
                    RunChip masterChip = StorageAbstractionLayer.MakeNewRunChipInCache(runChip);
                    if (!CurrentRun.RunChip.Contains(masterChip))
                        CurrentRun.RunChip.Add(masterChip);
                }
            }

            // The run is created with its first phase. That phase must exist, because
            // CurrentPhase.PhaseTypeId is read below without a null check.
            CurrentPhase = CurrentRun.Phase.FirstOrDefault();

            CurrentTest = DatabaseContainer.GetFullTestById(CurrentRun.TestId);

            CurrentProject = DatabaseContainer.GetProjectById(CurrentTest?.ProjectId, false);
            CurrentContract = DatabaseContainer.GetContractById(CurrentProject?.ContractId, false);
            CurrentClient = DatabaseContainer.GetClientById(CurrentContract?.ClientId, false);
            // The current employee is the last operator of the first phase, which has no further
            // operators yet.
            CurrentEmployee = DatabaseContainer.GetEmployeeById(CurrentPhase?.PhaseOperator.LastOrDefault()?.EmployeeId);
            CurrentRunType = DatabaseContainer.GetRunTypeById(CurrentRun.RunTypeId);
            CurrentPhaseType = DatabaseContainer.GetPhaseTypeById(CurrentPhase.PhaseTypeId);

            StorageAbstractionLayer.SaveProjectRole(CurrentProject?.ProjectId, CurrentEmployee?.EmployeeId);
            // The bench is stamped with the AutobenchVersion that DatabaseContainer reports.
            CurrentBench.LastAutobenchVersion = DatabaseContainer.AutobenchVersion;

            // The result fields are cleared for the new run, and each setter recomputes the enable
            // flags.
            RunSuccess = null;
            SelectedRunResultTypeId = null;

            EnableProjectChanges = true;

            // SetLogs runs after the full context is loaded, and UpdateProjectState runs last.
            SetLogs();
            UpdateProjectState();
        }

        public Phase CurrentPhase
        {
            get => currentPhase;
            // Every assignment, including null, audits the id and asks DatabaseContainer to log
            // the autobench version for that phase id.
            set
            {
                SetAndNotify(ref currentPhase, value);
                OnPropertyChanged(nameof(EnableAddPhaseNote));
                AuditLogger.Info($"Current PhaseId: {value?.PhaseId}");

                DatabaseContainer.LogPhaseAutobenchVersion(CurrentPhase?.PhaseId);
            }
        }

        /// <summary>
        /// With no run, the id segment is empty. For RunId 42, the URI is
        /// {PortalURL}/portal/phase-list/42.
        /// </summary>
        public Uri CurrentPhaseListUri => new Uri($"{PortalURL}/portal/phase-list/{(CurrentRun == null ? string.Empty : CurrentRun.RunId.ToString())}");

        public int? SelectedPhaseTypeId
        {
            get => selectedPhaseTypeId;
            set
            {
                // Assigning the same id returns early, which skips the lookup and the state
                // update.
                if (selectedPhaseTypeId == value) return;

                SetAndNotify(ref selectedPhaseTypeId, value);
                // Assigning SelectedPhaseType runs UpdateProjectState through its own setter, so a
                // changed id recomputes the flags twice.
                SelectedPhaseType = DatabaseContainer.GetPhaseTypeById(value);
                UpdateProjectState();
            }
        }

        public PhaseType SelectedPhaseType
        {
            get => selectedPhaseType;
            set
            {
                SetAndNotify(ref selectedPhaseType, value);
                UpdateProjectState();
            }
        }
        public PhaseType CurrentPhaseType
        {
            get => currentPhaseType;
            set => SetAndNotify(ref currentPhaseType, value);
        }

        /// <summary>
        /// Runs only when licensed. It turns off changes, refills the bench list if it is empty,
        /// and looks up this machine's last bench when no bench is selected. Restoration continues
        /// only if a bench was found that way.
        /// </summary>
        public void CheckResumeRun()
        {
            if (!IsLicensed) return;
            AuditLogger.Info("Check Resume Run Triggered!");
            CheckEnableNewLogs(true);  //This disables EnableProjectChanges while we check for a run to resume.

            Bench foundBench = null;
            if (DB?.SelectBenchList == null || DB.SelectBenchList.Count == 0)
            {
                AuditLogger.Info("Select Bench List Was null, refill...");
                DB.SetSelectBenchList();
            }

            // The machine-name lookup runs only when no bench id is selected and the bench list
            // has entries.
            if (SelectedBenchId == null && DB?.SelectBenchList?.Count > 0)
            {
                foundBench = DatabaseContainer.GetLastBenchByMachineName(Environment.MachineName);
                if (foundBench != null)
                {
                    SelectedBenchId = foundBench.BenchId;
                }
            }

            Run RestoredRun = null;
            Phase RestoredPhase = null;

            if (foundBench != null)
            {
                CurrentBench = foundBench;

                // The units come from the bench's saved configuration.
                Units.PressureUnitsSelected = CurrentBench?.ConfigUnitsPressure;
                Units.VolumeUnitsSelected = CurrentBench?.ConfigUnitsVolume;
                Units.TimeUnitsSelected = CurrentBench?.ConfigUnitsTime;
                Units.TemperatureUnitsSelected = CurrentBench?.ConfigUnitsTemperature;

                // The pattern `is > 0` is false for null, so a hardware limit is replaced only
                // when the bench stores a positive value.
                if (CurrentBench?.SystemMaxFlow is > 0)
                {
                    HAL.MaxSystemFlow = (double)CurrentBench.SystemMaxFlow;
                }
                if (CurrentBench?.SystemMaxPressure is > 0)
                {
                    HAL.MaxSystemPressure = (double)CurrentBench.SystemMaxPressure;
                }

                // The bench's last operator is a first choice. The restored phase's operator may
                // replace it below.
                if (CurrentBench?.LastOperatorId != null)
                    CurrentEmployee = DatabaseContainer.GetEmployeeById(CurrentBench.LastOperatorId);

                DB.UpdateBenchAutobenchVersion(CurrentBench);

                (RestoredRun, RestoredPhase) = DatabaseContainer.GetCrashedRunByBench(CurrentBench);

                // CurrentRun is null when the bench has no crashed run. The lookups that follow
                // then receive null ids.
                CurrentRun = RestoredRun;
                CurrentRunType = DatabaseContainer.GetRunTypeById(CurrentRun?.RunTypeId);
                // The run's chip links are replaced with a new collection loaded from DB.
                if (CurrentRun != null)
                    CurrentRun.RunChip = new System.Collections.ObjectModel.ObservableCollection<RunChip>(DB.GetRunChipsForRun(CurrentRun?.RunId));
                SelectedRunTypeId = RestoredRun?.RunTypeId;

                CurrentPhase = RestoredPhase;

                // A restored run without an open phase gets a new phase of type id 1 with no
                // operator. Because this method is not async, the call is waited on through
                // Result.
                if (CurrentRun != null && CurrentPhase == null)
                {
                    CurrentPhaseType = DatabaseContainer.GetPhaseTypeById(1);
                    CurrentPhase = DatabaseContainer.GetNewPhase(CurrentRun, CurrentPhaseType, null).Result;
                }

                CurrentPhaseType = DatabaseContainer.GetPhaseTypeById(CurrentPhase?.PhaseTypeId);
                // SelectedPhaseTypeId comes from RestoredPhase, so it stays null when the phase
                // was created just above.
                SelectedPhaseTypeId = RestoredPhase?.PhaseTypeId;

                // The operator is picked after sorting by PhaseId in descending order.
                // CurrentEmployee switches only if that operator's employee differs.
                var lastPhaseEmpId = CurrentPhase?.PhaseOperator?.OrderByDescending(p => p.PhaseId).FirstOrDefault()?.EmployeeId;
                if (lastPhaseEmpId != null && lastPhaseEmpId != CurrentEmployee?.EmployeeId)
                {
                    CurrentEmployee = DatabaseContainer.GetEmployeeById(lastPhaseEmpId);
                }
                SelectedEmployeeId = CurrentEmployee?.EmployeeId;

                CurrentTest = DatabaseContainer.GetFullTestById(RestoredRun?.TestId);
                CurrentProject = DatabaseContainer.GetProjectById(CurrentTest?.ProjectId, false);
                CurrentContract = DatabaseContainer.GetContractById(CurrentProject?.ContractId, false);
                CurrentClient = DatabaseContainer.GetClientById(CurrentContract?.ClientId, false);
                SelectedTestId = CurrentTest?.TestId;

                // Flags each prepared sample of the test that the run uses, matched by
                // PreparedSampleId. For example, a run sample with id 12 marks prepared sample 12.
                // Unmatched samples are left as they were.
                if (CurrentRun is not null && CurrentTest is not null)
                {
                    foreach (var testSample in CurrentTest.TestSample)  // For each TestSample, find matches of its PreparedSamples with CurrentRun.RunSample
                    {
                        foreach (var prepSample in testSample.TargetSample.PreparedSample)
                        {
                            // Compare against the single Run
                            if (CurrentRun.RunSample.Any(rs => rs.PreparedSampleId == prepSample.PreparedSampleId))
                                prepSample.IsPreparedSampleInUse = true;
                        }
                    }
                }
                // SetLogs and UpdateProjectState are wrapped separately, so a logging failure is
                // recorded and the state update still runs.
                try
                {
                    SetLogs();
                }
                catch (Exception e)
                {
                    ErrorLogger.Error("Error trying to SetLogs?", e);
                }

                try
                {
                    UpdateProjectState();
                }catch(Exception e)
                {
                    ErrorLogger.Error("Error trying to UpdateProjectState?", e);
            }
            }
        }
        /// <summary>
        /// RunChanged is raised by the CurrentRun setter only for runs with a positive RunId.
        /// </summary>
        public event EventHandler RunChanged;
        /// <summary>
        /// UpdateBinding raises the same notices as the CurrentRun setter, for when the run's
        /// contents change without a new assignment. It does not reload recipes or raise
        /// RunChanged.
        /// </summary>
        public void UpdateBinding()
        {
            OnPropertyChanged(nameof(RunStartTime));
            OnPropertyChanged(nameof(EnableAddRunNote));
            OnPropertyChanged(nameof(CurrentRunUri));
            OnPropertyChanged(nameof(CurrentPhaseListUri));

            OnPropertyChanged(nameof(CurrentRunChip));
            OnPropertyChanged(nameof(CurrentChip));
            OnPropertyChanged(nameof(CurrentChipUri));
        }
        public Run CurrentRun
        {
            get => currentRun;
            set
            {
                // A run that arrives without its RunType entity has it filled from RunTypeId
                // before it is stored.
                if (value != null && value.RunType == null)
                {
                    value.RunType = DatabaseContainer.GetRunTypeById(value.RunTypeId);
                }
                // Recipes reload only when a positive RunId differs from the stored run's id. This
                // is checked before SetAndNotify overwrites currentRun.
                if (value?.RunId is > 0 && value?.RunId != currentRun?.RunId)
                {
                    RecipeFactory.Instance.LoadRecipeList(true);
                }
                SetAndNotify(ref currentRun, value);
                OnPropertyChanged(nameof(RunStartTime));
                OnPropertyChanged(nameof(EnableAddRunNote));
                OnPropertyChanged(nameof(CurrentRunUri));
                OnPropertyChanged(nameof(CurrentPhaseListUri));

                OnPropertyChanged(nameof(CurrentRunChip));
                OnPropertyChanged(nameof(CurrentChip));
                OnPropertyChanged(nameof(CurrentChipUri));
                AuditLogger.Info($"Current RunId: {value?.RunId}");
                // RunChanged fires for any positive id, even the same one. For example,
                // reassigning run 5 skips the recipe reload but still raises the event.
                if (value?.RunId is > 0)
                {
                    RunChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Uses the same pattern as the phase list URI. For RunId 42, it gives
        /// {PortalURL}/portal/run/42.
        /// </summary>
        public Uri CurrentRunUri => new Uri($"{PortalURL}/portal/run/{(CurrentRun == null ? string.Empty : CurrentRun.RunId.ToString())}");

        /// <summary>
        /// A DateTimeStart of 0 means no start time and gives null. Other values are formatted by
        /// HALib.UnixTimeToString.
        /// </summary>
        public string RunStartTime => CurrentRun is null || CurrentRun.DateTimeStart == 0 ? null : HALib.UnixTimeToString(CurrentRun.DateTimeStart);
    }
}
