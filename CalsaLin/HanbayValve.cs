/*
 * Drives one Hanbay valve, addressed by a Modbus slave ID, through a shared host that owns the
 * serial link. Construction immediately reads the holding registers through the host, which fills
 * in the input range and the target; the host checks its timeout flag right after construction to
 * decide whether the valve exists. Each command (open, close, step) sets IsOperating, starts a
 * one-shot timer that clears it, and queues two jobs on the host: a target-position write and then
 * a holding-register reread. StartStreaming adds a one-second timer and an adaptive background
 * loop. Both queue input-register reads, which update the position, the status and the polling
 * rate.
 */
using GeneralServices;
using System.Runtime.CompilerServices;

namespace CalsaLin;

/// <summary>
/// A Hanbay Valve that can be driven fully open or fully closed,
/// or STEPPED a percentage of its input range from its current position.
/// </summary>
[ConfigurableDevice(DeviceConnectType.ModbusRTUSlave)]
public class HanbayValve : ValveBase, IHostedDevice, IModbusSlave
{
    /// <summary>
    /// Shared host that performs every register read and write for this valve and owns the queue
    /// that its jobs go through.
    /// </summary>
    private HanbayValveHost ValveControllerHost;

    private const ushort holdingRegisterStartAddress = 0;
    private const ushort numberOfHoldingRegisters = 10;
    /// <summary>
    /// Holding register that receives the new target; the host's holding-register read maps the
    /// same index to TargetPosition.
    /// </summary>
    private const ushort targetPositionRegisterAddress = 8;

    /// <summary>
    /// Counts background-loop passes since the last poll; ForcePoll sets it to 1000 so the next
    /// pass polls at once.
    /// </summary>
    private int pollsSkipped;
    private int loopTime_ms;
    /// <summary>
    /// Consecutive passes on which queueing a poll threw; it is reset after each successful
    /// queueing and checked at the end of every polling pass.
    /// </summary>
    private int pollFailCount;

    public IHostDevice? Host => ValveControllerHost;

    public string? ComPort => ValveControllerHost.ComPort;

    public int BaudRate => ValveControllerHost.BaudRate;

    [ConfigurableProperty]
    public byte SlaveId { get; protected set; } = 1;

    protected Timer? ComQueueTimer { get; set; }

    protected Timer? OperationTimer { get; set; }

    /// <summary>
    /// Milliseconds before the one-shot OperationTimer clears IsOperating; completion is time-based
    /// and does not wait for the valve to reach its target.
    /// </summary>
    public int FullOperationTimeout { get; } = 3000;
    public int StepOperationTimeout { get; } = 500;

    public int QueueComStreamInterval { get; } = 1000;

    public HanbayValve(HanbayValveHost controller, byte slaveId, int gridPosition = -1)
    {
        ValveControllerHost = controller;

        Name = Nickname = $"Valve-{slaveId}";
        BrandName = "Hanbay";

        GridPosition = gridPosition;

        SlaveId = slaveId;
        SubDeviceIdentifier = slaveId.ToString();


        // With an input range of 0 to 10000, a 1.5% step is 150 input units.
        StepSizePercentage = 1.5m;

        // Runs after SlaveId is set because the read is addressed by it. It loads the range,
        // target and configuration registers, and on failure sets the host's comTimeout flag,
        // which the connect loops check right after construction.
        ValveControllerHost.ReadModbusDeviceInfo(this);
    }


    public void StartStreaming()
    {
        // Queues a stream read immediately and then every QueueComStreamInterval ms, independent
        // of the adaptive loop below.
        ComQueueTimer = new Timer(QueueComReadToStream, null, 0, QueueComStreamInterval);
        // Must be set before BackgroundPolling starts, because its first await already uses this
        // delay.
        loopTime_ms = 100;
        BackgroundPolling();
    }

    /// <summary>
    /// If we're within our deadband, and we have been for a few polls, we decrease polling frequency
    /// </summary>
    public int WithinDeadbandCount { get; set; }

    /// <summary>
    /// Called only from queued jobs. The ForcePoll calls before and after the write make the
    /// background loop poll on its next pass and switch to 10 Hz, so movement toward the new target
    /// is seen quickly.
    /// </summary>
    private void WriteTargetPosition(int newTarget = 0)
    {
        //Temporarirly increase polling so we catch changes
        ForcePoll();
        ValveControllerHost.WriteHoldingRegister(SlaveId, targetPositionRegisterAddress, (ushort)newTarget);
        ForcePoll();
    }


    public override void Open()
    {
        IsOperating = true;
        // Fires once after FullOperationTimeout and calls OperationComplete.
        OperationTimer = new Timer(OperationComplete, null, FullOperationTimeout, Timeout.Infinite);

        // The write is queued before the holding-register reread, which refreshes TargetPosition
        // and the ranges that later steps use.
        ValveControllerHost.AddQueueToStream(this,
            new(false, 0, () =>
            {
                // Fully open means the top of the configured input range, read from holding
                // register index 5.
                WriteTargetPosition(InputRangeHigh);
            })
        );
        ValveControllerHost.AddQueueToStream(this,
            new(true, 0, () =>
            {
                ValveControllerHost.ReadModbusDeviceInfo(this);
            })
        );
    }

    public override void Close()
    {
        IsOperating = true;
        OperationTimer = new Timer(OperationComplete, null, FullOperationTimeout, Timeout.Infinite);

        ValveControllerHost.AddQueueToStream(this,
            new(false, 0, () =>
            {
                // Fully closed means the bottom of the configured input range, read from holding
                // register index 4.
                WriteTargetPosition(InputRangeLow);

            })
        );
        ValveControllerHost.AddQueueToStream(this,
            new(true, 0, () =>
            {
                ValveControllerHost.ReadModbusDeviceInfo(this);
            })
        );
    }

    /// <summary>
    /// Span of the input range in raw units, floored at 0 so an inverted range gives a zero step.
    /// </summary>
    private int FullStepsInput => Math.Max(0, InputRangeHigh - InputRangeLow);

    public override void StepOpen()
    {
        CurrentPercentage ??= 0;

        // Example: a range of 0 to 10000 at 1.5% gives 150.0. The int cast below truncates, so a
        // range of 0 to 100 gives 1.5 and a step of 1.
        var stepsPerStepPercent = FullStepsInput * (StepSizePercentage / 100.0m);

        var nextPos = CurrentPosition + (int)stepsPerStepPercent;

        // Measured from the last read CurrentPosition, not from the previous target, and capped at
        // InputRangeHigh: at 9950 with a step of 150 the target becomes 10000.
        var newTarget = (ushort)Math.Min(InputRangeHigh, Math.Max(0, nextPos));

        IsOperating = true;
        OperationTimer = new Timer(OperationComplete, null, StepOperationTimeout, Timeout.Infinite);

        ValveControllerHost.AddQueueToStream(this,
            new(false, 0, () =>
            {
                WriteTargetPosition(newTarget);
            })
        );
        ValveControllerHost.AddQueueToStream(this,
            new(true, 0, () =>
            {
                ValveControllerHost.ReadModbusDeviceInfo(this);
            })
        );
    }
    public override void StepClose()
    {
        CurrentPercentage ??= 0;

        var stepsPerStepPercent = FullStepsInput * (StepSizePercentage / 100.0m);

        var nextPos = CurrentPosition - (int)stepsPerStepPercent;

        // Floored at InputRangeLow: from 100 with a step of 150, nextPos is -50, the inner Max
        // gives 0, and the outer Max returns InputRangeLow.
        var newTarget = (ushort)Math.Max(InputRangeLow, Math.Max(0, nextPos));

        IsOperating = true;
        OperationTimer = new Timer(OperationComplete, null, StepOperationTimeout, Timeout.Infinite);

        ValveControllerHost.AddQueueToStream(this,
            new(false, 0, () =>
            {
                WriteTargetPosition(newTarget);
            })
        );
        ValveControllerHost.AddQueueToStream(this,
            new(true, 0, () =>
            {
                ValveControllerHost.ReadModbusDeviceInfo(this);
            })
        );
    }

    /// <summary>
    /// Sets the background loop's interval; ForcePoll and the host's stream read switch it between
    /// 10 and 0.5.
    /// </summary>
    public double PollingFrequencyHz { get; set; } = 1;

    /// <summary>
    /// Make the next poll happen right away and raise the polling frequency
    /// </summary>
    private void ForcePoll()
    {
        pollsSkipped = 1000;
        PollingFrequencyHz = 10;
    }

    public void QueueComReadToStream(object? state)
    {
        ValveControllerHost.AddQueueToStream(this,
            new(true, 0, () =>
            {
                ValveControllerHost.ReadModbusStreamData(this, false);
            })
        );
    }

    /// <summary>
    /// Timer callback for OperationTimer; its only effect is clearing IsOperating.
    /// </summary>
    public void OperationComplete(object? state)
    {
        IsOperating = false;
    }

    /// <summary>
    /// Each pass waits loopTime_ms and then polls once pollsSkipped × loopTime_ms reaches 1000 /
    /// PollingFrequencyHz. With 100 ms passes: at 10 Hz the threshold is 100, so it polls every
    /// second pass (about 200 ms); at 1 Hz every 11 passes; at 0.5 Hz every 21 passes.
    /// </summary>
    private async void BackgroundPolling()
    {
        AuditLogger.Debug("Start background Hanbay Valve polling", "GENERAL");

        while (IsPollingEnabled)
        {
            await Task.Delay(loopTime_ms);
            if (pollsSkipped * loopTime_ms < 1000 / PollingFrequencyHz)
            {
                pollsSkipped += 1;
                continue;
            }
            pollsSkipped = 0;

            try
            {
                ValveControllerHost.AddQueueToStream(this,
                    new(true, 0, () =>
                    {
                        ValveControllerHost.ReadModbusStreamData(this, false);
                    })
                );

                // Success here means the read was queued; a failed read is handled inside the host
                // and is not counted.
                pollFailCount = 0;
            }
            catch (Exception)
            {
                ErrorLogger.Error($"Failed to read status of Hanbay Valve '{Name}'", null, LogCategories.VALVE);

                pollFailCount += 1;
            }

            // Three consecutive queueing failures dispose the whole host, which stops polling for
            // every valve in its Devices list, not just this one.
            if (pollFailCount > 2)
            {
                ErrorLogger.Error($"Failed to read status of Hanbay Valve '{Name}' too many times, stopping polling", null, LogCategories.VALVE);
                ValveControllerHost.Dispose();
                break;
            }
        }
    }

    public override string Type { get; protected set; } = "Robotis Valve";
    public override string GetLogTitle() { return $"HanbayValve-{DeviceId}"; }

    /// <summary>
    /// Cleared by the host's Dispose so that the background loop exits at its next check.
    /// </summary>
    public bool IsPollingEnabled { get; set; } = true;

    public ushort MaximumSpeed { get; set; }

    public ushort MaximumPower { get; set; }

    public ushort NumberOfTurns { get; set; }

    public ushort TargetFromRS485Flag { get; set; }

    public ushort InputRangeLow { get; set; }

    public ushort InputRangeHigh { get; set; }

    public ushort OutputRangeLow { get; set; }

    public ushort OutputRangeHigh { get; set; }

    public ushort TargetPosition { get; set; }

    public ushort SignalLostPosition { get; set; }

    /// <summary>
    /// Raw position from input register 20, set by the host's stream read; step commands start from
    /// it.
    /// </summary>
    public ushort CurrentPosition { get; set; }


    /// <summary>
    /// Bits 0 to 4 are split into the five flags below by the host's stream read.
    /// </summary>
    public ushort StatusRegister { get; set; }

    public bool SignalLost { get; set; }

    public bool StalledClosing { get; set; }

    public bool StalledOpening { get; set; }

    public bool ClosedFully { get; set; }

    public bool OpenedFully { get; set; }

    /// <summary>
    /// Explicit interface member that forwards to the inherited SubDeviceIdentifier, which the
    /// constructor sets from the slave ID.
    /// </summary>
    string IHostedDevice.SubDeviceIdentifier
    {
        get => SubDeviceIdentifier;
        set => SubDeviceIdentifier = value;
    }
}
