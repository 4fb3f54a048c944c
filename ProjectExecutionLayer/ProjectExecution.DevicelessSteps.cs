// -------------------------------------------------------------------------------------------------
// --- ProjectExecution.cs ---------------------------------------------------------------------
// -------------------------------------------------------------------------------------------------

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using HardwareAbstractionLayer;
using PortalWebServer.Api.Data.Entities;
using GeneralServices;
using LoggingClass;
using Application = System.Windows.Application;

namespace CalsaLin
{
    public partial class ProjectExecution : NotifiableBase
    {
        /// -----------------------------------------------------------------------------------------
        /// ====  private functions   ================================================\
        /// -----------------------------------------------------------------------------------------

        /// <summary>
        /// Executes the recipe phase steps asynchronously (those steps which do not access hardware devices).
        /// </summary>
        /// <param name="recipeStep"> The recipe step. </param>
        /// <returns> True if the operations was successful; otherwise, False. </returns>
        private async Task<bool> ExecuteDevicelessStepAsync(RecipeStep recipeStep)
        {
            // The guard returns false at once, with no logging and no pause, when execution is
            // stopping or the current phase has been ended. ExecuteStepTypeNotFound sets that
            // second condition.
            if (IsStopExecution || !ContinueCurrentPhase) return false;

            bool stepSuccess;

            try
            {
                AuditLogger.Trace($"About to Switch on Deviceless StepTypeId: {recipeStep.RecipeStepTypeId}");
                // The numeric case labels are step type ids. Each case logs, then hands the step
                // to one handler. The handler's bool result then decides whether execution is
                // paused below. An unknown id stops the recipe instead and returns without
                // reaching the pause logic.
                switch (recipeStep.RecipeStepTypeId)
                {
                    case 22: //RepeatPhase
                        AuditLogger.Trace($"Executing Repeat Phase: Phase Id {recipeStep.RecipePhase.RecipePhaseId}");
                        stepSuccess = await ExecuteRepeatPhaseAsync(recipeStep.RecipePhase);
                        break;
                    case 26: //PopupMessage
                        AuditLogger.Trace($"Executing Popup Message: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        // The prompt keeps polling until the operator's OK sets IsUserConfirm or a
                        // flag is thrown.
                        stepSuccess = await ExecutePromptAndWaitForOkAsync(recipeStep);
                        // Clearing the confirmation here means the same step object must be
                        // confirmed again if it is run a second time, for example in a repeated
                        // phase.
                        recipeStep.IsUserConfirm = false;
                        break;
                    case 46: //Wait
                        AuditLogger.Trace($"Executing Wait: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        stepSuccess = await ExecuteWaitAsync(recipeStep);
                        break;
                    case 75: //RequiredVariableInput
                        AuditLogger.Trace($"Executing Required Variable Input: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Variable Name : {CurrentStepParameters.VariableName}");
                        // The variable name and the adjustments below come from
                        // CurrentStepParameters, not from the step argument. So they describe
                        // whichever step is current.
                        stepSuccess = await ExecuteRequiredVariableInputAsync(recipeStep, CurrentStepParameters.VariableName);
                        break;
                    case 76: //GoToPhase
                        AuditLogger.Trace($"Executing Go To Phase: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Phase Number : {CurrentStepParameters.PhaseNumber}");
                        stepSuccess = ExecuteGoToPhase(CurrentStepParameters.PhaseNumber);
                        break;
                    case 79: //TemperatureVariableAdjust
                        AuditLogger.Trace($"Executing Temperature Variable Adjust: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Variable Name : {CurrentStepParameters.VariableName}, Adjustment : {CurrentStepParameters.TemperatureAdjustment}");
                        // A null adjustment becomes 0, so the variable is rewritten with its
                        // current value unchanged.
                        stepSuccess = ExecuteTemperatureAdjustVariable(recipeStep, CurrentStepParameters.VariableName, CurrentStepParameters.TemperatureAdjustment ?? 0);
                        break;
                    case 80: //PressureVariableAdjust
                        AuditLogger.Trace($"Executing Pressure Variable Adjust: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Variable Name : {CurrentStepParameters.VariableName}, Adjustment : {CurrentStepParameters.PressureAdjustment}");
                        stepSuccess = ExecutePressureAdjustVariable(recipeStep, CurrentStepParameters.VariableName, CurrentStepParameters.PressureAdjustment ?? 0);
                        break;
                    case 82: //TimeVariableAdjust
                        AuditLogger.Trace($"Executing Time Variable Adjust: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name}), Variable Name : {CurrentStepParameters.VariableName}, Adjustment : {CurrentStepParameters.TimeAdjustment}");
                        stepSuccess = ExecuteTimeAdjustVariable(recipeStep, CurrentStepParameters.VariableName, CurrentStepParameters.TimeAdjustment ?? 0);
                        break;
                    case 87: //UseNextValueInSequenceForVariable
                        AuditLogger.Trace($"Executing Use Next Value In Sequence For Variable: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        stepSuccess = ExecuteUseNextValueInSequenceForVariable(recipeStep);
                        break;
                    default:
                        AuditLogger.Trace($"Executing Step Type Not Found: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteDevicelessStepAsync));
                        return false;
                }
            }
            catch (Exception e)
            {
                // An exception from any handler is logged and counted as a failed step. That
                // failure then pauses the recipe below.
                ErrorLogger.Error($"Deviceless Step Error Caught!:\n", e);
                stepSuccess = false;
            }

            if (!stepSuccess)
            {
                ErrorLogger.Error("A Deviceless Step Failed! Pause Execution!");
                // A failed step does not stop the recipe. It issues a pause so the operator can
                // decide how to go on.
                PauseRecipeCommand.Execute(nameof(ExecuteDevicelessStepAsync)); 
            }

            // This is awaited on success and on failure alike, so a pause that is pending or was
            // just requested is dealt with before the result is returned.
            await PauseIfPausedAsync(recipeStep, nameof(ExecuteDevicelessStepAsync));

            return stepSuccess;
        }

        /// <summary>
        /// This jumps to another phase by rewriting the phase counter, unless an "until sequence
        /// done" variable says its sequences have all wrapped back to the start.
        /// </summary>
        private bool ExecuteGoToPhase(int? phaseNumber)
        {
            // This uses the same completion test as ExecuteRepeatPhaseAsync. The test is met when
            // every RecipeSequences entry for the variable holds index 0. That covers an empty
            // list, because All is true on no elements. When it is met, the jump is skipped and
            // the step still succeeds.
            if (!string.IsNullOrEmpty(CurrentStepParameters.UntilSequenceDoneForVariable))
            {
                string variableName = CurrentStepParameters.UntilSequenceDoneForVariable;

                var sequenceIndices = RecipeSequences?
                    .Where(x => x.Key.Item3 == variableName)
                    .Select(x => x.Value)
                    .ToList();

                // If RecipeSequences is null, sequenceIndices is null, so the test is not met and
                // the jump goes ahead.
                if (sequenceIndices != null && sequenceIndices.All(x => x == 0))
                {
                    return true;
                }
            }

            // A missing phase number fails the step, which pauses execution through the
            // dispatcher.
            if (!phaseNumber.HasValue)
            {
                AuditLogger.Notice("Stopping Execution: Phase Number Not Found!");
                return false;
            }

            // The stored counter is two below the requested phase number. For example, "go to
            // phase 5" stores 3. IsSkipPhase is set alongside it to mark the jump.
            currentPhaseSequenceNumber = phaseNumber.Value - 2;
            AuditLogger.Notice($"Go To Phase: {phaseNumber}!");
            IsSkipPhase = true;
            return true;
        }

        /// <summary>
        /// This pre-fills the operator's input with the variable's current value and clears any old
        /// confirmation. It then polls every 100 ms until the OK command confirms or a flag is
        /// thrown.
        /// </summary>
        private async Task<bool> ExecuteRequiredVariableInputAsync(RecipeStep recipeStep, string variableName)
        {
            recipeStep.UserNumberInput = recipeStep.GetVariableDefaultValueFirst(variableName);
            recipeStep.IsUserConfirm = false;

            while (!recipeStep.IsUserConfirm && !FlagsThrown())
            {
                await Task.Delay(100);
            }

            // The recipe variable is written only when the operator confirmed. If a flag ended the
            // wait, the input is discarded.
            if (recipeStep.IsUserConfirm) UpdateRecipeVariable(variableName, recipeStep.UserNumberInput);
            // The result comes from the flag state, not from the confirmation itself.
            return ReturnFlagBool();
        }

        /// <summary>
        /// This reads the variable's current value, adds the adjustment and writes the sum back
        /// through UpdateRecipeVariable. For example, 25 with an adjustment of -5 gives 20. The sum
        /// is also left in the step's UserNumberInput.
        /// </summary>
        private bool ExecuteTemperatureAdjustVariable(RecipeStep recipeStep, string variableName, double adjustValue)
        {
            double temperature = recipeStep.GetVariableDefaultValueFirst(variableName);
            // The adjusted value goes to every step of the recipe that uses the variable.
            recipeStep.UserNumberInput = temperature + adjustValue;
            UpdateRecipeVariable(variableName, recipeStep.UserNumberInput);
            return ReturnFlagBool();
        }

        /// <summary>
        /// This works like the temperature adjustment: current value plus adjustment, written to
        /// every step that uses the variable.
        /// </summary>
        private bool ExecutePressureAdjustVariable(RecipeStep recipeStep, string variableName, double adjustValue)
        {
            double pressure = recipeStep.GetVariableDefaultValueFirst(variableName);
            recipeStep.UserNumberInput = pressure + adjustValue;
            UpdateRecipeVariable(variableName, recipeStep.UserNumberInput);
            return ReturnFlagBool();
        }
        /// <summary>
        /// This works like the temperature adjustment. The time variable is shifted by the
        /// adjustment.
        /// </summary>
        private bool ExecuteTimeAdjustVariable(RecipeStep recipeStep, string variableName, double adjustValue)
        {
            double time = recipeStep.GetVariableDefaultValueFirst(variableName);
            recipeStep.UserNumberInput = time + adjustValue;
            UpdateRecipeVariable(variableName, recipeStep.UserNumberInput);
            return ReturnFlagBool();
        }

        /// <summary>
        /// Each call gives up to three variables (pressure, temperature, time) their next value
        /// from the current step's value sequences. Slot i of the two lists pairs sequence i with
        /// its variable name.
        /// </summary>
        private bool ExecuteUseNextValueInSequenceForVariable(RecipeStep recipeStep)
        {
            var psi = CurrentStepParameters.PressureVariableSequence;
            var tsi = CurrentStepParameters.TemperatureVariableSequence;
            var tfi = CurrentStepParameters.TimeVariableSequence;

            var sequences = new List<double[]> { psi, tsi, tfi };
            var variableNames = new List<string>
            {
                CurrentStepParameters.PressureVariableSequenceVariable,
                CurrentStepParameters.TemperatureVariableSequenceVariable,
                CurrentStepParameters.TimeVariableSequenceVariable
            };

            for (int i = 0; i < sequences.Count; i++)
            {
                // A slot is skipped when its sequence is null or empty, or when it has no variable
                // name. Skipped slots never get a RecipeSequences entry.
                if (sequences[i] == null || sequences[i].Length == 0 || string.IsNullOrWhiteSpace(variableNames[i]))
                    continue;

                // The position key combines the step id, the slot index and the variable name.
                // Each sequence step keeps its own cursor per slot.
                var key = (recipeStep.RecipeStepId, i, variableNames[i]);

                if (!RecipeSequences.ContainsKey(key))
                {
                    RecipeSequences[key] = 0;
                }

                var currentIndex = RecipeSequences[key];
                var sequence = sequences[i];
                // The first use of a key reads index 0, because the entry was just created with
                // that value.
                var value = sequence[currentIndex];

                UpdateRecipeVariable(variableNames[i], value);

                // The cursor wraps modulo the length. For example, with {1.0, 2.0, 3.0} the calls
                // write 1.0, 2.0 and 3.0 and leave the cursor at 1, 2 and then 0. The return to 0
                // is what the "until sequence done" checks look for.
                RecipeSequences[key] = (currentIndex + 1) % sequences[i].Length;
            }

            return true;
        }

        /// <summary>
        /// Sets the variable in every step of the recipe that uses it, as RecipeSetup does when the
        /// operator edits it; sequences of values stay as they are.
        /// </summary>
        private void UpdateRecipeVariable(string variableName, double value)
        {
            // This walks every property value of every step in every phase of SelectedRecipe.
            // Variable names are compared ignoring case, and properties whose id is in
            // StepParameters.SequencePropertyIds are left out.
            foreach (var propertyValue in SelectedRecipe.RecipePhase.SelectMany(p => p.RecipeStep).SelectMany(s => s.RecipeStepPropertyValue)
                .Where(v => !StepParameters.SequencePropertyIds.Contains(v.PropertyId) && string.Equals(v.Variable, variableName, StringComparison.OrdinalIgnoreCase)))
                propertyValue.NumericValue = value;
        }

        /// <summary>
        /// This stops the recipe and sets ContinueCurrentPhase to false, so the guards at the top
        /// of the deviceless, microscope and pressure dispatchers return false from then on.
        /// </summary>
        private void ExecuteStepTypeNotFound(RecipeStep recipeStep, string location = null)
        {
            StopRecipeCommand.Execute(nameof(ExecuteStepTypeNotFound));
            ContinueCurrentPhase = false;
            // When no location is given, the null appended to the message adds nothing, so the
            // message ends after "Not Found!".
            AuditLogger.Notice($"Step Type ID: {recipeStep.RecipeStepTypeId} Not Found!" + (location != null ? $" (in {location})" : null!));
        }

        /// <summary>
        /// This handles a repeat step in one of two modes. In the first, the phase runs again until
        /// an "until sequence done" variable's cursors have all wrapped. In the second, the phase
        /// runs again until PhaseRepetitions reaches the fixed count. In both modes the step itself
        /// always reports success.
        /// </summary>
        private async Task<bool> ExecuteRepeatPhaseAsync(RecipePhase phase)
        {
            // Repetition based on sequence completion
            if (!string.IsNullOrEmpty(CurrentStepParameters.UntilSequenceDoneForVariable))
            {
                string variableName = CurrentStepParameters.UntilSequenceDoneForVariable;

                var sequenceIndices = RecipeSequences?
                    .Where(x => x.Key.Item3 == variableName)
                    .Select(x => x.Value)
                    .ToList();

                if (sequenceIndices != null && sequenceIndices.All(x => x == 0))
                {
                    return true;
                }

                // The phase is run again from inside this step by awaiting ExecuteRecipePhase. The
                // step completes only after that run finishes.
                await ExecuteRecipePhase(phase);
                return true;
            }

            // Repetition based on fixed count
            if (!CurrentStepParameters.Repetitions.HasValue || PhaseRepetitions < CurrentStepParameters.Repetitions)
            {
                PhaseRepetitions++;
                AuditLogger.Notice($"Phase Repetition: #{PhaseRepetitions}!");
                await ExecuteRecipePhase(phase);
            }

            return true;
        }



		/// <summary>
		/// True if a manualWaitStep is currently in progress. Used to disable Step Forward/Pause buttons when a manualWait
		/// is in progress so manual control is not broken.
		/// </summary>
        public bool ManualWaitInProgress => manualWaitInProgress;

        /// <summary>
        /// This shows nothing itself. It sets manualWaitInProgress and polls every 250 ms for
        /// IsUserConfirm, which ManualWaitContinueToNextStep sets.
        /// </summary>
        private async Task<bool> ExecutePromptAndWaitForOkAsync(RecipeStep recipeStep)
        {
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }
            // Within this code, the flag is cleared again only by ManualWaitContinueToNextStep,
            // not when a thrown flag ends the wait.
            manualWaitInProgress = true;
            while (!FlagsThrown())
            {
                await Task.Delay(250);
                // The confirmation is checked after each delay, so an OK is noticed within about
                // 250 ms.
                if (recipeStep.IsUserConfirm) return true;
            }
            return ReturnFlagBool();

        }

        /// <summary>
        /// This counts down CurrentStepParameters.Time seconds with a stopwatch. It publishes the
        /// remaining time to the step in tenths of a second and checks flags and pause on every
        /// pass.
        /// </summary>
        private async Task<bool> ExecuteWaitAsync(RecipeStep recipeStep)
        {
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            double? timeValue = CurrentStepParameters.Time;
            // A missing time stops the recipe outright, rather than only failing the step.
            if (timeValue is null)
            {
                AuditLogger.Notice("Stopping Execution: Time Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecuteWaitAsync));
                return false;
            }

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            bool first = true; // used to always log first waiting time
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(timeValue.Value))
            {
                if (FlagsThrown())
                {
                    bool returnFlag = ReturnFlagBool();
                    AuditLogger.Notice($"Flag Thrown in {nameof(ExecuteWaitAsync)}; returning with {returnFlag}");
                    return returnFlag;
                }

                // For example, with 10 s to wait and 2.37 s elapsed, waitRemain is 7.63. The step
                // then shows 7.6, and the integer copy is 7.
                double waitRemain = timeValue.Value - stopwatch.Elapsed.TotalSeconds;
                recipeStep.WaitStepSecondsRemaining = (decimal)(Math.Floor(waitRemain * 10) / 10);
                int WaitStepSecondsRemaining = (int)waitRemain;
                // A log line is written on the first pass and on every pass whose whole seconds
                // remaining is a multiple of 30, including 0. With polls about every 100 ms, one
                // such second can log several times.
                if (WaitStepSecondsRemaining % 30 == 0 | first)
                {
                    AuditLogger.Notice($"Seconds left in Wait: {WaitStepSecondsRemaining}");
                    first = false;
                }

                // The delay is aimed at the next tenth-of-a-second boundary. In the example, 7.63
                // - 7.6 gives about 31 ms, so the next pass shows 7.5.
                int delay_ms = (int)((waitRemain - (double)recipeStep.WaitStepSecondsRemaining) * 1000) + 1;
                delay_ms = Math.Max(1, Math.Min(101, delay_ms)); // Bound in [1,101] ms
                await Task.Delay(delay_ms);

                if (IsRecipePaused)
                {
                    AuditLogger.Notice("PauseStep Flag Caught! @ExecuteWait");
                    // The stopwatch is stopped while the recipe is paused, so time spent paused
                    // does not count toward the wait.
                    stopwatch.Stop();
                    await PauseIfPausedAsync(recipeStep, nameof(ExecuteWaitAsync));
                    stopwatch.Start();
                }
            }
            AuditLogger.Notice($"Recipe Executor: Wait Step Complete!");
            return true;
        }
        /// <summary>
        /// The getter creates the RelayCommand on first use and returns the same instance
        /// afterwards.
        /// </summary>
        [Loggable(Message = "ProjectExecution : Manual wait continue to next step", Severity = LoggingSeverity.INFO)]
        public System.Windows.Input.ICommand ManualWaitContinueToNextStepCommand
        {
            get
            {
                if (_manualWaitContinueToNextStep == null) _manualWaitContinueToNextStep = new RelayCommand(param => ManualWaitContinueToNextStep(), nameof(ManualWaitContinueToNextStepCommand));
                return _manualWaitContinueToNextStep;
            }
        }

        /// <summary>
        /// This is the operator's OK. It releases both the popup wait and the required-input wait,
        /// which poll IsUserConfirm, and it clears the manual-wait flag used to disable other
        /// controls.
        /// </summary>
        void ManualWaitContinueToNextStep()
        {
            // The OK of a popup or required input step confirms the step being run.
            SelectedRecipe?.SelectedRecipeStep?.IsUserConfirm = true;

            manualWaitInProgress = false;
        }

        /// <summary>
        /// Executes the light source step asynchronous (operations which operate on the light-source hardware).
        /// </summary>
        /// <param name="recipeStep"> The recipe step. </param>
        /// <returns> True if the operation was successful; otherwise, False. </returns>
        private async Task<bool> ExecuteLightSourceStep(RecipeStep recipeStep)
        {
            // Unlike the other dispatchers, this one checks only IsStopExecution and has no catch.
            // An exception from the light source goes to the caller instead of pausing the recipe.
            if (IsStopExecution) return false;

            var stepTypeId = recipeStep.RecipeStepTypeId;
            AuditLogger.Trace($"Executing Light Source Step switch: StepTypeId {stepTypeId}");
            bool stepSuccess;

            switch (stepTypeId)
            {
                case (int)RecipeStepTypesEnumeration.LightShutterOpen:
                    AuditLogger.Trace($"Executing Light Source Step: Open Shutter: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteOpenShutter(recipeStep);
                    break;
                case (int)RecipeStepTypesEnumeration.LightShutterClose:
                    AuditLogger.Trace($"Executing Light Source Step: Close Shutter: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteCloseShutter(recipeStep);
                    break;
                case (int)RecipeStepTypeEnum.SetLightSourceIntensity: //SetLightParameters
                    AuditLogger.Trace($"Executing Light Source Step: Set Light Parameters: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = ExecuteSetLightParameters(recipeStep);
                    break;
                default:
                    AuditLogger.Trace($"Light Source Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteLightSourceStep));
                    return false;
            }

            if (!stepSuccess)
            {
                ErrorLogger.Error("A Light Source Step Failed! Pause Execution!", null, "LIGHT");
                PauseRecipeCommand.Execute(nameof(ExecuteLightSourceStep));
            }

            await PauseIfPausedAsync(recipeStep, nameof(ExecuteLightSourceStep));

            return stepSuccess;
        }

        /// <summary>
        /// This always takes the first connected light source; the step argument is not consulted.
        /// With none connected, it logs and requests a stop, and First then throws
        /// InvalidOperationException on the empty list.
        /// </summary>
        private ILightSource GetCurrentStepLightSource(RecipeStep recipeStep)
        {
            if (!HardwareAbstraction.Instance.ConnectedLightSources.Any())
            {
                ErrorLogger.Warning("No light source found!");
                StopRecipeCommand.Execute(nameof(GetCurrentStepLightSource));
            }
            return HardwareAbstraction.Instance.ConnectedLightSources.First();
        }

        private bool ExecuteOpenShutter(RecipeStep recipeStep)
        {
            ILightSource lightSource = GetCurrentStepLightSource(recipeStep);
            // The source is fetched before the flag check, so a missing light source stops the
            // recipe even when a flag is already thrown.
            if (FlagsThrown()) return ReturnFlagBool();
            lightSource.OpenShutter();
            return true;
        }

        private bool ExecuteCloseShutter(RecipeStep recipeStep)
        {
            ILightSource lightSource = GetCurrentStepLightSource(recipeStep);
            if (FlagsThrown()) return ReturnFlagBool(); 
            lightSource.CloseShutter();
            return true;
        }

        private bool ExecuteSetLightParameters(RecipeStep recipeStep)
        {
            ILightSource lightSource = GetCurrentStepLightSource(recipeStep);
            if (FlagsThrown()) return ReturnFlagBool();

            var intensity = CurrentStepParameters.LightIntensity;
            // A missing intensity fails the step, so the dispatcher pauses the recipe without
            // touching the light source.
            if (intensity is null)
            {
                ErrorLogger.Error("Light Intensity is null!", null, "LIGHT");
                return false;
            }

            lightSource.SetIntensity(intensity.Value);
            return true;
        }


        private async Task<bool> ExecuteMicroscopeStep(RecipeStep recipeStep)
        {
            // This dispatcher has a single step type. It uses the same guard, catch and
            // pause-on-failure pattern as the deviceless dispatcher.
            if (IsStopExecution || !ContinueCurrentPhase) return false;
            var stepTypeId = recipeStep.RecipeStepTypeId;
            bool stepSuccess;
            try
            {
                AuditLogger.Trace($"Executing Microscope Step switch: StepTypeId {stepTypeId}");
                switch (stepTypeId)
                {
                    case (int)RecipeStepTypesEnumeration.SetMicroscopeParameter:
						AuditLogger.Trace($"Executing Microscope Step: Set Microscope Parameters: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
						stepSuccess = ExecuteSetMicroscopeParameters();
						break;
                    default:
                        AuditLogger.Trace($"Microscope Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteMicroscopeStep));
                        return false;
                }
            }
            catch (Exception e)
            {
                ErrorLogger.Error($"Microscope Step Error Caught!:\n", e);
                stepSuccess = false;
            }

            if (!stepSuccess)
            {
                ErrorLogger.Error("A Microscope Step Failed! Pause Execution!");
                PauseRecipeCommand.Execute(nameof(ExecuteMicroscopeStep));
            }

            await PauseIfPausedAsync(recipeStep,  nameof(ExecuteMicroscopeStep));

            return stepSuccess;
        }
		/// <summary>
		/// This takes the first connected microscope. With none connected, it requests a stop, and
		/// First then throws InvalidOperationException. The microscope dispatcher's catch turns
		/// that into a failed step.
		/// </summary>
		private IMicroscope GetCurrentStepMicroscope()
		{
			if (!HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
			{
				ErrorLogger.Warning("No microscope found!");
				StopRecipeCommand.Execute(nameof(GetCurrentStepMicroscope));

			}
			return HardwareAbstraction.Instance.ConnectedMicroscopes.First();
        }

        private bool ExecuteSetMicroscopeParameters()
		{
			IMicroscope microscope = GetCurrentStepMicroscope();
			if (FlagsThrown()) return ReturnFlagBool();

			// A named cube type takes precedence over a cube position. If the microscope has no
			// cube slider, nothing moves and the step still succeeds.
			if (CurrentStepParameters.CubeType != null) microscope.CubeSlider?.MoveFilterCube(CurrentStepParameters.CubeType);
			else microscope.CubeSlider?.MoveFilterCube(CurrentStepParameters.CubePosition);	
			return true;
		}


        /// <summary>
        /// The pressure sensor dispatcher follows the same guard, catch and pause-on-failure
        /// pattern, with the wait for pressure as its only step type.
        /// </summary>
        private async Task<bool> ExecutePressureSensorStepAsync(RecipeStep recipeStep)
        {
            if (IsStopExecution || !ContinueCurrentPhase) return false;

            var stepTypeId = recipeStep.RecipeStepTypeId;
            bool stepSuccess;
            try
            {
                AuditLogger.Trace($"Executing Pressure Sensor Step switch: StepTypeId {stepTypeId}");
                switch (stepTypeId)
                {
                    case 8: //WaitForPressure
                        AuditLogger.Trace($"Executing Pressure Sensor Step: Wait for Pressure: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        stepSuccess = await ExecutePressureSensorWaitForPressure(recipeStep);
                        break;
                    default:
                        AuditLogger.Trace($"Pressure Sensor Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                        ExecuteStepTypeNotFound(recipeStep, nameof(ExecutePressureSensorStepAsync));
                        return false;
                }
            }
            catch (Exception e)
            {
                ErrorLogger.Error($"Pressure Sensor Step Error Caught!:\n", e);
                stepSuccess = false;
            }

            if (!stepSuccess)
            {
                ErrorLogger.Error("A Pressure Sensor Step Failed! Pause Execution!");
                PauseRecipeCommand.Execute(nameof(ExecutePressureSensorStepAsync));
            }

            await PauseIfPausedAsync(recipeStep, nameof(ExecutePressureSensorStepAsync));

            return stepSuccess;
        }

        /// <summary>
        /// Unlike the light source and microscope lookups, this uses the device attached to the
        /// step itself. If that is not a pressure sensor, it requests a stop and returns null.
        /// </summary>
        private IPressureSensor? GetCurrentStepPressureSensor(RecipeStep recipeStep)
        {
            if (recipeStep.ConnectedDevice is IPressureSensor pressureSensor)
            {
                AuditLogger.Notice("Current Pressure Sensor: " + pressureSensor.Nickname);
                return pressureSensor;
            }

            ErrorLogger.Warning("No Pressure Sensor found!");
            StopRecipeCommand.Execute(nameof(GetCurrentStepPressureSensor));
            return null;
        }

        private async Task<bool> ExecutePressureSensorWaitForPressure(RecipeStep recipeStep)
        {
	        IPressureSensor? currentStepPressureSensor = GetCurrentStepPressureSensor(recipeStep);

            double pressureSetPoint = (double)CurrentStepParameters.Pressure;
            // The tolerance is never below 0.01% of the setpoint. For example, a 100 kPa setpoint
            // with a 0.005 tolerance gives 0.01.
            double pressureTolerance = Math.Max(CurrentStepParameters.PressureTolerance, (pressureSetPoint * 0.0001)); // 0.01% tolerance minimum
            double waitTime = CurrentStepParameters.Time;
            // A wait time of zero or less means the step ends as soon as the pressure first reads
            // within tolerance. A positive time must be held within tolerance without a break.
            bool shouldWait = waitTime > double.Epsilon;
            currentStepPressureSensor.IsRecipeToWait = shouldWait;

            bool isWithinTolerance = false;
            int waitCounter = 0;
            Stopwatch stepStopWatch = new Stopwatch();
            stepStopWatch.Start();

            // The sensor object is given the setpoint, the tolerance and the wait flag. Its
            // IsWithinTolerance is kept in step with the local flag below.
            currentStepPressureSensor.RecipeTolerance = pressureTolerance; //pass the recipe tolerance and setpoint to it 
            currentStepPressureSensor.RecipePressureSetPoint = pressureSetPoint;
            // The outer loop ends only when the pressure is within tolerance and, if a hold time
            // is set, that time has passed since the stopwatch was last restarted.
            while (!isWithinTolerance || (shouldWait && stepStopWatch.Elapsed.TotalSeconds < waitTime))
            {
                if (FlagsThrown())
                {
                    return ReturnFlagBool();
                }

                if (IsStopExecution || !ContinueCurrentPhase) return false;

                int sensorCounter = 0;
                // While the reading is outside tolerance, this inner loop polls every 100 ms. It
                // restarts the stopwatch on each pass, so the hold time counts only uninterrupted
                // time within tolerance.
                while (!HALib.IsWithinTolerance(currentStepPressureSensor.Pressure, pressureSetPoint, pressureTolerance, 7))
                {
                    if (FlagsThrown())
                    {
                        return ReturnFlagBool();
                    }

                    if (IsStopExecution || !ContinueCurrentPhase) return false;

                    // The warning appears once per excursion, because isWithinTolerance is cleared
                    // later in the same pass.
                    if (isWithinTolerance) AuditLogger.Warning(
                        $"Pressure has gone outside acceptable tolerance. Timer will be reset. " +
                        $"Pressure Reading ({HALib.RoundToSignificantDigits(currentStepPressureSensor.Pressure, 7)}), " +
                        $"Setpoint ({pressureSetPoint}), Tolerance({pressureTolerance})");

                    // With a 100 ms delay, logging every 50th pass gives a progress line about
                    // every 5 seconds.
                    if (sensorCounter % 50 == 0) AuditLogger.Notice($"Waiting for Pressure to reach {pressureSetPoint} kPa...");
                    await Task.Delay(100);
                    sensorCounter++;
                    stepStopWatch.Restart();
                    currentStepPressureSensor.IsWithinTolerance = isWithinTolerance = false; //reset update flag just in case the timer is reset
                    // While out of tolerance, the countdown shown on the step stays at the full
                    // wait time.
                    if (shouldWait) recipeStep.WaitStepSecondsRemaining = (decimal)waitTime;
                }
                if (!isWithinTolerance) AuditLogger.Notice($"Pressure has entered acceptable tolerance. Timer will be started.");
                currentStepPressureSensor.IsWithinTolerance = isWithinTolerance = true; //set update flag
                if (waitCounter % 50 == 0) AuditLogger.Notice($"Pressure {pressureSetPoint} kPa is within tolerance!");

                // The delay is aimed at the next 100 ms boundary of the remaining hold time. For
                // example, with 30 s to hold and 12345.6 ms elapsed, 17654 ms remain, so the delay
                // is 54 + 1 = 55 ms.
                if (stepStopWatch.Elapsed.TotalSeconds < waitTime)
                {
                    int remaining_ms = (int)(waitTime * 1000 - stepStopWatch.Elapsed.TotalMilliseconds);
                    int delayMs = (remaining_ms % 100) + 1; // in (1,101)
                    delayMs = Math.Max(1, Math.Min(101, delayMs));
                    await Task.Delay(delayMs);
                }

                if (shouldWait)
                {
                    // After each in-tolerance pass, the countdown shows the time still to hold. It
                    // can briefly go negative on the last pass, before the loop condition ends the
                    // step.
                    recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime - stepStopWatch.Elapsed.TotalSeconds);
                }
                waitCounter++;
            }
            return true;
        }

    }
}
