using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GeneralServices;
using System.Windows.Threading;

namespace CalsaLin
{
	public abstract partial class PumpBase : DeviceBase, IPump
	{
		/// <summary>
		/// Cleared again by StartPumpTask when the user restarts the pump. PumpAndMonitor checks it
		/// after a failed GenerateFlow to leave the loop at once.
		/// </summary>
		public virtual bool IsDisconnected { get; set; } = false;
		public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Pump;

		/// <summary>
		/// Starts as NotConnected. The Status setter rewrites StatusString from the enum
		/// description each time it is set.
		/// </summary>
		private PumpStatus _status = PumpStatus.NotConnected;
		private bool _canOperate;
		private bool _isEditSyringe;
		private string _statusString;

		/// <summary>
		///   AtFlowLimit value that determines whether the desired flow is greater than the pump's max allowable flow.
		/// </summary>
		public bool AtFlowLimit { get; set; } = false;

		/// <summary>
		///   AtPressureLimit value that determines whether the desired pressure is greater than the pump's max allowable pressure.
		/// </summary>
		public bool AtPressureLimit { get; set; } = false;

		/// <summary>
		///   Gets the CancellationTokenSource for a currently running Pump and Monitor task if the pump has been started.
		/// </summary>
		private CancellationTokenSource _cancelPumpingTask;

		/// <summary>
		///   Gets the currently running Pumping Task if the pump has been started
		///   Contains a pump and monitor loop
		///   When Unwrap-ed it becomes a Task that is ther pump and monitor loop.
		/// </summary>
		private Task _pumpingTask;

		/// <summary>
		///   Gets a value indicating whether this instance has pump.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance has pump; otherwise, <c>false</c>.
		/// </value>
		public bool CanOperate
		{
			get => _canOperate;
			private set => SetAndNotify(ref _canOperate, value);
		}

		/// <summary>
		///   Gets a value indicating whether this instance is edit syringe.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is edit syringe; otherwise, <c>false</c>.
		/// </value>
		public bool IsEditSyringe
		{
			get => _isEditSyringe;
			set => SetAndNotify(ref _isEditSyringe, value);
		}
		/// <summary>
		///   the status of the pump
		/// </summary>
		public PumpStatus Status
		{
			get => _status;
			set
			{
				// StatusString is always rebuilt from the new status. A caller that wants a custom
				// string, as the Pumping setter does, must set it after Status.
				SetAndNotify(ref _status, value);
				StatusString = EnumHelper.Description(_status);
			}
		}

		public string StatusString
		{
			get => _statusString;
			set => SetAndNotify(ref _statusString, value);
		}
		private bool _isPressureControl = false;

		public bool IsPressureControl
		{
			get => _isPressureControl;
			set
			{
				// Turning pressure control off also ends any pressure ramp, so a ramp never runs
				// while the pump is in flow mode.
				if (!value)
					RampControl = false;
				SetAndNotify(ref _isPressureControl, value);
			}
		}

		private bool _rampControl = false;

		public bool RampControl { get => _rampControl; set => SetAndNotify(ref _rampControl, value);}

		private bool? _pumping = null;

		/// <summary>
		///   Returns true if the pump is pumping, false if it is not, and null if it stopped on its own
		/// </summary>
		public bool? Pumping
		{
			get => _pumping;
			set
			{
				SetAndNotify(ref _pumping, value);
				// true maps to Pumping with the control mode appended, false maps to Stopped, and
				// null maps to Unknown.
				if (value == true)
				{
					Status = PumpStatus.Pumping;
					StatusString = EnumHelper.Description(Status) + (IsPressureControl ? " with PID" : " no control");
				}
				else if (value == false)
					Status = PumpStatus.Stopped;
				else
					Status = PumpStatus.Unknown;
			}
		}

		/// <summary>
		/// The base pump cannot query hardware and reports null, meaning unknown. Pumps that can
		/// read their state override this.
		/// </summary>
		public virtual bool? IsPumping()
		{
			return null;
		}

		private double _pumpingTime = 0;

		public double PumpingTime
		{
			// Rounded to 12 significant digits so the displayed elapsed seconds carry no
			// floating-point tail.
			get => HALib.RoundToSignificantDigits(_pumpingTime, 12);
			private set => SetAndNotify(ref _pumpingTime, value);
		}

		/// <summary>
		///   whether the pump has been stopped
		/// </summary>
		private bool _stopped = true;

		public bool Stopped
		{
			get => _stopped;
			set => SetAndNotify(ref _stopped, value);
		}

		/// <summary>
		///   the slow pump timer.
		/// </summary>
		private readonly Stopwatch stopWatch = new Stopwatch();

		/// <summary>
		///   public API to the current flow setpoint
		/// </summary>
		private double flowSetPoint = 0;

		private bool manualFlowSetPointChange = false;

		public double FlowSetPoint
		{
			get { return flowSetPoint; }
			set
			{
				// Negative values are limited against the withdraw limit and positive values
				// against the dispense limit. Zero passes through unchanged. Any change is written
				// to the audit log.
				if (value < 0)
				{
					double newVal = HALib.ClosestToZero(value, CalculateFlowLimit(FlowModes.Withdrawing));
					if (newVal != value)
					{
						AuditLogger.Info($"Limited to {newVal} from {value}", "GENERAL");
						value = newVal;
					}
				}
				else if (value > 0)
				{
					double newVal = HALib.ClosestToZero(value, CalculateFlowLimit(FlowModes.Dispensing));
					if (newVal != value)
					{
						AuditLogger.Info($"Limited to {newVal} from {value}", "GENERAL");
						value = newVal;
					}
				}

				// The PID output band is kept symmetric around zero at the magnitude of the
				// setpoint, and each side is also bounded by its mode's flow limit.
				// SetPIDOutputLimits applies the same rule, so keep the two in step.
				if (PID != null)
				{
					PID.OutputMin = HALib.ClosestToZero(-1 * Math.Abs(value), CalculateFlowLimit(FlowModes.Withdrawing));
					PID.OutputMax = HALib.ClosestToZero(Math.Abs(value), CalculateFlowLimit(FlowModes.Dispensing));
				}

				// Forces the pump loop to send the setpoint even when the measured flow is already
				// within tolerance. Only a failed GenerateFlow clears this flag.
				manualFlowSetPointChange = true;
				SetAndNotify(ref flowSetPoint, value);
				OnPropertyChanged("DisplayFlowSetPoint");
			}
		}

		/// <summary>
		///   the setpoint tolerance for Flow Mode, for when we check to see if the pump has reached its target
		/// </summary>
		private double flowSetPointTolerance = 1.7e-7;

		public double FlowSetPointTolerance
		{
			get => flowSetPointTolerance;
			set
			{
				// A negative tolerance would make every flow look out of tolerance, so it is
				// replaced by the default 1.7e-7.
				if (value < 0)
				{
					AuditLogger.Warning("FlowSetPointTolerance cannot be negative! Setting to 0.00000017 mL/s", "GENERAL");
					value = 1.7E-7;
				}

				SetAndNotify(ref flowSetPointTolerance, value);
			}
		}

		/// <summary>
		///   Calculates the flow limit.
		/// </summary>
		public double CalculateFlowLimit(FlowModes calcmode = FlowModes.Stopped)
		{
			// Stopped here means "use the pump's current FlowMode".
			if (calcmode == FlowModes.Stopped)
				calcmode = FlowMode;

			// A NaN pump limit falls through to the system limit. A SystemMaxFlow of 0 means no
			// system limit. For example, SystemMaxFlow 2 with PumpMaxDispenseFlow 1.5 gives 1.5.
			if (calcmode == FlowModes.Dispensing && !double.IsNaN(PumpMaxDispenseFlow))
			{
				if (SystemMaxFlow != 0)
					return Math.Min(SystemMaxFlow, PumpMaxDispenseFlow);
				else
					return PumpMaxDispenseFlow;
			}
			else if (calcmode == FlowModes.Withdrawing && !double.IsNaN(PumpMaxAspirateFlow))
			{
				// PumpMaxAspirateFlow is kept at or below zero, so the system limit is applied
				// negated.
				if (SystemMaxFlow != 0)
					return Math.Max(-SystemMaxFlow, PumpMaxAspirateFlow);
				else
					return PumpMaxAspirateFlow;
			}

			if (SystemMaxFlow != 0)
				return SystemMaxFlow;

			// Last resort when neither a pump limit nor a system limit applies.
			AuditLogger.Warning("WARNING! SYSTEM MAX FLOW IS NOT SET! LIMITED TO 1 mL/s", "GENERAL");
			return 1;
		}

		/// <summary>
		///   Calculates the pressure limit.
		/// </summary>
		/// <returns></returns>
		public double CalculatePressureLimit()
		{
			// Starts from the system maximum and tightens with each limit that is set. A syringe
			// rating or stall pressure of 0 counts as unset. A NaN system maximum makes the result
			// NaN, which triggers the fixed fallback below. Requires a non-null CurrentSyringe.
			// For example, system 38500, syringe 20000 and stall 30000 give 20000.
			double sys_lim = SystemMaxPressure;
			if (CurrentSyringe.PressureRating != 0)
				sys_lim = Math.Min(sys_lim, CurrentSyringe.PressureRating);
			if (PumpStallPressure != 0)
				sys_lim = Math.Min(sys_lim, PumpStallPressure);
			if (!double.IsNaN(LocalMaxPressureStpt))
				sys_lim = Math.Min(sys_lim, LocalMaxPressureStpt);
			if (!double.IsNaN(SystemMaxPressure))
				sys_lim = Math.Min(sys_lim, SystemMaxPressure);

			if (double.IsNaN(sys_lim))
			{
				AuditLogger.Warning("Pressure Limit Not Set! Limiting to 90000 kPA / 13000 PSI (Cetoni limit)", "GENERAL");
				return 90000;
			}

			return sys_lim;
		}

		/// <summary>
		/// Does nothing while a loop is still running, so repeated Pump or Fill calls never start a
		/// second loop.
		/// </summary>
		protected void StartPumpTask()
		{
			if (_pumpingTask != null && !_pumpingTask.IsCompleted)
			{
				AuditLogger.Notice("We're already running Pump&Monitor for " + Nickname + "!", "GENERAL");
				// already pumping, nothing to do
				return;
			}
			if (IsDisconnected)
			{
				AuditLogger.Notice("Resetting disconnect flag for " + Nickname + " - user attempting to restart pump", "GENERAL");
				IsDisconnected = false;
			}

			// The new token source is installed before the task starts, so the task gets a fresh
			// token. The previous source is disposed.
			var source = Interlocked.Exchange(ref _cancelPumpingTask, new CancellationTokenSource());
			source?.Dispose();

			// StartNew with an async delegate yields Task<Task>. Unwrap makes _pumpingTask
			// complete when the loop ends rather than at its first await. LongRunning only covers
			// the part before the first await.
			var t = Task.Factory.StartNew(PumpAndMonitor, _cancelPumpingTask.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
			_pumpingTask = t.Unwrap();
		}

		private int pumploop = 0;

		public int PumpLoop
		{
			get => pumploop;
			set
			{ }
		}

		private int communicationRetry = 0;

		private double lastPressureSP = 0, lastPressureSPTime = 0;
		public double PressureSPRampRate { get; set; } = 0;

		public bool COMBUSY = false;

		public virtual bool Connected { get; set; } = false;

		/// <summary>
		///   Pump ands the monitor.
		/// </summary>
		protected async Task PumpAndMonitor()
		{
			// Applies to the thread that runs the start of the method. After the first await the
			// loop may continue on pool threads.
			System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
			if (!Connected)
			{
				AuditLogger.Notice("Pump Not Connected!", "GENERAL");
				return;
			}

			// When the port is busy, the first stats update is skipped. The loop updates stats
			// once the port is free.
			if (!COMBUSY) //skip first stats update if waiting to generate flow
				UpdateStats();

			stopWatch.Restart();
			PumpingTime = 0;

			if (pressureSensor != null)
			{
				// there is a live pressure sensor initially, presumably
				pressureSensor.DeviceFailure = false;
			}

			// Clears the PID state so a previous run's history does not carry into this one.
			PID?.ResetPID();

			await Task.Delay(50);
			// Resets the ramp state so DoPressureRamp reseeds from the current setpoint.
			lastPressureSP = 0;
			lastPressureSPTime = 0;

			var setflow = 0.0;
			int reportedPumpSeconds = 0; 
			
			int idlecount = 0, stoprequest = 0;
			// The loop exits only after Stopped has been seen on 5 consecutive completed
			// iterations. A brief Stop/Pump toggle therefore does not end the task.
			int doubleCheckLeaving = 5;
			while (!Stopped && doubleCheckLeaving > 0)
			{
				pumploop++;
				Profiler.LoopProfiler();
				if (COMBUSY)
				{
					// While the port is busy, the loop polls at a quarter of the loop wait and
					// logs every 16th pass. doubleCheckLeaving is not decremented here, so the
					// loop cannot exit while busy.
					await Task.Delay(PumpLoopWait / 4);
					if (pumploop % 16 == 0)
					{
						AuditLogger.Notice("COM BUSY for " + Nickname, "GENERAL");
					}
				}
				else
				{
					UpdateStats();

					// The target is reached once the remaining volume has crossed zero relative to
					// the sign of SetVolume. For example, SetVolume 5 with remaining -0.01 gives
					// -0.01 ≤ 0, so the pump stops. SetVolume -5 with remaining 0.2 gives -0.2 ≤
					// 0, so it also stops.
					if (SetVolume != null && SetVolumeRemaining != null && SetVolumeRemaining * HALib.Sign(SetVolume.Value) <= 0)
					{
						CurrentSyringe.TargetDispenseCompleted = true;
						Stop();
					}

					await Task.Delay(PumpLoopWait / 2);
					if (IsPressureControl && !UseInternalPID)
					{
						// A sensor with no update for more than 1 s counts as failed, and the
						// commanded flow is forced to 0. The logged error clears itself once its
						// predicate sees fresh readings again.
						if (lastPressureUpdateTime + 1 < HALib.UnixTime())
						{
							setflow = 0;
							Status = PumpStatus.FailedPressureSensor;
							AuditLogger.Warning("!!! PRESSURE SENSOR NOT UPDATING! Pressure sensor went away, setting flow to Zero: " + Nickname, "GENERAL");
							var truncNickname = Nickname == null || Nickname.Length <= 10 ? Nickname : Nickname.Substring(0, 10);
							SystemLogger.Instance.AddNewRecipeRunningErrorLog("Pump(" + truncNickname + ")", "Pressure needs to be connected", () => pressureSensor?.DeviceFailure == false && lastPressureUpdateTime + 1 > HALib.UnixTime());

							pressureSensor.DeviceFailure = true;
						}
						else
						{
							// Recovery needs a reading newer than 1 s while the failure flag is
							// set.
							if (pressureSensor.DeviceFailure && lastPressureUpdateTime + 1 > HALib.UnixTime())
							{
								pressureSensor.DeviceFailure = false;
								AuditLogger.Notice("Pressure Sensor is back: " + Nickname, "GENERAL");
								Status = PumpStatus.Resuming;
							}

							DoPressureRamp();

							// The PID is fed the latest pressure, the possibly ramped setpoint,
							// and the moving average from MakeAveragePressureArray.
							setflow = PID.ControlVariable(Pressure, PressureSetPoint, HistoryPoints_Average());
							PIDFlow = setflow;
						}
					}
					else if (!Stopped && (!UseInternalPID || !IsPressureControl))
					{
						// Stops a pump that reports Idle while a nonzero flow is still commanded
						// and the measured flow disagrees. The pump must first have been Idle for
						// more than 20 passes, and the stop comes on the 6th such pass. idlecount
						// does not grow inside this branch, so it stays above 20 until the mode
						// changes.
						if (FlowMode == FlowModes.Idle && pumploop > 1 && idlecount > 20 && HALib.RoundTowardsZero(setflow, 8) != 0 && !HALib.SameWithinSignificance(Flow, setflow, 4))
						{
							if (++stoprequest > 5)
							{
								//if we're done dispensing, stop
								AuditLogger.Notice($"!!! Stopping! Pump has gone Idle: {Nickname}. Flow: {Flow}, setflow: {setflow}, FlowMode: {FlowMode}", "GENERAL");
								Stop();
							}
						}
						else if (FlowMode == FlowModes.Idle)
						{
							idlecount++;
						}
						else if (FlowMode != FlowModes.Idle)
						{
							idlecount = 0;
							stoprequest = 0;
						}

						// In flow mode the setpoint is sent unchanged.
						setflow = FlowSetPoint;
					}

					if (UseInternalPID && IsPressureControl)
					{
						//rely upon the internal pid controller built into the pump
						SetPressureWithInternalPID(PressureSetPoint);
					}
					else if (!Stopped)
					{
						// A command is sent only after a manual change or when the flow is outside
						// tolerance. It is then sent every second pass, or on every pass when the
						// flow is more than 5% off, which limits traffic to the pump.
						if (manualFlowSetPointChange || !HALib.SameWithinTolerance(Flow, setflow, FlowSetPointTolerance))
						{
							if (pumploop % 2 == 0 || !HALib.SameWithinPercent(Flow, setflow, 5))
							{
								bool generateFlowResult = GenerateFlow(setflow);
								// communicationRetry is a field, so failed attempts count across
								// runs until a success resets it. After more than 10 failures the
								// pump is stopped, and after more than 15 the loop is abandoned.
								if (!generateFlowResult)
								{
									manualFlowSetPointChange = false;
									if (IsDisconnected) {
										// should already be shut down, just return
										AuditLogger.Warning($"Pump {Nickname} has been physically disconnected, exiting PumpAndMonitor loop", "PUMP");
										return;
									} else if (communicationRetry > 10) {
										AuditLogger.Notice($"Generate flow returned false!? STOP the Pump & Monitor Task for {Nickname}", "PUMP");
										UpdateStats();
										Stop();
									}
									if (communicationRetry > 15) {
										AuditLogger.Warning($"HARD RETURN FROM the Pump & Monitor Task for {Nickname}, STOP DIDN'T WORK!!", "PUMP");
										return;
									}
									communicationRetry++;
									AuditLogger.Notice($"Generate flow returned false! Try again, try # {communicationRetry}", "PUMP");
								}
								else
								{
									communicationRetry = 0;
								}
							}
						}
					}
					// This is the second half of the loop wait; together with PumpLoopWait / 2
					// above it sums to PumpLoopWait. For example, 250 gives 125 + 125 and 251
					// gives 125 + 126.
					var waitSeconds = (PumpLoopWait - PumpLoopWait / 2);
					// The cast applies to ElapsedMilliseconds before the division. Progress is
					// logged once per whole minute. Second 0 is never logged because
					// reportedPumpSeconds starts at 0.
					int pumpSeconds = (int) stopWatch.ElapsedMilliseconds / 1000;
					if (pumpSeconds % 60 == 0 && reportedPumpSeconds != pumpSeconds)
					{
						AuditLogger.Info($"Pump {Nickname} pumping for {pumpSeconds} seconds", "GENERAL");
						reportedPumpSeconds = pumpSeconds;
					}
						

					await Task.Delay(waitSeconds);
					// leave the loop only after seeing the pump stopped several times in a row
					if (Stopped)
					{
						doubleCheckLeaving--;
					}
					else
					{
						doubleCheckLeaving = 5;
					}
				}
			}

			// Reached either after five stopped passes or through the while condition.
			if (!Stopped)
				AuditLogger.Info("We Left the Loop? " + Nickname, "GENERAL");
			else
				AuditLogger.Info("Stopped, leaving Pump & Monitor Task for " + Nickname, "GENERAL");

			Profiler.StopProfiler();
			stopWatch.Stop();
			UpdateStats();
			// Takes two final stats readings 251 ms apart after the loop ends.
			await Task.Delay(251);
			UpdateStats();
		}

		/// <summary>
		/// Moves PressureSetPoint toward FinalPressureSetPoint at PressureSPRampRate per second and
		/// never goes past it. The sign of the rate picks the direction, and reaching the target
		/// ends the ramp. The first call after a reset only seeds the state. For example, a rate of
		/// 10, 0.5 s elapsed and a last value of 100 give 105.
		/// </summary>
		private void DoPressureRamp()
		{
			if (!RampControl)
			{
				lastPressureSP = 0;
				lastPressureSPTime = 0;
			}
			else if (lastPressureSPTime == 0)
			{
				lastPressureSP = PressureSetPoint;
				lastPressureSPTime = HALib.UnixTime();
			}
			else
			{
				var prevTime = lastPressureSPTime;
				lastPressureSPTime = HALib.UnixTime();
				if (PressureSPRampRate >= 0)
				{
					PressureSetPoint = Math.Min(FinalPressureSetPoint, (lastPressureSP = Math.Min(FinalPressureSetPoint, lastPressureSP + (lastPressureSPTime - prevTime) * PressureSPRampRate)));
				}
				else
				{
					PressureSetPoint = Math.Max(FinalPressureSetPoint, (lastPressureSP = Math.Max(FinalPressureSetPoint, lastPressureSP + (lastPressureSPTime - prevTime) * PressureSPRampRate)));
				}
				if (PressureSetPoint == FinalPressureSetPoint)
				{
					RampControl = false;
				}
			}
		}

		public string ControlGroup
		{
			get => $"ControlMode{DeviceId}";
		}

		#region commands

		private ICommand _pump;

		/// <summary>
		///   Gets the pump command.
		/// </summary>
		/// <value>
		///   The pump command.
		/// </value>
		[Loggable(Message = "PumpBase : Command pump to operate", Severity = LoggingSeverity.Info)]
		public ICommand PumpCommand => _pump ??= new RelayCommand(param => Pump(),param => CanOperate, "PumpCommand");

		private ICommand _stop;

		/// <summary>
		///   Gets the stop command.
		/// </summary>
		/// <value>
		///   The stop command.
		/// </value>
		[Loggable(Message = "PumpBase : Command pump to stop", Severity = LoggingSeverity.Info)]
		public ICommand StopCommand => _stop ??= new RelayCommand(param => Stop(), "StopCommand");

		private ICommand _fill;

		/// <summary>
		///   Gets the fill command.
		/// </summary>
		/// <value>
		///   The fill command.
		/// </value>
		[Loggable(Message = "PumpBase : Command pump to fill", Severity = LoggingSeverity.Info)]
		public ICommand FillCommand => _fill ??= new RelayCommand(param => Fill(), param => CanOperate, "FillCommand");

		private ICommand _referenceMove;

		[Loggable(Message = "PumpBase : Reference Move Pump", Severity = LoggingSeverity.Info)]
		public ICommand ReferenceMoveCommand => _referenceMove ??= new RelayCommand(param => ExecuteReferenceMove(),param => CanOperate, "ReferenceMoveCommand");

		private ICommand _removePressureSensor;

		/// <summary>
		///   Command for remove pressure sensor button.
		/// </summary>
		[Loggable(Message = "PumpBase : Remove pressure sensor from pump", Severity = LoggingSeverity.Info)]
		public ICommand RemovePressureSensorCommand => _removePressureSensor ??= new RelayCommand(param => RemovePressureSensor(),"RemovePressureSensorCommand");

		private ICommand _removeSyringe;

		/// <summary>
		///   Command for remove syringe button.
		/// </summary>
		[Loggable(Message = "PumpBase : Remove syringe from pump", Severity = LoggingSeverity.Info)]
		public ICommand RemoveSyringeCommand => _removeSyringe ??= new RelayCommand(param => RemoveSyringe(), param => CurrentSyringe != null, "RemoveSyringeCommand");

		private ICommand _toggleEditSyringe;

		/// <summary>
		///   Command for toggling if the syringe is able to be edited.
		/// </summary>
		[Loggable(Message = "PumpBase : Toggle boolean for editing syringe", Severity = LoggingSeverity.Info)]
		public ICommand ToggleEditSyringeCommand => _toggleEditSyringe ??= new RelayCommand(param => ToggleEditSyringe(), "ToggleEditSyringeCommand");

		private ICommand _manualSetSyringeVolume;

		/// <summary>
		///   Manually set the syringe volume.
		///   Doesn't require pressing of the Wash button.
		/// </summary>
		[Loggable(Message = "PumpBase : Manually set pump's syringe volume", Severity = LoggingSeverity.Info)]
		public ICommand ManualSetSyringeVolumeCommand => _manualSetSyringeVolume ??= new RelayCommand(param => ManualSetSyringeVolume(), "ManualSetSyringeVolumeCommand");

		#endregion commands

		public double FinalPressureSetPoint
		{
			get
			{
				return _finalPressureSetPoint;
			}
			set
			{
				// Values above SystemMaxPressure are replaced by SystemMaxPressure. The log shows
				// the requested value.
				if (value > SystemMaxPressure)
				{
					AuditLogger.Info($"Limited FinalPressureSetPoint to {value}", "GENERAL");
					_finalPressureSetPoint = SystemMaxPressure;
				}
				else
				{
					_finalPressureSetPoint = value;
				}
				OnPropertyChanged("DisplayFinalPressureSetPoint");
			}
		}
		double _finalPressureSetPoint = 0;

		#region methods
		/// <summary>
		/// The pump stops before the sensor is cleared. The PressureSensor setter then turns off
		/// pressure control and drops the PID.
		/// </summary>
		private void RemovePressureSensor()
		{
			if (IsPressureControl)
			{
				//if pressure sensor is removed, then stop and then disable pressure control
				Stop();
			}

			PressureSensor = null;
		}

		/// <summary>
		/// The base class only blocks operation. Assigning a non-null CurrentSyringe sets
		/// CanOperate again.
		/// </summary>
		internal virtual void RemoveSyringe()
		{
			CanOperate = false;
		}

		/// <summary>
		///   Toggles if the syringe is able to be edited.
		/// </summary>
		public virtual void ToggleEditSyringe()
		{
			IsEditSyringe = !IsEditSyringe;
		}

		#endregion methods

		#region IDisposeable

		private bool disposed = false;

		/// <summary>
		/// Unsubscribes the Units event added in the constructor so that event no longer references
		/// this pump. References are released only when disposing is true, after a running pump
		/// loop has been stopped and has ended, so it no longer drives the pump or reads them.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					Stopped = true;
					if (_pumpingTask != null) Task.WaitAny(_pumpingTask);
					EventHelper.RemoveAllEventHandlers(this);
					pressureSensor = null;
					PID = null;
					currentSyringe = null;
					_cancelPumpingTask?.Dispose();
					Units.BaseUnitsChanged -= Units_BaseUnitsChanged;
					base.Dispose(true);
				}

				disposed = true;
			}
		}
		#endregion IDisposeable

		private int _selectedPumpView = 0;

		/// <summary>
		///   Control for what view is currently being displayed for the cube controller.
		/// </summary>
		/// <remarks>
		///   0 - Default
		///   1 - Available Syringes
		///   2 - Add Syringe
		///   3 - Expanded
		/// </remarks>
		public int SelectedPumpView
		{
			get => _selectedPumpView;
			set => SetAndNotify(ref _selectedPumpView, value);
		}

		#region Units
		private double systemMaxFlow = 0;
		private double systemMaxPressure = 38500;

		public double SystemMaxFlow
		{
			get => systemMaxFlow;
			set
			{
				// Stored as a magnitude, where 0 means no system limit. A nonzero value also caps
				// the setpoint and both pump limits. For example, SystemMaxFlow 2 with
				// FlowSetPoint -3 gives -2. FlowSetPoint 1 and -1 stay as they are.
				value = Math.Abs(value);
				SetAndNotify(ref systemMaxFlow, value);
				if (value != 0)
				{
					FlowSetPoint = Math.Min(Math.Abs(FlowSetPoint), value) * HALib.Sign(FlowSetPoint);
					if (double.IsNaN(PumpMaxDispenseFlow))
						PumpMaxDispenseFlow = value;
					else
						PumpMaxDispenseFlow = Math.Min(value, PumpMaxDispenseFlow);
					// The aspirate limit is passed as a positive magnitude, and its setter stores
					// it negated. For example, aspirate -3 with value 2 gives Min(2, 3) = 2,
					// stored as -2.
					PumpMaxAspirateFlow = Math.Min(value, -1 * PumpMaxAspirateFlow);
				}
			}
		}

		public double SystemMaxPressure
		{
			get => systemMaxPressure;
			set
			{
				SetAndNotify(ref systemMaxPressure, value);
				// Lowering the system maximum pulls the pressure setpoint down with it. A
				// nonpositive value leaves the setpoint unchanged.
				PressureSetPoint = value > 0 ? Math.Min(PressureSetPoint, value) : PressureSetPoint;
			}
		}

		public virtual bool HasReferenceMove => false;

		public double PumpMinVelocity { get; set; }
		public double PumpMaxForce
		{ get; set; }

		/// <summary>
		///   Pressure at which the Pump will stall (pressure that can be supported by the pump's max motor force &
		///   mechanical strength)
		///   Given in kPa
		/// </summary>
		public double PumpStallPressure
		{
			get
			{
				// Force divided by area, with Area scaled by 1e-6 and the result by 1e-3. For
				// example, PumpMaxForce 1000 and Area 100 give 1000 / 1e-4 / 1000 = 10000. A zero
				// area yields infinity, which CalculatePressureLimit then ignores through
				// Math.Min.
				return PumpMaxForce / (CurrentSyringe.Area / 1000000) / 1000;
			}
		}

		/// <summary>
		///   Generate Flow
		/// </summary>
		/// <returns></returns>
		public virtual bool GenerateFlow(double setflow)
		{
			// A false return makes the pump loop count a communication failure, so derived pumps
			// must return true when the command succeeds.
			return false;
		}

		/// <summary>
		///   Pumps this instance.
		/// </summary>
		public virtual void Pump()
		{
			AuditLogger.Notice(Nickname + " Pump!", "GENERAL");
			// Restarts a target that was already reached, so pressing Pump again repeats the same
			// volume.
			if (SetVolumeRemaining != null && SetVolume != null && SetVolumeRemaining * HALib.Sign(SetVolume.Value) <= 0)
				SetVolumeRemaining = SetVolume;

			// Must be cleared before StartPumpTask, or the new loop exits immediately.
			Stopped = false;
			DisplayVolumeDispensed = 0;
			// Starting and ending volumes are captured only when no target is in progress. Pumping
			// again mid-target resumes it.
			if (CurrentSyringe.TargetDispenseCompleted)
			{
				// Setup syringe for the target dispense
				CurrentSyringe.TargetDispenseStartingVolume = (double)CurrentSyringe.DisplayVolume;
				CurrentSyringe.TargetDispenseEndingVolume = (double)CurrentSyringe.DisplayVolume - DisplaySetVolume;
				CurrentSyringe.TargetDispenseCompleted = false;
			}

			StartPumpTask();
		}

		/// <summary>
		///   Stops this instance.
		/// </summary>
		public virtual void Stop()
		{
			AuditLogger.Notice(Nickname + " Stop!", "GENERAL");
			// The loop sees this flag and exits after its five-pass check.
			Stopped = true;
			//Stopped is used for the parallel queues in recipe generation
			//it should also stop the pump operation task
			FlowMode = FlowModes.Stopped;
			UpdateStats();
		}

		/// <summary>
		///   Fills this instance.
		/// </summary>
		public virtual void Fill()
		{
			AuditLogger.Notice(Nickname + " Fill!", "GENERAL");
			// Fill always runs in flow mode at the aspirate limit. FlowSetPoint clamps that value
			// again.
			IsPressureControl = false;
			Stopped = false;
			FlowMode = FlowModes.Withdrawing;
			FlowSetPoint = PumpMaxAspirateFlow;

			StartPumpTask();
		}

		/// <summary>
		///   refMoves this instance.
		/// </summary>
		public virtual bool ExecuteReferenceMove()
		{
			AuditLogger.Notice(Nickname + " does not support Reference Moves!", "GENERAL");
			return false;
		}
		
		/// <summary>
		///   Disconnects the pump from its hardware for safe shutdown
		/// </summary>
		/// <returns>
		///   <c>true</c> if the pump was disconnected successfully; otherwise, <c>false</c>.
		/// </returns>
		public virtual bool Disconnect()
		{
			return true;
		}

		private double lastVolDispensed = 0;
		private double lastProfilerUpdate = HALib.UnixTimeMilliseconds();
		private double updateTime = 3000; // ms

		/// <summary>
		///   Updates the stats.
		/// </summary>
		protected virtual bool UpdateStats()
		{
			// Only the volume change since the previous call is subtracted, so calling this twice
			// in a row is harmless. A null SetVolumeRemaining stays null. NewVolume is clamped to
			// [0, MaxVolume].
			PumpingTime = stopWatch.Elapsed.TotalSeconds;

			var addedVolume = VolumeDispensed - lastVolDispensed;

			lastVolDispensed = VolumeDispensed;
			SetVolumeRemaining -= addedVolume;
			NewVolume -= addedVolume;

			// Marks the pump as still pumping when the PID has commanded zero flow in pressure
			// control and the pump has not been stopped.
			if (IsPressureControl && PIDFlow == 0 && !Stopped)
			{
				Pumping = true; //this will determine if the pump stopped due to pressure or due to pressure finisheing up
			}

			var t = HALib.UnixTimeMilliseconds();
			if (t - lastProfilerUpdate > updateTime)
			{
				Profiler.UpdateStats();
				lastProfilerUpdate = HALib.UnixTimeMilliseconds();
				// Blocks the calling thread until the UI thread runs the notifications, and needs
				// Application.Current to exist.
				Application.Current.Dispatcher.Invoke(() =>
				{
					OnPropertyChanged("ProfilerLoopAverage");
					OnPropertyChanged("ProfilerLoopStdDev");
				});
			}

			return true;
		}

		/// <summary>
		///   Updates the display values including hasvolume.
		/// </summary>
		private void UpdateDisplayValues()
		{
			OnPropertyChanged(nameof(HasDispenseTarget));
			OnPropertyChanged("NewDisplayVolume");
			OnPropertyChanged("DisplaySetVolumeRemaining");
			OnPropertyChanged("DisplayVolumeDispensed");
			OnPropertyChanged(nameof(DisplaySetpoint));
			OnPropertyChanged(nameof(DisplayTolerancePositive));
			OnPropertyChanged(nameof(DisplayToleranceNegative));
		}

		/// <summary>
		///   Event Handler that is called when the pump's sKyringe is changed.(Syringe CHange)
		/// </summary>
		/// <param name="sender">The sender. Expected to be our Syringe. </param>
		/// <param name="e">Arguments of the event.</param>
		public void SyringeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			OnPropertyChanged("CurrentSyringe");
			if (SyringeSaveableNames.Contains(e.PropertyName))
				OnPropertyChanged(e.PropertyName);

			// If the stroke has changed, we need the syringe pump to update itself with this new information.
			// Similarly, if the diameter has changed, the syringe pump needs these updated parameters.

			if (e.PropertyName == "PistonStroke" || e.PropertyName == "InnerDiameter")
			{
				UpdateSyringe();
			}
		}

		/// <summary>
		///   Updates the syringe.
		/// </summary>
		public virtual void UpdateSyringe()
		{
			// THis does nothing, and is for polyscience pump
		}

		/// <summary>
		///   Manual Set Syringe Volume.
		///   Doesn't require pressing of the Wash button.
		/// </summary>
		protected virtual void ManualSetSyringeVolume()
		{
			//set the manual setvolume without requiring press of Wash button
			if (NewDisplayVolume != (double)CurrentSyringe.DisplayVolume)
			{
				CurrentSyringe.Volume = NewVolume;
			}
		}

		#endregion methods
	}
}
