using GeneralServices;
using HardwareInterfaces;
using PortalWebServer.Api.Data.Entities;
using HardwareAbstractionLayer;
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CalsaLin
{
    public partial class ProjectExecution: NotifiableBase
    {
        #region Pump Steps

        async Task<bool> ExecutePumpStepAsync(RecipeStep recipeStep)
        {
            if (IsStopExecution)
                return false; //if something called for a stop, exit this function

            int stepTypeId = recipeStep.RecipeStepTypeId;
            bool stepSuccess;

            try
            {
                AuditLogger.Trace($"Executing Pump Step switch: StepTypeId {stepTypeId}");

                // Step type IDs are fixed numbers matched against RecipeStepTypeId. An unknown ID
                // stops through ExecuteStepTypeNotFound and returns false without pausing.
                switch (stepTypeId)
                {
                    //----- Pressure Ramp Case -----
                    case 14:

                        AuditLogger.Trace($"Executing Pump Step: Pressure Ramp: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = ExecutePumpRamp(recipeStep);

                        break;

                    //----- Pressure Adjustment Case -----
                    case 20:

                        AuditLogger.Trace($"Executing Pump Step: Pump Pressure Adjustment: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = ExecutePumpPressureAdjustment(recipeStep);

                        break;

                    //----- Verify Pump Minimum Flow Rate Case -----
                    case 32:

                        AuditLogger.Trace($"Executing Pump Step: Verify Minimum Pump Flow Rate: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = await ExecuteVerifyMinimumPumpFlowRate(recipeStep);

                        break;

                    //----- Pump Parameters Case -----
                    case 34:

                        AuditLogger.Trace($"Executing Pump Step: Set Pump Parameters: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = ExecuteSetPumpParameters(recipeStep);

                        break;

                    //----- Stop Pump Case -----
                    case 37:

                        AuditLogger.Trace($"Executing Pump Step: Stop Pump: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = await ExecuteStopPumpAsync(recipeStep);

                        break;

                    //----- Verify Pump Maximum Flow Rate Case -----
                    case 43:

                        AuditLogger.Trace($"Executing Pump Step: Verify Maximum Pump Flow Rate: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = ExecuteVerifyMaximumPumpFlowRate(recipeStep);

                        break;
                    //----- Pressure Wait Case -----
                    case 68:

                        AuditLogger.Trace($"Executing Pump Step: Wait for Pressure: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = await ExecutePumpWaitForPressureAsync(recipeStep);

                        break;
                    //----- Flow Rate Wait Case -----
                    case 69:

                        AuditLogger.Trace($"Executing Pump Step: Wait for Flow Rate: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = await ExecutePumpWaitForFlowRateAsync(recipeStep);

                        break;
                    
                    case 72:

                        AuditLogger.Trace($"Executing Pump Step: If Syringe is Empty, Go To Next Phase: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = ExecuteIfSyringeIsEmptyGoToNextPhase(recipeStep);

                        break;

                    case 78:

                        AuditLogger.Trace($"Executing Pump Step: Wait for Syringe Volume: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        stepSuccess = await ExecuteWaitForSyringeVolume(recipeStep);

                        break;
                    //----- Step Type Not Found -----
                    default:

                        AuditLogger.Trace($"Pump Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                        ExecuteStepTypeNotFound(recipeStep, nameof(ExecutePumpStepAsync));

                        return false;

                }
            }
            catch (Exception e)
            {
                ErrorLogger.Error("Pump Step Error Caught!:\n", e);
                // Any exception counts as a failed step, so the recipe is paused below rather than
                // the exception leaving this method.
                stepSuccess = false;
            }

            if (!stepSuccess)
            {
                //pause execution
                ErrorLogger.Error($"A Pump Step Failed! Pause Execution!!! @ExecutePumpStep");
                // Every failed pump step pauses the recipe, even when the step itself has already
                // stopped or paused it.
                PauseRecipeCommand.Execute(nameof(ExecutePumpStepAsync));
            }

            //Pause
            await PauseIfPausedAsync(recipeStep, nameof(ExecutePumpStepAsync));

            return stepSuccess;
        }

        bool ExecuteIfSyringeIsEmptyGoToNextPhase(RecipeStep recipeStep)
        {
            IPump currentPump = GetCurrentPump(recipeStep);

            // With no threshold set, double.Epsilon is used. The rounded volume must then be zero
            // or negative to count as empty.
            double volumeThreshold = CurrentStepParameters.SyringeVolumeThreshold ?? double.Epsilon; //pull the threshold for what is considered empty
            if (HALib.RoundToSignificantDigits(currentPump.CurrentSyringe.Volume, 5) <= volumeThreshold) //is the syringe empty enough to be considered empty?
            {
                AuditLogger.Warning($"Syringe is empty! Skipping to next phase!");
                // Only the skip flag is set here. The step always reports success, whether or not
                // the syringe is empty.
                IsSkipPhase = true;
            }

            return true;
        }

        async Task<bool> ExecuteWaitForSyringeVolume(RecipeStep recipeStep)
        {
            //Get the current pump
            IPump currentStepPump = GetCurrentPump(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //get the Volume value from the slider
            double? volumeSetPoint = CurrentStepParameters.SyringeVolumeThreshold;

            if (volumeSetPoint == null)
            {
                //no volume setpoint found!
                ErrorLogger.Warning($"Stopping Execution: Wait For Syringe Volume; Volume Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecuteWaitForSyringeVolume)); //stop the recipe since we can't wait for the volume
                return false;
            }

            // With no tolerance set, 1% of the setpoint is used. For example, a 20 mL setpoint
            // gives ±0.2 mL. A setpoint of 0 gives a zero tolerance, so the volume must round to
            // exactly 0.
            double? volumeTolerance = CurrentStepParameters.SyringeVolumeTolerance ?? Math.Abs((double)volumeSetPoint * 0.01); /*if a tolerance is there, use it. else use 1% */
            bool withinTolerance = false;

            //Wait for volume
            for (int i = 1; !withinTolerance; i++)
            {
                //flags
                if (FlagsThrown())
                    return ReturnFlagBool();

                // This is checked every cycle so that a stop or a phase change ends the wait.
                // Otherwise the loop would run until the volume arrived.
                if (IsStopExecution || !ContinueCurrentPhase) return false;

                // The volume is rounded to 5 significant digits before comparing, so small sensor
                // noise does not affect the band edges. Both band edges count as within tolerance.
                if(HALib.RoundToSignificantDigits(currentStepPump.CurrentSyringe.Volume, 5) < (double)(volumeSetPoint - volumeTolerance) ||
                   HALib.RoundToSignificantDigits(currentStepPump.CurrentSyringe.Volume, 5) > (double)(volumeSetPoint + volumeTolerance))
                {
                    currentStepPump.IsWithinTolerance = withinTolerance = false;
                }
                else
                {
                    currentStepPump.IsWithinTolerance = withinTolerance = true;
                }

                // The "Waiting" message logs about every 5 s (50 × 100 ms) while the volume is
                // outside the band.
                if (i % 50 == 0 && !withinTolerance) AuditLogger.Notice($"Waiting for Volume to reach {volumeSetPoint}...");
                await Task.Delay(100);

            }

            return true; //wait succeeded. set point reached!
        }

        async Task<bool> ExecutePumpWaitForPressureAsync(RecipeStep recipeStep)
        {
            //Get the current pump
            IPump currentStepPump = GetCurrentPump(recipeStep);

            //check variables
            //get the pressure value from the slider
            double pressureSetPoint = CurrentStepParameters?.Pressure ?? currentStepPump.PressureSetPoint;
            // The tolerance floor is 0.01% of the setpoint, so a zero tolerance can still be met.
            // For example, a 5000 kPa setpoint gives a floor of 0.5 kPa. A setpoint of zero or
            // below gives a floor of zero or below.
            double pressureTolerance = Math.Max(CurrentStepParameters.PressureTolerance, pressureSetPoint * 0.0001);

            //get a time value from the parameters
            double waitTime = CurrentStepParameters.Time;
            // When Time is zero or negative, only entry into tolerance is awaited and the timer is
            // ignored by the outer condition.
            bool shouldWait = waitTime > double.Epsilon; //should the step include a wait time?
            currentStepPump.IsRecipeToWait = shouldWait;

            //boolean to check the pressure. will trigger the loops through its state.
            bool isWithinTolerance = false;
            int j = 0;

            //init a timer to hit the desired wait time as close as possible by accounting for pressure drift
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            currentStepPump.RecipeTolerance = pressureTolerance;

            // Loop until the reading is in tolerance and, when a wait time is set, until it has
            // stayed in tolerance for waitTime seconds. Any excursion restarts the stopwatch, so
            // the full wait is counted again from zero.
            while (!isWithinTolerance || (shouldWait && stopwatch.Elapsed.TotalSeconds < waitTime))
            {
                if (FlagsThrown())
                {
                    return ReturnFlagBool();
                }

                if (IsStopExecution || !ContinueCurrentPhase) return false;

                // The status counter resets each time the reading leaves tolerance, so the
                // "Waiting" message logs on the first cycle of each excursion and then every 50
                // cycles (about 5 s).
                int i = 0;

                while (!HALib.IsWithinTolerance(currentStepPump.Pressure, pressureSetPoint, pressureTolerance, 7))
                {
                    if (FlagsThrown())
                    {
                        return ReturnFlagBool();
                    }

                    if (IsStopExecution || !ContinueCurrentPhase) return false;

                    if (isWithinTolerance)
                        AuditLogger.Warning($"Pressure has gone outside acceptable tolerance. Timer will be reset. " +
                                            $"Pressure Reading ({HALib.RoundToSignificantDigits(currentStepPump.Pressure, 7)}), " +
                                            $"Setpoint ({pressureSetPoint}), Tolerance({pressureTolerance})");

                    //status output
                    if (i % 50 == 0)
                        AuditLogger.Info($"Waiting for Pressure to reach {pressureSetPoint} kPa...");

                    //each cycle is 0.1 seconds
                    await Task.Delay(100);

                    //step variables
                    i++;

                    /*if the pressure returns to inside the tolerance, make sure the timer is restarted
                     *cannot use continue because skipping ahead would be an infinite loop
                     */
                    stopwatch.Restart();
                    // This runs after the first out-of-tolerance cycle, so the "gone outside
                    // tolerance" warning logs only once per excursion.
                    currentStepPump.IsWithinTolerance = isWithinTolerance = false;

                    // While out of tolerance the remaining time shows the full wait, because the
                    // stopwatch has just been restarted.
                    if (shouldWait) recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime);
                }

                if (!isWithinTolerance) AuditLogger.Notice("Pressure has entered acceptable tolerance. Timer will be started.");
                currentStepPump.IsWithinTolerance = isWithinTolerance = true;
                // j counts outer cycles while in tolerance, so this message logs on the first
                // cycle and then every 50th one.
                if (j % 50 == 0) AuditLogger.Info($"Pressure {pressureSetPoint} kPa is within tolerance!");

                //await a difference of time, which changes each cycle for better accuracy with timer
                if (stopwatch.Elapsed.TotalSeconds < waitTime)
                {
                    int remaining_ms = (int)((waitTime * 1000) - stopwatch.Elapsed.TotalMilliseconds);
                    // The delay is cut so each cycle lands near a 100 ms boundary of the time
                    // remaining. For example, with 2350 ms remaining the delay is 350 % 100 + 1 =
                    // 51 ms, which leaves 2299 ms. A remaining value of exactly 0 ms still gives a
                    // 1 ms delay.
                    int delayMs = (remaining_ms % 100) + 1;
                    // The remainder is negative when the wait time has already passed, so the
                    // delay is clamped to 1–101 ms. Task.Delay would throw on a negative value
                    // other than -1.
                    delayMs = Math.Max(1, Math.Min(101, delayMs));
                    await Task.Delay(delayMs);
                }


                //update the wait step status
                if (shouldWait)
                {
                    // This can go slightly negative on the last cycle, because the delay above may
                    // overshoot waitTime by up to about 1 ms plus scheduling time.
                    recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime - stopwatch.Elapsed.TotalSeconds);
                }

                j++;

            }
            return true; //wait succeeded. pressure reached!
        }

        async Task<bool> ExecutePumpWaitForFlowRateAsync(RecipeStep recipeStep)
        {
            //Get the current pump
            IPump currentStepPump = GetCurrentPump(recipeStep);

            //check variables
            //get the flow rate value from the slider
            double flowRateSetPoint = CurrentStepParameters?.FlowRate ?? currentStepPump.FlowSetPoint;
            // The flow tolerance floor is 0.01% of the setpoint. For example, a setpoint of 2 mL/s
            // gives a floor of 0.0002 mL/s.
            double flowRateTolerance = Math.Max(CurrentStepParameters.FlowRateTolerance, flowRateSetPoint * 0.0001);

            //get a time value from the parameters
            double waitTime = CurrentStepParameters.Time;
            bool shouldWait = waitTime > double.Epsilon; //should the step include a wait time?
            currentStepPump.IsRecipeToWait = shouldWait;

            //boolean to check the flow rate. will trigger the loops through its state.
            bool isWithinTolerance = false;
            int j = 0;

            //init a timer to hit the desired wait time as close as possible by accounting for flow rate drift
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            currentStepPump.RecipeTolerance = flowRateTolerance;

            // This works the same way as the pressure wait: the flow must stay in tolerance for
            // the whole waitTime, and leaving tolerance restarts the timer.
            while (!isWithinTolerance || (shouldWait && stopwatch.Elapsed.TotalSeconds < waitTime))
            {
                if (FlagsThrown())
                {
                    return ReturnFlagBool();
                }

                if (IsStopExecution || !ContinueCurrentPhase) return false;

                int i = 0;

                while (!HALib.IsWithinTolerance(currentStepPump.Flow, flowRateSetPoint, flowRateTolerance, 7))
                {
                    if (FlagsThrown())
                    {
                        return ReturnFlagBool();
                    }

                    if (IsStopExecution || !ContinueCurrentPhase) return false;

                    if (isWithinTolerance)
                        AuditLogger.Warning($"Flow Rate has gone outside acceptable tolerance. Timer will be reset. " +
                                            $"Flow Reading ({HALib.RoundToSignificantDigits(currentStepPump.Flow, 3)}), " +
                                            $"Setpoint ({flowRateSetPoint}), Tolerance({flowRateTolerance})");

                    //status output
                    if (i % 50 == 0)
                        AuditLogger.Info($"Waiting for Flow Rate to reach {flowRateSetPoint} mL/s...");

                    //each cycle is 0.1 seconds
                    await Task.Delay(100);

                    //step variables
                    i++;

                    /*if the flow rate returns to inside the tolerance, make sure the timer is restarted
                     *cannot use continue because skipping ahead would be an infinite loop
                     */
                    stopwatch.Restart();
                    currentStepPump.IsWithinTolerance = isWithinTolerance = false;

                    // The remaining time is held at the full wait while the flow is outside
                    // tolerance.
                    if (shouldWait) recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime);
                }

                if (!isWithinTolerance) AuditLogger.Notice("Flow Rate has entered acceptable tolerance. Timer will be started.");
                currentStepPump.IsWithinTolerance = isWithinTolerance = true;
                if (j % 50 == 0) AuditLogger.Info($"Flow Rate {flowRateSetPoint} mL/s is within tolerance!");

                //await a difference of time, which changes each cycle for better accuracy with timer
                if (stopwatch.Elapsed.TotalSeconds < waitTime)
                {
                    int remaining_ms = (int)((waitTime * 1000) - stopwatch.Elapsed.TotalMilliseconds);
                    // For example, 1234 ms remaining gives 34 + 1 = 35 ms. The clamp below handles
                    // the negative remainder once the time has run out.
                    int delayMs = (remaining_ms % 100) + 1;
                    delayMs = Math.Max(1, Math.Min(101, delayMs));
                    await Task.Delay(delayMs);
                }

                //update the wait step status
                if (shouldWait)
                {
                    recipeStep.WaitStepSecondsRemaining = (decimal)(waitTime - stopwatch.Elapsed.TotalSeconds);
                }

                j++;

            }
            return true; //wait succeeded. flow rate reached!
        }

        bool ExecutePumpPressureAdjustment(RecipeStep recipeStep)
        {
            IPump currentPump = GetCurrentPump(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //pressure capable
            else if (!currentPump.HasPressureSensor)
            {
                ErrorLogger.Warning($"Stopping Execution: Pump does not have a pressure sensor!");
                StopRecipeCommand.Execute(nameof(ExecutePumpPressureAdjustment)); //stop the recipe since we can't set the pressure
                return false; //pressure control pump
            }

            // Pressure control is turned on before the adjustment is validated. If the check below
            // fails, the pump is left in pressure mode.
            currentPump.IsPressureControl = true; //set the pump to pressure control mode

            //get the pressure increase value from the slider
            var pressureAdjustment = CurrentStepParameters.PressureAdjustment;
            if (pressureAdjustment == null)
            {
                ErrorLogger.Warning($"Stopping Execution: Pressure Increase Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecutePumpPressureAdjustment)); //stop the recipe since we can't set the pressure
                return false; //pressure increase not found
            }

            //set the pump setpoint to the created setpoint from the parameters
            currentPump.PressureSetPoint += (double)pressureAdjustment;

            if (currentPump.Stopped)
            {
                AuditLogger.Notice($"Recipe Executor: Begin Pumping!");
                currentPump.Pump();
            }

            AuditLogger.Notice($"Recipe Executor: Pump Pressure Increase Step Complete!");

            return true; //successfully executed all functionality
        }

        async Task<bool> ExecuteVerifyMinimumPumpFlowRate(RecipeStep recipeStep)
        {
            VerifyCriteriaMet = "initializing...";

            IPump currentStepPump = GetCurrentPump(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //check variables
            //get the flow rate value from the slider
            double? minimumFlowRateValue = CurrentStepParameters.FlowRate;

            if (minimumFlowRateValue == null)
            {
                //no flow rate setpoint found!
                ErrorLogger.Warning($"Stopping Execution: Minimum Flow Rate Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecuteVerifyMinimumPumpFlowRate)); //stop the recipe since we can't verify the flow rate
                return false; //minimum flow rate not found
            }

            int zeroLoop = 0;

            // This allows up to 5 checks for a zero reading, with a 50 ms delay each time the flow
            // is at or below the minimum. In total that is about 250 ms for the pump to start
            // flowing.
            while (currentStepPump.Flow < double.Epsilon && zeroLoop < 5) //wait for flow rates to not be zero
            {
                if (currentStepPump.Flow <= (double)minimumFlowRateValue)
                {
                    AuditLogger.Info($"currentStepPump.Flow: {currentStepPump.Flow}");
                    await Task.Delay(50); //delay just to double check instead of erroring out immediately
                }

                AuditLogger.Info($"currentStepPump.Flow: {currentStepPump.Flow}");

                zeroLoop++;
            }

            // The flow must be strictly greater than the minimum. A flow equal to the minimum
            // fails.
            if (currentStepPump.Flow <= (double)minimumFlowRateValue)
            {
                VerifyCriteriaMet = $"Fail: ({currentStepPump.Flow} ≯ {minimumFlowRateValue})";

                ErrorLogger.Warning($"Pause Execution: Flow rate is below the minimum! ({currentStepPump.Flow} < {minimumFlowRateValue})");
                PauseRecipeCommand.Execute(nameof(ExecuteVerifyMinimumPumpFlowRate)); //pause the recipe since the flow rate is below what was set
                return false; //flow rate failed
            }

            VerifyCriteriaMet = $"Success: ({currentStepPump.Flow} > {minimumFlowRateValue})";

            //check passed
            AuditLogger.Info($"Verify Minimum Flow Rate Step Complete!");

            return true; //successfully executed all functionality

        }

        bool ExecuteVerifyMaximumPumpFlowRate(RecipeStep recipeStep)
        {
            VerifyCriteriaMet = "initializing...";

            IPump currentStepPump = GetCurrentPump(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //check variables
            //get the flow rate value from the slider
            double? maximumFlowRateValue = CurrentStepParameters.FlowRate;

            if (maximumFlowRateValue == null)
            {
                //no flow rate setpoint found!
                ErrorLogger.Warning($"Stopping Execution: Maximum Flow Rate Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecuteVerifyMaximumPumpFlowRate)); //stop the recipe since we can't verify the flow rate
                return false; //maximum flow rate not found
            }
            else if (currentStepPump.Flow >= maximumFlowRateValue)
            {
                VerifyCriteriaMet = $"Fail: ({currentStepPump.Flow} ≮ {maximumFlowRateValue})";

                AuditLogger.Warning($"Pausing Execution: Flow rate is above the maximum! ({currentStepPump.Flow} > {maximumFlowRateValue})");
                PauseRecipeCommand.Execute(nameof(ExecuteVerifyMaximumPumpFlowRate)); //pause the recipe since the flow rate is above the maximum
                return false; //flow rate failed
            }

            VerifyCriteriaMet = $"Success: ({currentStepPump.Flow} < {maximumFlowRateValue})";

            //check passed
            AuditLogger.Notice($"Verify Maximum Flow Rate Step Complete!");

            return true; //successfully executed all functionality
        }

        bool ExecuteSetPumpParameters(RecipeStep recipeStep)
        {
            IPump currentPump = GetCurrentPump(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //failed to find the pump
            else if (currentPump == null)
            {
                StopRecipeCommand.Execute(nameof(ExecuteSetPumpParameters)); //stop the recipe since the pump is null
                return false; //pump not found
            }

            //set the control type for the pump
            if (CurrentStepParameters.PumpControlMode.HasValue)
            {
                // The control mode changes only when the step gives one, otherwise the pump keeps
                // its current mode.
                currentPump.IsPressureControl = CurrentStepParameters.PumpControlMode.Value;
            }

            //get the pressure value from the slider
            var pressure = CurrentStepParameters.Pressure;
            var flowRate = CurrentStepParameters.FlowRate;

            //make sure the created parameters actually contain a value for that setpoint
            if (pressure == null && flowRate == null)
            {
                ErrorLogger.Warning($"Stopping Execution: Neither Pressure nor FlowRate Value Found!");
                StopRecipeCommand.Execute(nameof(ExecuteSetPumpParameters)); //stop the recipe since we can't set the pressure
                return false;
            }

            if (pressure != null)
            {
                //set the pump setpoint to the created setpoint from the parameters
                currentPump.PressureSetPoint = (double)pressure;
                AuditLogger.Notice($"Set Pump Pressure to: {currentPump.PressureSetPoint}");
            }

            if (flowRate != null)
            {
                //set the pump setpoint to the created setpoint from the parameters
                currentPump.FlowSetPoint = (double)flowRate;
            }

            //MAKE SURE THE PUMP IS ON!
            if (currentPump.Stopped)
            {
                currentPump.Pump();
            }

            AuditLogger.Notice($"Set Pump Parameters Step Complete!");

            return true; //successfully executed all functionality

        }

        public IPump GetCurrentPump(RecipeStep recipeStep)
        {
            // Only a connected device that is an IPump counts. Anything else stops the recipe and
            // returns null.
            if (recipeStep.ConnectedDevice is IPump currentPump)
            {
                AuditLogger.Notice($"Current Pump: {currentPump.Nickname}");
                return currentPump;
            }

            ErrorLogger.Warning($"No pump found!");
            StopRecipeCommand.Execute(nameof(GetCurrentPump)); //stop the recipe since the pump is null
            return null;
        }

        public void ResumeAllPausedPumps()
        {
            // Only pumps still stopped are restarted. The list is cleared afterwards, so each
            // pause is resumed once.
            foreach (IPump currentPump in PausedPumpList)
            {
                if (currentPump.Stopped)
                {
                    currentPump.Pump();
                    AuditLogger.Notice($"Resuming Pump {currentPump.Nickname} after Resume Recipe!");
                }
            }

            PausedPumpList.Clear();
        }

        public void StopAllRecipePumps()
        {
            foreach (RecipePhase phase in SelectedRecipe.RecipePhase)
            {
                foreach (RecipeStep step in phase.RecipeStep)
                {
                    // Pumps are collected from every step in the recipe. A pump shared by several
                    // steps is stopped and added once, because it reports Stopped after the first
                    // hit.
                    if (step.ConnectedDevice is IPump currentPump && !currentPump.Stopped)
                    {
                        currentPump.Stop();
                        AuditLogger.Notice($"Stopping Pump {currentPump.Nickname} for Pause Recipe!");
                        PausedPumpList.Add(currentPump);
                    }
                }
            }
        }

        async Task<bool> ExecuteStopPumpAsync(RecipeStep recipeStep)
        {
            IPump currentStepPump = GetCurrentPump(recipeStep);

            if (currentStepPump == null)
            {
                ErrorLogger.Warning($"Got no pump to stop?");
                return false;
            }

            AuditLogger.Notice($"ExecuteStopPump: STOP PUMP!");
            currentStepPump.Stop();


            // The stop command is re-sent every 100 ms until the pump reports stopped. The count
            // starts at 2 because one Stop was already sent above.
            for (int i = 2; !currentStepPump.Stopped; i++)
            {
                await Task.Delay(100);
                AuditLogger.Notice($"ExecuteStopPump x{i}: STOP PUMP!");
                currentStepPump.Stop();
            }

            AuditLogger.Notice($"Stop Pump Step Complete!");
            return true;
        }

        bool ExecutePumpRamp(RecipeStep recipeStep)
        {
            IPump currentStepPump = GetCurrentPump(recipeStep);

            //an ideal starting pressure should always be set before beginning the ramp, but this is here if there is a need to change it
            if (CurrentStepParameters.StartingPressure.HasValue)
            {
                // The starting pressure is written before the required ramp values are checked, so
                // it stays set even if the step then fails.
                currentStepPump.PressureSetPoint = (double)CurrentStepParameters.StartingPressure;
            }

            //ramp rate required to run ramp
            if (CurrentStepParameters.PressureRampRate == null)
            {
                ErrorLogger.Warning($"Stopping Execution: Pressure Ramp Rate Not Found!", null, "RECIPE");
                StopRecipeCommand.Execute(nameof(ExecutePumpRamp)); 
                return false;
            }

            if (CurrentStepParameters.FinalPressure == null)
            {
                ErrorLogger.Warning($"Stopping Execution: Final Pressure Not Found!", null, "RECIPE");
                StopRecipeCommand.Execute(nameof(ExecutePumpRamp)); 
                return false;
            }

            currentStepPump.FinalPressureSetPoint = (double)CurrentStepParameters.FinalPressure;
            currentStepPump.PressureSPRampRate = (double)CurrentStepParameters.PressureRampRate;
            // The final setpoint and rate are set before ramp control is enabled, so the ramp
            // never starts with old targets.
            currentStepPump.RampControl = true;

            //Turns the pump on to start ramping
            currentStepPump.Pump();

            return true;
        }
        #endregion

        #region Temperature Controller Steps

        async Task<bool> ExecuteTemperatureControllerStepAsync(RecipeStep recipeStep)
        {
            if (IsStopExecution)
                return false; //if something called for a stop, exit this function

            int stepTypeId = recipeStep.RecipeStepTypeId;

            AuditLogger.Trace($"Executing Temperature Controller Step switch: StepTypeId {stepTypeId}");

            bool stepSuccess;

            switch (stepTypeId)
            {
                //----- Temperature Controller Adjustment Case -----
                case 49:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Temperature Adjustment: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteTemperatureAdjustment(recipeStep);

                    break;

                //----- Temperature Controller Parameters Case -----
                case 50:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Set Temperature Controller Parameters: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteSetTemperatureControllerParameters(recipeStep);

                    break;

                //----- Stop Temperature Controller Case -----
                case 51:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Stop Temperature Controller: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteStopTemperatureController(recipeStep);

                    break;

                //----- Verify Temperature Minimum Case -----
                case 52:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Verify Minimum Temperature: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteVerifyMinimumTemperature(recipeStep);

                    break;

                //----- Verify Temperature Maximum Case -----
                case 53:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Verify Maximum Temperature: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteVerifyMaximumTemperatureController(recipeStep);

                    break;
                //----- Temperature Ramp Case
                case 63:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Temperature Ramp: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = ExecuteTemperatureRamp(recipeStep);

                    break;

                //----- Temperature Wait Case -----
                case 70:

                    AuditLogger.Trace($"Executing Temperature Controller Step: Wait for Temp: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    stepSuccess = await ExecuteWaitForTemperatureAsync(recipeStep);

                    break;

                //----- Step Type Not Found -----
                default:

                    AuditLogger.Trace($"Temperature Controller Step Type Not Found!: Step Id {recipeStep.RecipeStepId} ({recipeStep.Name})");

                    ExecuteStepTypeNotFound(recipeStep, nameof(ExecuteTemperatureControllerStepAsync));

                    return false;

            }
            // This works the same way as the pump dispatcher, except that no exception handling
            // wraps the switch here.
            if (!stepSuccess)
            {
                //pause execution
                ErrorLogger.Error($"A Temperature Controller Step Failed! Pause Execution!!! @ExecuteTemperatureControllerStep");
                PauseRecipeCommand.Execute(nameof(ExecuteTemperatureControllerStepAsync));
            }

            //Pause
            await PauseIfPausedAsync(recipeStep, nameof(ExecuteTemperatureControllerStepAsync));

            return stepSuccess;
        }

        ITemperatureController GetCurrentStepTemperatureController(RecipeStep recipeStep)
        {
            ITemperatureController currentController = GetCurrentTemperatureController(recipeStep);

            // The recipe is stopped when the controller is null. The null is still returned, so
            // callers must check it.
            if (currentController == null)
            {
                StopRecipeCommand.Execute(nameof(GetCurrentStepTemperatureController)); //stop the recipe since the controller is null
            }

            return currentController;
        }

        bool ExecuteVerifyMaximumTemperatureController(RecipeStep recipeStep)
        {
            VerifyCriteriaMet = "initializing...";

            ITemperatureController currentController = GetCurrentTemperatureController(recipeStep);

            //flags
            if (FlagsThrown())
            {
                return ReturnFlagBool();
            }

            //get the temperature value from the slider
            double? maximumTemperature = CurrentStepParameters.Temperature;

            if (maximumTemperature == null)
            {
                //no temperature setpoint found!
                ErrorLogger.Warning($"Stopping Execution: Maximum Temperature Value Not Found!");
                StopRecipeCommand.Execute(nameof(ExecuteVerifyMaximumTemperatureController)); //stop the recipe since we can't verify the temperature
                return false;
            }
            else if (currentController.Temperature >= maximumTemperature)
            {
                VerifyCriteriaMet = $"Fail: ({currentController.Temperature} ≮ {maximumTemperature})";

                AuditLogger.Warning($"Pausing Execution: Temperature is above the maximum! ({currentController.Temperature} > {maximumTemperature})");

                PauseRecipeCommand.Execute(nameof(ExecuteVerifyMaximumTemperatureController));
                return false;
            }

            VerifyCriteriaMet = $"Success: ({currentController.Temperature} < {maximumTemperature})";

            //check passed
            AuditLogger.Notice("Verify Temperature Step Complete!");

            return true; //temperature is below the maximum if it has reached this point. return true to denote success
        }

        #endregion
    }
}
