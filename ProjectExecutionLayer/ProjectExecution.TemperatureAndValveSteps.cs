/*
 * Runs the temperature-controller, valve and live-image recipe steps of the recipe executor. Each
 * handler finds the device attached to the step, reads its values from CurrentStepParameters or
 * the step's properties, sets up the device and returns true on success. Missing data or a missing
 * device makes the handler log a warning, execute StopRecipeCommand or PauseRecipeCommand, and
 * return false. Most handlers also check the shared IsStopExecution, ContinueCurrentPhase and
 * FlagsThrown state so that a stop or flag can end them early. ExecuteValveStepAsync picks one of
 * four valve handlers from the numeric step type id and pauses the recipe when that handler fails.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using GeneralServices;
using HardwareAbstractionLayer;
using HardwareInterfaces;
using Newtonsoft.Json;
using PortalWebServer.Api.Data.Entities;
namespace CalsaLin {
    public partial class ProjectExecution : NotifiableBase {
        /// <summary>
        /// Lazy runs the private constructor only on the first read of Value, so all callers share
        /// one ProjectExecution instance.
        /// </summary>
        private static readonly Lazy<ProjectExecution> instance = new Lazy<ProjectExecution>(() => new ProjectExecution());
        /// <summary>
        /// Passes only when the reading is strictly above the step's Temperature. With a minimum of
        /// 50, a reading of 50.0 fails and the recipe is paused, so it can be resumed. A missing
        /// minimum value stops the recipe instead.
        /// </summary>
        private bool ExecuteVerifyMinimumTemperature(RecipeStep recipeStep) {
            // This status text is set first so it shows a value while the checks below run, and it
            // is then replaced with the Fail or Success text.
            VerifyCriteriaMet = "initializing...";
            ITemperatureController tempController = GetCurrentTemperatureController(recipeStep);
            if (FlagsThrown())
                return ReturnFlagBool();
            if (CurrentStepParameters.Temperature == null) {
                ErrorLogger.Warning($"Stopping Execution: Minimum Temperature Rate Value Not Found!");
                StopRecipeCommand.Execute("ExecuteVerifyMinimumTemperature");
                return false;
            }
            // Equal values count as a failure, which is why the Fail text uses the "not greater
            // than" sign.
            if (tempController.Temperature <= CurrentStepParameters.Temperature) {
                VerifyCriteriaMet = $"Fail: ({tempController.Temperature} ≯ {CurrentStepParameters.Temperature})";
                ErrorLogger.Warning($"Pause Execution: Temperature is below the minimum! ({tempController.Temperature.ToString()} < {CurrentStepParameters.Temperature})");
                PauseRecipeCommand.Execute("ExecuteVerifyMinimumTemperature");
                return false;
            }
            else {
                VerifyCriteriaMet = $"Success: ({tempController.Temperature} > {CurrentStepParameters.Temperature})";
                GeneralServices.AuditLogger.Info($"Verify Minimum Temperature Step Complete!");
                return true;
            }
        }
        /// <summary>
        /// If no controller is found, GetCurrentTemperatureController has already executed
        /// StopRecipeCommand, so this method only adds a warning and returns false.
        /// </summary>
        private bool ExecuteStopTemperatureController(RecipeStep recipeStep) {
            ITemperatureController tempController = GetCurrentTemperatureController(recipeStep);
            if (tempController == null) {
                ErrorLogger.Warning("Got no temperature controller to stop?");
                return false;
            }
            GeneralServices.AuditLogger.Notice($"ExecuteStopTemperatureController: STOP Temperature Controller!");
            tempController.Stop();
            return true;
        }
        private bool ExecuteSetTemperatureControllerParameters(RecipeStep recipeStep) {
            ITemperatureController tempController = GetCurrentStepTemperatureController(recipeStep);
            if (tempController == null) return false;
            if (CurrentStepParameters.Temperature == null) {
                ErrorLogger.Warning($"Stopping Execution: Temperature Value Not Found!");
                StopRecipeCommand.Execute("ExecuteSetTemperatureControllerParameters");
                return false;
            }
            // The setpoint is written before Start so the controller starts working toward the new
            // target and not the old one.
            tempController.TemperatureSetPoint = (double)CurrentStepParameters.Temperature.Value;
            tempController.Start();
            return true;
        }
        /// <summary>
        /// This is the public way to get the step's device as a temperature controller. On a match
        /// it logs the nickname. If the device is not a temperature controller, it stops the recipe
        /// and returns null, so callers must handle null.
        /// </summary>
        public ITemperatureController GetCurrentTemperatureController(RecipeStep recipeStep) {
            if (recipeStep.ConnectedDevice is ITemperatureController tempController) {
                GeneralServices.AuditLogger.Notice("Current Temperature Controller: " + tempController.Nickname);
                return tempController;
            }
            else
                ErrorLogger.Warning($"No Temperature Controller found!"); StopRecipeCommand.Execute("GetCurrentTemperatureController"); return null;
        }
        /// <summary>
        /// Changes the setpoint by a relative amount and does not set an absolute value. For
        /// example, a setpoint of 60 and an adjustment of -5 give 55. The controller is started
        /// only if it is not already running.
        /// </summary>
        private bool ExecuteTemperatureAdjustment(RecipeStep recipeStep) {
            ITemperatureController tempController = GetCurrentStepTemperatureController(recipeStep);
            if (FlagsThrown())
                return ReturnFlagBool();
            // The adjustment comes from the step's numeric property with this id, not from
            // CurrentStepParameters.
            var temp = GetNumericPropertyValue(recipeStep, StepParameters.temperatureAdjustmentPropertyId);
            if (temp == null) {
                ErrorLogger.Warning($"Stopping Execution: Temperature Adjustment Value Not Found!");
                StopRecipeCommand.Execute("ExecuteTemperatureAdjustment");
                return false;
            }
            tempController.TemperatureSetPoint = tempController.TemperatureSetPoint + (double)temp;
            // Running can only be read through the TemperatureControllerBase cast. A controller
            // that does not derive from that type makes the cast throw InvalidCastException.
            if (!((TemperatureControllerBase)tempController).Running) {
                GeneralServices.AuditLogger.Notice($"Recipe Executor: Begin Controlling Temperature!");
                tempController.Start();
            }
            GeneralServices.AuditLogger.Notice($"Recipe Executor: Temperature Controller Temperature Adjustment Step Complete!");
            return true;
        }
        /// <summary>
        /// The starting temperature is optional, and it is written as soon as it is present. So a
        /// step that is missing its final temperature or ramp rate still leaves the controller with
        /// the new setpoint when it stops the recipe.
        /// </summary>
        private bool ExecuteTemperatureRamp(RecipeStep recipeStep) {
            ITemperatureController tempController = GetCurrentStepTemperatureController(recipeStep);
            if (tempController == null) return false;
            if (CurrentStepParameters.StartingTemperature != null) tempController.TemperatureSetPoint = (double)CurrentStepParameters.StartingTemperature;
            if (CurrentStepParameters.FinalTemperature == null) {
                ErrorLogger.Warning($"Stopping Execution: Final Temperature Not Found!");
                StopRecipeCommand.Execute("ExecuteTemperatureRamp");
                return false;
            }
            tempController.FinalTemperatureSetPoint = (double)CurrentStepParameters.FinalTemperature;
            if (CurrentStepParameters.TemperatureRampRate == null) {
                ErrorLogger.Warning($"Stopping Execution: Temperature Ramp Rate Not Found!");
                StopRecipeCommand.Execute("ExecuteTemperatureRamp");
                return false;
            }
            tempController.TemperatureSPRampRate = (double)CurrentStepParameters.TemperatureRampRate;
            // RampControl is turned on only after the final setpoint and rate are set, and Start
            // comes last.
            tempController.RampControl = true;
            tempController.Start();
            return true;
        }
        /// <summary>
        /// Waits until the reading has stayed inside tolerance for the step's Time in seconds
        /// without a break. Each time the reading leaves tolerance, the timer starts over. A Time
        /// of zero or less returns as soon as the reading is first inside tolerance.
        /// </summary>
        private async Task<bool> ExecuteWaitForTemperatureAsync(RecipeStep recipeStep) {
            ITemperatureController currentStepTempCtrl = GetCurrentStepTemperatureController(recipeStep);
            if (currentStepTempCtrl == null) return false;
            // If the step has no Temperature, the controller's current setpoint is the target.
            double temperatureSetPoint = CurrentStepParameters?.Temperature ?? currentStepTempCtrl.TemperatureSetPoint;
            // The tolerance is at least 0.01% of the setpoint. For a setpoint of 200 and a step
            // tolerance of 0.01, that gives 0.02. For a negative setpoint the product is negative,
            // so the step tolerance is used.
            double temperatureTolerance = Math.Max(CurrentStepParameters.TemperatureTolerance, temperatureSetPoint * 0.0001);
            double waitTime = CurrentStepParameters.Time;
            bool shouldWait = waitTime > double.Epsilon;
            // The wait flag, the tolerance and the IsWithinTolerance state are copied onto the
            // controller so the controller also holds them while the loop runs.
            currentStepTempCtrl.IsRecipeToWait = shouldWait;
            bool isWithinTolerance = false;
            int j = 0;
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            currentStepTempCtrl.RecipeTolerance = temperatureTolerance;
            // The loop ends only when the reading is in tolerance and, if a wait is set, the
            // stopwatch has reached waitTime.
            while (!isWithinTolerance || (shouldWait && stopwatch.Elapsed.TotalSeconds < waitTime)) {
                if (FlagsThrown()) { return ReturnFlagBool(); }
                if (IsStopExecution || !ContinueCurrentPhase) return false;
                // The stopwatch restarts after each 100 ms poll while the reading is out of
                // tolerance, so only time spent continuously in tolerance counts toward waitTime.
                for (int i = 0; !HALib.IsWithinTolerance(currentStepTempCtrl.Temperature, temperatureSetPoint, temperatureTolerance); i++, stopwatch.Restart()) {
                    if (FlagsThrown()) {
                        return ReturnFlagBool();
                    }
                    if (IsStopExecution || !ContinueCurrentPhase)
                        return false;
                    // Still being true here means the reading was in tolerance on the last pass
                    // and has just left it.
                    if (isWithinTolerance == true)
                        GeneralServices.AuditLogger.Warning($"Temperature has gone outside acceptable tolerance. Timer will be reset. " +
                           $"Temp Reading ({HALib.RoundToSignificantDigits(currentStepTempCtrl.Temperature)}) Raw [{currentStepTempCtrl.Temperature}], " +
                           $"Setpoint ({temperatureSetPoint}), Tolerance({temperatureTolerance})");
                    // At one poll every 100 ms, this logs about every 5 seconds.
                    if (i % 50 == 0)
                        GeneralServices.AuditLogger.Info($"Waiting for Temperature to reach {temperatureSetPoint}°C...");
                    await Task.Delay(100);
                    isWithinTolerance = currentStepTempCtrl.IsWithinTolerance = false;
                    if (shouldWait)
                        recipeStep.WaitStepSecondsRemaining = (decimal)waitTime;
                }
                if (isWithinTolerance == false)
                    GeneralServices.AuditLogger.Notice($"Temperature has entered acceptable tolerance. Timer will be started.");
                isWithinTolerance = currentStepTempCtrl.IsWithinTolerance = true;
                if (j % 50 == 0)
                    GeneralServices.AuditLogger.Info($"Temperature {temperatureSetPoint}°C is within tolerance!");
                if (stopwatch.Elapsed.TotalSeconds < waitTime) {
                    int remaining_ms = (int)(waitTime * 1000 - stopwatch.Elapsed.TotalMilliseconds);
                    // The delay lines up the next check with a 100 ms boundary of the remaining
                    // time. For waitTime 30 s and 12.345 s elapsed, 17655 ms remain, so the delay
                    // is 55 + 1 = 56 ms.
                    int delayMs = remaining_ms % 100 + 1;
                    delayMs = Math.Max(1, Math.Min(101, delayMs));
                    await Task.Delay(delayMs);
                }
                if (shouldWait)
                    recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime - stopwatch.Elapsed.TotalSeconds);
                j++;
            }
            return true;
        }
        /// <summary>
        /// Dispatches on the raw step type id, using the enum names noted beside each case. Every
        /// valve case awaits PauseIfPausedAsync after running, even right after a failure has
        /// issued the pause command. A failure in the valve lookup issues both the lookup's stop
        /// command and this pause.
        /// </summary>
        private async Task<bool> ExecuteValveStepAsync(RecipeStep recipeStep) {
            if (IsStopExecution)
                return false;
            int stepTypeId = recipeStep.RecipeStepTypeId;
            GeneralServices.AuditLogger.Trace($"Executing Valve Step switch: StepTypeId {stepTypeId}");
            switch (stepTypeId) {
                case 17: //StepTypeEnum.OpenValve: 
                    GeneralServices.AuditLogger.Trace($"Executing Valve Step: Open Valve: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    bool stepSuccess = await ExecuteOpenValve(recipeStep);
                    if (!stepSuccess) {
                        ErrorLogger.Error($"A Valve Step Failed! Pause Execution!", null, "RECIPE");
                        PauseRecipeCommand.Execute("ExecuteValveStepAsync");
                    }
                    await PauseIfPausedAsync(recipeStep, "ExecuteValveStepAsync");
                    return stepSuccess;
                case 29: //StepTypeEnum.CloseValve: 
                    GeneralServices.AuditLogger.Trace($"Executing Valve Step: Close Valve: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteCloseValve(recipeStep);
                    if (!stepSuccess) {
                        ErrorLogger.Error($"A Valve Step Failed! Pause Execution!", null, "RECIPE");
                        PauseRecipeCommand.Execute("ExecuteValveStepAsync");
                    }
                    await PauseIfPausedAsync(recipeStep, "ExecuteValveStepAsync");
                    return stepSuccess;
                case 47: //StepTypeEnum.StepOpenValve: 
                    GeneralServices.AuditLogger.Trace($"Executing Valve Step: Step Open Valve: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteStepOpenValve(recipeStep);
                    if (!stepSuccess) {
                        ErrorLogger.Error($"A Valve Step Failed! Pause Execution!", null, "RECIPE");
                        PauseRecipeCommand.Execute("ExecuteValveStepAsync");
                    }
                    await PauseIfPausedAsync(recipeStep, "ExecuteValveStepAsync");
                    return stepSuccess;
                case 48: //StepTypeEnum.StepCloseValve: 
                    GeneralServices.AuditLogger.Trace($"Executing Valve Step: Step Close Valve: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");
                    stepSuccess = await ExecuteStepCloseValve(recipeStep);
                    if (!stepSuccess) {
                        ErrorLogger.Error($"A Valve Step Failed! Pause Execution!", null, "RECIPE");
                        PauseRecipeCommand.Execute("ExecuteValveStepAsync");
                    }
                    await PauseIfPausedAsync(recipeStep, "ExecuteValveStepAsync");
                    return stepSuccess;
                // An unknown type id goes to ExecuteStepTypeNotFound and returns false without
                // pausing.
                default: ExecuteStepTypeNotFound(recipeStep, "ExecuteValveStepAsync"); return false;
            }
        }
        /// <summary>
        /// Follows the same pattern as the temperature controller lookup. A device that is not an
        /// IClosableValve stops the recipe and returns null, and the valve handlers below treat
        /// null as failure.
        /// </summary>
        private IClosableValve GetCurrentStepValve(RecipeStep recipeStep) {
            if (recipeStep.ConnectedDevice is IClosableValve valveCtrl) {
                GeneralServices.AuditLogger.Notice("Current Valve: " + valveCtrl.Nickname);
                return valveCtrl;
            }
            else {
                ErrorLogger.Warning($"No valve found! Stopping Recipe", null, "RECIPE");
                StopRecipeCommand.Execute("GetCurrentStepValve");
                return null;
            }
        }
        private async Task<bool> ExecuteOpenValve(RecipeStep recipeStep) {
            IClosableValve currentStepValve = GetCurrentStepValve(recipeStep);
            // The device lookup runs before the stop check, so a missing valve still issues its
            // stop command even when execution is already stopping.
            if (IsStopExecution || !ContinueCurrentPhase || currentStepValve == null)
                return false;
            currentStepValve.Open();
            // The step waits a fixed 2.5 s after Open before it reports completion.
            await Task.Delay(2500);
            GeneralServices.AuditLogger.Notice($"Open Valve Step Complete!");
            return true;
        }
        private async Task<bool> ExecuteCloseValve(RecipeStep recipeStep) {
            IClosableValve currentStepValve = GetCurrentStepValve(recipeStep);
            if (IsStopExecution || !ContinueCurrentPhase || currentStepValve == null)
                return false;
            currentStepValve.Close();
            await Task.Delay(2500);
            GeneralServices.AuditLogger.Notice($"Close Valve Step Complete!");
            return true;
        }
        private async Task<bool> ExecuteStepCloseValve(RecipeStep recipeStep) {
            IClosableValve currentStepValve = GetCurrentStepValve(recipeStep);
            if (IsStopExecution || !ContinueCurrentPhase || currentStepValve == null)
                return false;
            // A valve that also implements IAnalogValve gets StepClose, and any other closable
            // valve is fully closed. The wait afterward is only 100 ms.
            if (currentStepValve is IAnalogValve analogValve)
                analogValve.StepClose();
            else
                currentStepValve.Close();
            await Task.Delay(100);
            GeneralServices.AuditLogger.Notice($"Step Close Valve Step Complete!");
            return true;
        }
        private async Task<bool> ExecuteStepOpenValve(RecipeStep recipeStep) {
            IClosableValve currentStepValve = GetCurrentStepValve(recipeStep);
            if (IsStopExecution || !ContinueCurrentPhase || currentStepValve == null)
                return false;
            // Works like the step-close handler: IAnalogValve gets StepOpen, and any other valve
            // is fully opened.
            if (currentStepValve is IAnalogValve analogValve)
                analogValve.StepOpen();
            else
                currentStepValve.Open();
            await Task.Delay(100);
            GeneralServices.AuditLogger.Notice($"Step Open Valve Step Complete!");
            return true;
        }
        private async Task StoreLiveImageForSelectedStagingStepAsync() {
            // Only the upper bound of the index is checked. An index at or past Count leaves the
            // image unchanged and skips the delay.
            if (ManuallySelectedStagingStepIndex < SelectedAutostageSetup.AutostageSteps.Count) {
                // The current LiveImage is converted to an Rgb48 display bitmap and saved as
                // LastImage on the selected autostage step.
                SelectedAutostageSetup.AutostageSteps[ManuallySelectedStagingStepIndex].LastImage = DeviceExtensions.ToDisplayBitmapSource(LiveImage, PixelFormats.Rgb48);
                await Task.Delay(100);
            }
        }
    }
}
