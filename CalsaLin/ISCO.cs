/*
 * Drives one head (A to D) of a serial ISCO syringe pump controller through an ISCOPumpWrapper and
 * presents it as a pump device. The constructor builds the wrapper and selects the head by letter.
 * It then retries identification, derives the model and serial, switches the controller to remote
 * with bar and µL/min units, and reads limits and setpoints into the head's cached state. A timer
 * calls UpdateStats only while the pump is stopped. The caller invokes GenerateFlow or
 * SetPressureWithInternalPID repeatedly; each call pushes the timer back and sends mode or
 * setpoint commands only when the cached readings differ from what is requested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using GeneralServices;
using Timer = System.Threading.Timer;

namespace CalsaLin;

public class ISCO : SerialPumpBase, IPump, ILetterDevice
{
	/// <summary>
	/// Port number taken from the COM name, for example "COM7" gives 7. A name without digits makes
	/// int.Parse throw.
	/// </summary>
	private readonly uint newCOM;
	private readonly uint newBaud;
	private readonly uint newUnit;

	private string _letter;
	private ISCOPumpWrapper pumpcontroller;
	private ISCOIndividualPump currentPump;
	private Timer pollingTimer;
	/// <summary>
	/// Static, so it is shared by every ISCO instance. InstantiateISCO resets it to false before
	/// its identification loop.
	/// </summary>
	private static bool identified = false;

	/// <summary>
	/// Counts control calls since a run or refill was last started. It is 0 on the first call and
	/// after each start, which forces a refresh of mode and setpoints then and every 100th
	/// (pressure) or 60th (flow) call.
	/// </summary>
	int loopcount = 0;

	public override string Type { get; protected set; } = "ISCO";

	[ConfigurableProperty()]
	public string Letter => _letter;

	[ConfigurableProperty()]
	public int UnitNumber => (int)newUnit;

	public ISCO(string newCOM, int newBaud, int newUnit, string newLetter)
	{
		this.newCOM = (uint)int.Parse(newCOM.Replace("COM", ""));
		this.newBaud = (uint)newBaud;
		this.newUnit = (uint)newUnit;
		_letter = newLetter;

		ComPort = "COM" + this.newCOM.ToString();
		BaudRate = (int)this.newBaud;
		Nickname = Name = "ISCO Pump";
		BrandName = "ISCO";
		// Set while pollingTimer is still null, so the override's pollingTimer?.Change does
		// nothing here.
		PumpLoopWait = 1000;

		InstantiateISCO();

		// With PumpLoopWait 1000, the first poll comes after 2000 ms and later polls come every
		// 1000 ms.
		pollingTimer = new Timer(_ => PollPumpData(), null, PumpLoopWait * 2, PumpLoopWait);
	}

	public bool IsIsco65()
	{
		return this.pumpcontroller?.model?.Contains("65") ?? false;
	}

	public bool IsIsco260()
	{
		return this.pumpcontroller?.model?.Contains("260") ?? false;
	}

	void InstantiateISCO()
	{
		pumpcontroller = new ISCOPumpWrapper(newUnit, newCOM, newBaud);
		if (pumpcontroller == null)
		{
			GeneralServices.ErrorLogger.Error("Failed to instantiate ISCO!", null, "PUMP", true);
			return;
		}
		// Every command below is addressed to this pump and caches its replies in its state.
		SelectCurrentPump();

		identified = false;

		// Up to 5 tries, sleeping 50, 100, 150 and 200 ms before tries 2 to 5. A null reply or one
		// containing "INCORRECT CHECKSUM" counts as a failure. After the fifth failure it logs and
		// returns with Connected still false.
		int tries = 0;
		while (!identified && tries < 5)
		{
			if (tries != 0)
			{
				System.Threading.Thread.Sleep(50 * tries);
			}

			tries++;

			bool disconnect = false;
			string result = pumpcontroller.Identify();
			if (result == null || result.Contains("INCORRECT CHECKSUM") == true)
			{
				disconnect = true;
			}

			if (disconnect && tries >= 5)
			{
				ErrorLogger.Error("Failed to identify ISCO!", null, "PUMP", true);
				return;
			}
			else if (!disconnect)
			{
				identified = true;
			}
			else
			{
				GeneralServices.ErrorLogger.Error("Failed to identify ISCO! Retrying...", null, "PUMP", true);
			}
		}

		string hi;
		string there;
		hi = null;
		// Appending to null gives "" when the model is null, so the Replace calls below get a
		// string instead of null.
		hi += this.pumpcontroller?.model;
		there = null;
		there += this.pumpcontroller?.series;
		Nickname = Name = "ISCO" + hi;
		// For example "MODEL 260D" becomes "260D", which SetModelParameters then matches.
		Model = hi.Replace("PUMP", "").Replace("MODEL", "").Trim();
		SerialNumber = there.ToString() + " " + Model.ToString();
		SetModelParameters();
		AuditLogger.Info("Identifying ISCO: --> Name: " + Name + ". --> SN: " + SerialNumber, "GENERAL");
		pumpcontroller.GetInfo();
		pumpcontroller.GetMoreInfo();
		// Baseline volume; VolumeDispensed is InitFillLevel minus the current syringe volume.
		InitFillLevel = CurrentSyringe?.Volume ?? 0;

		// Set the units to Bar
		pumpcontroller.SetRemote();
		pumpcontroller.SetUnitsToBar();
		pumpcontroller.SetUnitsToULMIN();

		pumpcontroller.GetLimits();
		pumpcontroller.GetRefillRateLimit();
		pumpcontroller.GetPressureSetPoint();
		pumpcontroller.GetFlowRateSetPoint();

		// Goes through the PumpMaxDispenseFlow setter, which sends the value to the controller and
		// falls back to reading the controller's value if that fails.
		PumpMaxDispenseFlow = currentPump?.max_flow ?? 0;
		Connected = true;
	}

	public override void UpdateSyringe()
	{
		if (!Connected || CurrentSyringe == null)
		{
			return;
		}

		this.CurrentSyringe.IsRemovable = true;
		UpdateStats();
		// Resetting the baseline after the refresh makes VolumeDispensed start again at 0 for this
		// syringe.
		InitFillLevel = CurrentSyringe.Volume;
		UpdateVolumeDispensed();
	}

	void UpdateVolumeDispensed()
	{
		this.VolumeDispensed = InitFillLevel - this.CurrentSyringe.Volume;
	}

	void SetModelParameters()
	{
		AuditLogger.Info("Set parameters for model " + Model, "GENERAL");
		// Table values are divided by 60, for example 260D gives 107/60 ≈ 1.783. A model not
		// listed leaves PumpMaxFlow unchanged.
		switch (Model)
		{
			case "30D":
				PumpMaxFlow = 22.0 / 60.0;
				break;
			case "65D":
				PumpMaxFlow = 25.0 / 60.0;
				break;
			case "65DM":
				PumpMaxFlow = 30 / 60.0;
				break;
			case "100DM":
				PumpMaxFlow = 25.0 / 60.0;
				break;
			case "100DX":
				PumpMaxFlow = 50.0 / 60.0;
				break;
			case "260D":
				PumpMaxFlow = 107.0 / 60.0;
				break;
			case "500D":
				PumpMaxFlow = 204.0 / 60.0;
				break;
			case "500HPx":
				PumpMaxFlow = 408.0 / 60.0;
				break;
			case "1000D":
				PumpMaxFlow = 408.0 / 60.0;
				break;
		}

	}

	public void SetCurrentPump()
	{
		SelectCurrentPump();

		// Names the head's internal sensor after this pump so it can be logged as its own device.
		currentPump.InternalPresssureSensor.SerialNumber = SerialNumber + "_pressure";
		currentPump.InternalPresssureSensor.Nickname = "InternalPressureSensor-" + Nickname;
		HasPressureSensor = true;
		UpdateStats();
	}

	void SelectCurrentPump()
	{
		switch (_letter)
		{
			case "A":
				currentPump = pumpcontroller.pumpA;
				break;
			case "B":
				currentPump = pumpcontroller.pumpB;
				break;
			case "C":
				currentPump = pumpcontroller.pumpC;
				break;
			case "D":
				currentPump = pumpcontroller.pumpD;
				break;
			default:
				// An unknown letter falls back to head A, and _letter is rewritten so that Letter
				// then reports "A".
				GeneralServices.ErrorLogger.Warning($"Caution! ISCO Pump '{_letter}' Not found; Setting to Pump A", null, "PUMP", true);
				_letter = "A";
				currentPump = pumpcontroller.pumpA;
				break;
		}

		// The wrapper sends its commands to, and caches its readings in, pump 1 to 4 (A to D).
		pumpcontroller.SetPump(currentPump.Letter - 'A' + 1);
	}

	public override IPressureSensor GetInternalPressureSensor()
	{
		return currentPump?.InternalPresssureSensor;
	}

	double lastUpdateTime;
	private bool disposed;

	/// <summary>
	/// Reads from the controller at most every 0.5 s unless a command was sent since the last info
	/// read. For example, with the last read at 100.0 and now 100.3 and no command sent, it returns
	/// true without copying anything. Otherwise it calls GetMoreInfo and copies the head's cached
	/// values into the device properties.
	/// </summary>
	protected override bool UpdateStats()
	{
		if (pumpcontroller == null || currentPump == null)
		{
			return false;
		}

		double currenttime;
		currenttime = HALib.UnixTime();

		if (!(pumpcontroller.commandSentSinceInfo) && lastUpdateTime + 0.5 > currenttime)
		{
			return true;
		}
		else
		{
			pumpcontroller.GetMoreInfo();
			lastUpdateTime = currenttime;
		}

		InternalPressure = currentPump.InternalPresssureSensor.Pressure;
		// Pressure is copied from the head only when the assigned sensor is this pump's internal
		// type. Otherwise it is left to the other sensor.
		if (PressureSensor?.GetType() == typeof(ISCO_InternalPressureSensor))
		{
			Pressure = currentPump.pressure;
		}
		Flow = currentPump.flowrate;
		if (CurrentSyringe != null)
		{
			CurrentSyringe.Volume = currentPump.volume;
		}

		// Operation status to Pumping: F (refill), E and R give true, S gives false, H and any
		// other code give null.
		Pumping = currentPump.operation_status switch
		{
			'F' => true,// we're refilling! So flow is more steady, which is correct for the process.
			'E' => true,
			'H' => null,
			'R' => true,
			'S' => false,
			_ => null
		};

		switch (currentPump.control_status)
		{
			case 'E':
				StatusString += " - External control";
				break;
			case 'L':
				StatusString += " - Local control";
				break;
			default:
				break;
		}

		switch (currentPump.problem_status)
		{
			case 'E':
				StatusString += " - Empty Cylinder";
				break;
			case 'B':
				StatusString += " - Cylinder At Bottom";
				break;
			case 'O':
				StatusString += " - Over Pressure";
				break;
			case 'U':
				StatusString += " - Under Pressure";
				break;
			case 'M':
				StatusString += " - Motor Failure";
				break;
			case 'N':
				StatusString += " - Pump transducer disconnected";
				break;
			case '-':
				break;
		}

		switch (currentPump.mode)
		{
			case "P":
				StatusString += " - Constant Pressure";
				break;
			case "F":
				StatusString += " - Constant Flow";
				break;
			case "R":
				StatusString += " - Refill";
				break;
			case "PG":
				StatusString += " - Pressure Gradient";
				break;
			case "F1":
				StatusString += " - Flow Gradient 1 Pump";
				break;
			case "F2":
				StatusString += " - Concentrated Gradient 2 Pump";
				break;
			case "CF":
				StatusString += " - Continuous Constant Flow";
				break;
			case "CP":
				StatusString += " - Continuous Constant Pressure";
				break;
			case "MO":
				StatusString += " - Modifier Mode 2 Pump";
				break;
			case "MM":
				StatusString += " - Modifier Mode 3 Pump";
				break;
		}

		UpdateVolumeDispensed();
		return base.UpdateStats();
	}

	void PollPumpData()
	{
		// While a run is active, the control methods refresh stats themselves, so the timer stays
		// idle.
		if (!Stopped)//only poll pump data if not running
		{
			return;
		}

		UpdateStats();
	}

	public override bool? IsPumping()
	{
		UpdateStats();//get a fresh val
		return Pumping;
	}

	public override string GetLogTitle()
	{
		return String.Format("ISCO-{0}", this.Nickname);
	}

	public override bool SetPressureWithInternalPID(double setpressure)
	{
		bool needtosetrun = false;
		// Change resets the due time to 2 × PumpLoopWait, so the timer does not fire as long as
		// this method is called more often than that.
		pollingTimer.Change(PumpLoopWait * 2, PumpLoopWait);//pause the timer
		if (loopcount % 100 == 0)
		{
			UpdateStats();
			pumpcontroller.GetMode();
			pumpcontroller.GetPressureSetPoint();
			pumpcontroller.GetMaxFlowLimit();
		}

		// In pressure mode FlowSetPoint caps the flow. It is resent only when the cached limit
		// differs beyond significance.
		if (!HALib.SameWithinSignificance(currentPump.max_flow_limit, FlowSetPoint))
		{
			AuditLogger.Info($"Setting Max Flow Limit to {FlowSetPoint} (currently {currentPump.max_flow_limit})!", "GENERAL");
			pumpcontroller.SetMaxFlowLimit(FlowSetPoint);
		}

		CheckAndSetRemote();

		if (Stopped)
		{
			AuditLogger.Info("Stop flag caught! Stopping pump!", "GENERAL");
			pumpcontroller.Stop();
			return false;
		}

		// The mode is re-queried only when the cached mode is not P; the check below then uses the
		// fresh value.
		if (currentPump?.mode != "P")
		{
			pumpcontroller.GetMode();
		}

		if (currentPump?.mode != "P")
		{
			AuditLogger.Info($"Try stop pump because mode '{currentPump?.mode}' is not pressure!", "GENERAL");
			pumpcontroller.Stop();
			needtosetrun = true;
			pumpcontroller.GetPressureSetPoint();
		}

		// The mode is changed only when the pump is not running or was stopped above.
		if (currentPump?.mode != "P")
		{
			if (currentPump?.operation_status != 'R' || needtosetrun)
			{
				AuditLogger.Info($"Try set const pressure because operation status 'R' != '{currentPump?.operation_status}' && mode 'P' != '{currentPump?.mode}'", "GENERAL");
				pumpcontroller.SetConstantPressureMode();
			}
		}


		// A setpoint change first stops the pump unless it was already stopped. needtosetrun then
		// forces Run below.
		if (currentPump != null && !HALib.SameWithinSignificance(currentPump.pressure_setpoint, setpressure))
		{
			if (!needtosetrun)
			{
				pumpcontroller.Stop();
				needtosetrun = true;
			}
			pumpcontroller.SetPressureSetPoint(setpressure);
		}

		// Run is sent when the pump is not running or was stopped in this call. Resetting
		// loopcount makes the next call refresh the cached state.
		if (currentPump?.operation_status != 'R' || needtosetrun)
		{
			if (!needtosetrun)
			{
				AuditLogger.Info($"Try start run, because operation status 'R' != '{currentPump?.operation_status}'", "GENERAL");
			}
			bool ret = pumpcontroller.Run();
			loopcount = 0;
			UpdateStats();

			return ret;
		}
		else
		{
			loopcount++;
		}

		return true;
	}

	public override bool GenerateFlow(double setflow)
	{
		CheckAndSetRemote();

		if (Stopped)
		{
			AuditLogger.Info("Stop flag caught! Stopping pump!", "GENERAL");
			pumpcontroller.Stop();
			return false;
		}
		pollingTimer.Change(PumpLoopWait * 2, PumpLoopWait);//pause the timer

		// Clamps to the limits, ignoring the sign of PumpMaxAspirateFlow. For example, with a
		// dispense max of 1.5, setflow 3 gives 1.5; with an aspirate max of 2 (or -2), setflow -5
		// gives -2.
		if (setflow > PumpMaxDispenseFlow)
			setflow = PumpMaxDispenseFlow;
		else if (setflow < -1 * Math.Abs(PumpMaxAspirateFlow))
			setflow = -1 * Math.Abs(PumpMaxAspirateFlow);

		if (loopcount % 60 == 0)
		{
			UpdateStats();
			pumpcontroller.GetMode();
			pumpcontroller.GetFlowRateSetPoint();
		}
		// A non-negative flow dispenses in constant-flow mode; a negative flow refills at its
		// magnitude.
		if (setflow >= 0)
		{
			// Status F means the pump is refilling, so it is stopped before dispensing.
			if (currentPump?.operation_status == 'F')
			{
				AuditLogger.Info($"Try stop pump because operation status '{currentPump?.operation_status}' means we're refilling!", "GENERAL");
				pumpcontroller.Stop();
				pumpcontroller.GetFlowRateSetPoint();
			}

			bool needtosetrun = false;
			if (currentPump?.mode != "F")
			{
				pumpcontroller.GetMode();
			}

			if (currentPump?.mode != "F")
			{
				// If it is running in the wrong mode it is stopped, so the mode can be changed and
				// the run restarted.
				if (currentPump?.operation_status == 'R')
				{
					AuditLogger.Info($"Try stop pump because mode '{currentPump?.mode}' is not flow!", "GENERAL");
					pumpcontroller.Stop();
					needtosetrun = true;
				}
				if (currentPump?.operation_status != 'R' || needtosetrun)
				{
					AuditLogger.Info($"Try set const flow because operation status 'R' != '{currentPump?.operation_status}' && mode 'F' != '{currentPump?.mode}'", "GENERAL");
					pumpcontroller.SetConstantFlowMode();
				}
			}

			if (currentPump != null && !HALib.SameWithinSignificance(currentPump.flowrate_setpoint, setflow))
			{
				pumpcontroller.SetFlowRateSetPoint(setflow);
			}

			if (currentPump?.operation_status != 'R' || needtosetrun)
			{
				AuditLogger.Info($"Try start run, because operation status 'R' != '{currentPump?.operation_status}'", "GENERAL");
				bool ret = pumpcontroller.Run();
				loopcount = 0;
				UpdateStats();

				return ret;
			}
		}
		else
		{
			if (currentPump?.operation_status == 'R')
			{
				AuditLogger.Info($"Try stop pump because operation status '{currentPump?.operation_status}' means we're flowing!", "GENERAL");
				pumpcontroller.Stop();
				pumpcontroller.GetFlowRateSetPoint();
			}

			// The refill rate is sent as a positive magnitude, for example setflow -0.4 gives 0.4.
			var negset = -1 * setflow;
			if (currentPump != null && !HALib.SameWithinSignificance(currentPump.refill_setpoint, negset))
			{
				pumpcontroller.SetRefillRate(negset);
			}

			// Refill is sent only when the pump is not already refilling.
			if (currentPump?.operation_status != 'F')
			{
				AuditLogger.Info($"Try start refill, because operation status 'F' != '{currentPump?.operation_status}'", "GENERAL");
				bool ret = pumpcontroller.Refill();
				loopcount = 0;
				UpdateStats();

				return ret;
			}
		}
		// Reached only when no run or refill was started in this call.
		loopcount++;

		return true;
	}

	public override void Stop()
	{
		CheckAndSetRemote();
		pumpcontroller.Stop();
		// Setting Stopped lets the polling timer resume its reads.
		Stopped = true;
		base.Stop();
	}

	void CheckAndSetRemote()
	{
		UpdateStats();
		// Any control status other than 'R' triggers a resend of remote mode and units. The status
		// may come from a throttled, cached read.
		if (currentPump?.control_status != 'R')
		{
			pumpcontroller.SetRemote();
			pumpcontroller.SetUnitsToBar();
			pumpcontroller.SetUnitsToULMIN();
		}
	}

	bool useInternalPID;
	public override bool UseInternalPID
	{
		get
		{
			return useInternalPID;
		}
		set
		{
			SetAndNotify(ref useInternalPID, value);
			// Dependent properties are notified so that bindings to them refresh.
			OnPropertyChanged(nameof(NotUseInternalPID));
			OnPropertyChanged(nameof(CanPID));
		}
	}

	public override int PumpLoopWait
	{
		get => base.PumpLoopWait;
		set
		{
			base.PumpLoopWait = value;
			// Restarts the timer with the new period and a due time of twice that period.
			pollingTimer?.Change(PumpLoopWait * 2, PumpLoopWait);//pause the timer
		}
	}

	public override double PumpMaxDispenseFlow
	{
		get => base.PumpMaxDispenseFlow;
		set
		{
			if (pumpcontroller.SetMaxFlowRate(value))
			{
				// The accepted value is stored rounded to 5 significant digits.
				base.PumpMaxDispenseFlow = HALib.RoundToSignificantDigits(value, 5);
			}
			else
			{
				base.PumpMaxDispenseFlow = HALib.RoundToSignificantDigits(pumpcontroller.GetMaxFlowRate(), 5);
			}
		}
	}

	double InitFillLevel;

	public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
	{
		// Adds InternalPressure as a loggable pressure. ToDictionary throws if the base list
		// already has that key.
		return base.GetDetailedPropertiesList()
			.Concat(new Dictionary<string, (bool visible, Units.Type type, string unitlabel, bool highprecise)>
			{
				{"InternalPressure", (true,Units.Type.Pressure, null, false) },
			})
			.ToDictionary(x => x.Key, x => x.Value);
	}

	public override double GetLogMeasurement(string key)
	{
		double ret;
		// InternalPressure is served here; every other key goes to the base class.
		if (key == "InternalPressure")
		{
			ret = InternalPressure;
		}
		else
		{
			ret = base.GetLogMeasurement(key);
		}
		return ret;
	}

	protected override void Dispose(bool disposing)
	{
		if (!disposed)
		{
			// Wrapper, timer and base are released only when disposing is true. The flag stops a
			// second call from repeating this.
			if (disposing)
			{
				pumpcontroller?.Dispose();
				pollingTimer?.Dispose();
				base.Dispose(disposing);
			}
			disposed = true;
		}
	}
}
/// <summary>
/// Pressure sensor for a pump head whose reading is set from outside through SetPressure. It does
/// not stream; StartStreaming only logs.
/// </summary>
public class ISCO_InternalPressureSensor : PressureSensorBase, IPressureSensor
{
	public override string Type { get; protected set; } = "ISCO_InternalPressureSensor";

	public ISCO_InternalPressureSensor()
	{
		BrandName = "ISCO";
	}

	public override string GetLogTitle() => $"ISCO_PS-{this.SerialNumber}-{this.Nickname}";

	public void StartStreaming()
	{
		AuditLogger.Info("ISCO Pressure Sensors do not stream data.", "GENERAL");
	}

	public void SetPressure(double pressure)
	{
		this.Pressure = pressure;
	}

	/// <summary>
	/// Deliberately empty, so this sensor raises no alerts.
	/// </summary>
	public override void CheckAlerts() { }
}
