/*
 * Owns the Modbus RTU serial link for a bus of Hanbay valves: it discovers or builds the
 * HanbayValve objects, then performs the register reads and writes they request. Discovery either
 * scans consecutive slave IDs or follows a saved configuration. In both paths comTimeout is
 * cleared, a valve is constructed (which reads its holding registers), and the flag decides
 * whether the valve is kept or disposed. The static read methods parse registers into valve
 * properties, set comTimeout on the valve's host when a read fails, and the stream read also tunes
 * each valve's polling rate. Disposal stops each valve's polling before releasing the base.
 */
using GeneralServices;
using NModbus;
using Newtonsoft.Json.Linq;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace CalsaLin;

/// <summary>
/// A communication host for Hanbay valves over ModBus RTU
/// </summary>
[ConfigurableDevice(DeviceConnectType.ModbusRTU)]
public class HanbayValveHost : SerialModbusHostBase, IValveControllerHost, ISerialDevice
{
    private const ushort holdingRegisterStartAddress = 0;
    private const ushort numberOfHoldingRegisters = 10;
    /// <summary>
    /// Input registers 20 and 21 hold the current position and the status bits.
    /// </summary>
    private const ushort inputRegisterStartAddress = 20;
    private const ushort numberOfInputRegisters = 2;

    private bool disposed;

    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.HANBAY_2RM_301_03;

    public override string DisplayUnits => "%";


    /// <summary>
    /// Shared failure flag: the connect loops reset it before each valve is built, and failed reads
    /// set it. It is read right after construction to judge whether the probe succeeded.
    /// </summary>
    public bool comTimeout { get; private set; } = false;


    public override string Type { get; protected set; } = "Valve Controller";

    public HanbayValveHost(string? comPort = null, int baudrate = 19200, byte startingAdress = 1, byte maxAddressTries = 1)
        : base(comPort, baudrate, startingAddr: startingAdress, maxAddressTries: maxAddressTries)
    {
        Nickname = "Hanbay Valve Controller";
        BrandName = "Hanbay";
    }

    public override IEnumerable<IModbusSlave> ConnectSubDevices(JArray? subDeviceConfig = null)
    {
        // A missing or empty configuration falls back to scanning addresses.
        if (subDeviceConfig == null || subDeviceConfig.Count == 0)
        {
            return ConnectEmptySubDevices();
        }

        return ConnectConfigSubDevices(subDeviceConfig);
    }

    public override bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration)
    {
        return ReadModbusStreamData(controller as HanbayValve, Master, updateCalibration);
    }

    public override bool ReadModbusDeviceInfo(IModbusSlave controller)
    {
        return ReadModbusDeviceInfo(controller as HanbayValve, Master, holdingRegisterStartAddress, numberOfHoldingRegisters);
    }

    /// <summary>
    /// tries counts only misses, so the scan runs through consecutive responding IDs and stops
    /// after maxAddrTries misses. Example: with a start of 1, maxAddrTries of 1 and valves at 1 and
    /// 2, IDs 1 and 2 are kept at grid positions 1 and 2, ID 3 fails, and the loop ends.
    /// </summary>
    private List<IModbusSlave> ConnectEmptySubDevices()
    {
        int tries = 0;
        byte trySlaveId = startingAddress;
        int slavePosition = 1;

        while (tries < maxAddrTries)
        {
            try
            {
                AuditLogger.Info($"Try SlaveID: {trySlaveId}", "GENERAL");
                comTimeout = false;
                // The constructor's holding-register read is the probe; when it fails it sets
                // comTimeout instead of throwing.
                var device = new HanbayValve(this, trySlaveId);

                if (!comTimeout)
                {
                    device.GridPosition = slavePosition++;
                    Devices.Add(device);
                }
                else
                {
                    // IDs that do not respond are disposed and not added to Devices.
                    device.Dispose();
                    device = null;

                    ++tries;
                }
            }
            catch (Exception)
            {
                // An exception during construction also counts as a miss, and the scan moves on to
                // the next ID.
                ++tries;
            }

            ++trySlaveId;
        }

        AuditLogger.Info("Finished connection loop! Starting Streaming", "GENERAL");

        // Returns the shared Devices list, so it also contains any entries added before this call.
        return Devices;
    }

    private List<IModbusSlave> ConnectConfigSubDevices(JArray subDeviceConfig)
    {
        foreach (var b in subDeviceConfig.Cast<JObject>())
        {
            try
            {
                // Each entry's ConfiguredProperties is an array of objects. The first object that
                // carries SlaveId and the first that carries GridPosition are used, and these may
                // be different objects.
                var subAddress = b["ConfiguredProperties"] as JArray;
                var slaveId = (byte?)subAddress?.First(t => t["SlaveId"] != null)["SlaveId"];
                var gridPosition = (int?)subAddress?.First(t => t["GridPosition"] != null)["GridPosition"];

                comTimeout = false;
                // A missing SlaveId or GridPosition makes First or the nullable-to-value cast
                // throw; the catch below logs it and moves on to the next entry.
                var valve = new HanbayValve(this, (byte)slaveId!)
                {
                    GridPosition = (int)gridPosition!
                };

                if (!comTimeout)
                {
                    Devices.Add(valve);
                }
                else
                {
                    // Configured valves that do not answer the probe are dropped, not retried.
                    valve.Dispose();
                    valve = null;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Error trying to connect Hanbay Valve from config", ex);
            }
        }

        AuditLogger.Info("Finished connecting configured Hanbay Valves!", "GENERAL");

        return Devices;
    }


    /// <summary>
    /// Reads both input registers, stores the raw position and derives CurrentPercentage by
    /// dividing by 100 (4523 becomes 45.23). It then adjusts the polling frequency and decodes the
    /// status. Returns true only when data arrived; null data and any exception set the host's
    /// comTimeout and return false.
    /// </summary>
    public static bool ReadModbusStreamData(HanbayValve valve, IModbusMaster master, bool updateCalibration)
    {
        try
        {
            var modbusResults = master.ReadInputRegisters(valve.SlaveId, inputRegisterStartAddress, numberOfInputRegisters);

            if (modbusResults != null)
            {
                valve.CurrentPosition = modbusResults[0];
                valve.CurrentPercentage = (decimal)Math.Round(valve.CurrentPosition / 100f, 2);


                var tolerance = 32;
                // The tolerance is 32 raw units around TargetPosition, the value last read from
                // holding register index 8.
                if (HALib.IsWithinDeadband(valve.CurrentPosition, valve.TargetPosition, tolerance, 3))
                {
                    ++valve.WithinDeadbandCount;

                    // Polling slows to 0.5 Hz on the 11th consecutive read inside the deadband;
                    // any read outside it resets the count and returns to 10 Hz.
                    if (valve.WithinDeadbandCount > 10)
                    {
                        //We have been within the deadband for some time
                        //Return to background polling frequency;
                        valve.PollingFrequencyHz = .5;
                    }
                }
                else
                {
                    valve.WithinDeadbandCount = 0;
                    //Immediately resume past frequency since we are outside deadband
                    valve.PollingFrequencyHz = 10;
                }

                // Bit mapping: 0 opened fully, 1 closed fully, 2 stalled opening, 3 stalled
                // closing, 4 signal lost.
                valve.StatusRegister = modbusResults[1];
                valve.SignalLost = HALib.GetBit(valve.StatusRegister, 4);
                valve.StalledClosing = HALib.GetBit(valve.StatusRegister, 3);
                valve.StalledOpening = HALib.GetBit(valve.StatusRegister, 2);
                valve.ClosedFully = HALib.GetBit(valve.StatusRegister, 1);
                valve.OpenedFully = HALib.GetBit(valve.StatusRegister, 0);

                // A stall outranks a lost signal; ClosedFully and OpenedFully do not affect
                // Status.
                if (valve.StalledClosing || valve.StalledOpening)
                {
                    valve.Status = "Stalled";
                }
                else if (valve.SignalLost)
                {
                    valve.Status = "Signal Lost";
                }
                else
                {
                    valve.Status = "Normal";
                }

                return true;
            }

            AuditLogger.Debug("Data is null in ushort[] ReadModbus", "GENERAL");

            // The host is reached through the valve because this method is static.
            if (valve.Host is HanbayValveHost)
            {
                ((HanbayValveHost)valve.Host).comTimeout = true;
            }
        }
        catch (TimeoutException tex)
        {
            ErrorLogger.Error($"Timeout talking to slaveid {valve.SlaveId}", tex, LogCategories.VALVE);
            if (valve.Host is HanbayValveHost)
            {
                ((HanbayValveHost)valve.Host).comTimeout = true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to Read Input Registers (Slave: {valve.SlaveId}, Start: {inputRegisterStartAddress}, Number{numberOfInputRegisters}", ex, LogCategories.VALVE);
            if (valve.Host is HanbayValveHost)
            {
                ((HanbayValveHost)valve.Host).comTimeout = true;
            }
        }

        return false;
    }

    /// <summary>
    /// Maps holding registers by index: 0 speed, 1 power, 2 turns, 3 RS485 target flag, 4 and 5
    /// input range, 6 and 7 output range, 8 target, 9 signal-lost position. The indexes are
    /// relative to startAddress; the instance wrapper passes 0 and 10, so they match register
    /// numbers. Returns true on data; otherwise it sets comTimeout and returns false.
    /// </summary>
    public static bool ReadModbusDeviceInfo(HanbayValve controller, IModbusMaster master, ushort startAddress, ushort numberOfPoints)
    {
        try
        {
            var modbusResults = master.ReadHoldingRegisters(controller.SlaveId, startAddress, numberOfPoints);
            if (modbusResults != null)
            {
                controller.MaximumSpeed = modbusResults[0x0000];
                controller.MaximumPower = modbusResults[0x0001];
                controller.NumberOfTurns = modbusResults[0x0002];
                controller.TargetFromRS485Flag = modbusResults[0x0003];
                controller.InputRangeLow = modbusResults[0x0004];
                controller.InputRangeHigh = modbusResults[0x0005];
                controller.OutputRangeLow = modbusResults[0x0006];
                controller.OutputRangeHigh = modbusResults[0x0007];
                controller.TargetPosition = modbusResults[0x0008];
                controller.SignalLostPosition = modbusResults[0x0009];


                return true;
            }
            else
            {
                ErrorLogger.Error($"Failed to read Holding registers 0x0000 - 0x000A", null, LogCategories.VALVE);
                if (controller.Host is HanbayValveHost)
                {
                    ((HanbayValveHost)controller.Host).comTimeout = true;
                }
            }
        }
        catch (System.TimeoutException)
        {
            // A timeout is reported as the slave ID not being present on the port.
            AuditLogger.Warning($"Modbus SlaveID {controller.SlaveId} not found on {controller.ComPort}", LogCategories.TEMP_CTRL);
            if (controller.Host is HanbayValveHost)
            {
                ((HanbayValveHost)controller.Host).comTimeout = true;
            }
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to Read Holding Registers (Slave: {controller.SlaveId}, Start: {startAddress}, Number{numberOfPoints})", ex, LogCategories.TEMP_CTRL);
            if (controller.Host is HanbayValveHost)
            {
                ((HanbayValveHost)controller.Host).comTimeout = true;
            }
        }

        return false;
    }




    /// <summary>
    /// Returns null on any failure; unlike the static reads, only a timeout sets comTimeout here.
    /// </summary>
    public ushort[] ReadInputRegisters(byte slaveId, ushort startAddress, ushort numberOfPoints)
    {
        ushort[] modbusResults;

        try
        {
            modbusResults = Master.ReadInputRegisters(slaveId, startAddress, numberOfPoints);
            if (modbusResults == null)
            {
                AuditLogger.Debug("Data is null in ushort[] ReadRegisters", "GENERAL");
            }
        }
        catch (TimeoutException tex)
        {
            ErrorLogger.Error($"Timeout talking to slaveid {slaveId}", tex, LogCategories.VALVE);
            comTimeout = true;
            modbusResults = null;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to Read Input Registers (Slave: {slaveId}, Start: {startAddress}, Number{numberOfPoints}", ex, LogCategories.VALVE);
            modbusResults = null;
        }

        return modbusResults;
    }

    /// <summary>
    /// Errors are logged and not rethrown, and comTimeout is left unchanged, so callers get no
    /// result from a failed write.
    /// </summary>
    public void WriteHoldingRegister(byte slaveId, ushort registerAddress, ushort value)
    {
        try
        {
            Master.WriteSingleRegister(slaveId, registerAddress, value);
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to Write Input Registers", ex, LogCategories.VALVE);
        }
    }

    public override string GetLogTitle()
    {
        return $"Valve Host";
    }

    public override void CheckAlerts() { }

    public override void SetType(string type)
    {
        base.SetType(type);
        // Overwrites both Name and Nickname with a name built from the type.
        Name = Nickname = $"{type}-Valve-Host";
    }

    /// <summary>
    /// Applies ComPort and BaudRate here, then also passes the full dictionary to the base. A null
    /// ComPort value keeps the current port, and a non-numeric baud rate is ignored.
    /// </summary>
    public override void ConfigureProperties(Dictionary<string, string?>? propertyValues)
    {
        if (propertyValues == null)
        {
            return;
        }

        foreach (var propPair in propertyValues)
        {
            switch (propPair.Key)
            {
                case nameof(ComPort):
                    ComPort = propPair.Value ?? ComPort!;
                    continue;
                case nameof(BaudRate):
                    if (int.TryParse(propPair.Value, out var baud))
                    {
                        BaudRate = baud;
                    }
                    continue;
            }
        }

        base.ConfigureProperties(propertyValues);
    }

    /// <summary>
    /// Returns the two connection settings as strings; all other names go to the base.
    /// </summary>
    public override string GetSaveableValue(string propertyName)
    {
        return propertyName switch
        {
            nameof(ComPort) => ComPort!,
            nameof(BaudRate) => BaudRate.ToString(),
            _ => base.GetSaveableValue(propertyName),
        };
    }

    public override Units.Type GetPropertyUnits(string propertyName)
    {
        return propertyName switch
        {
            nameof(ComPort) => Units.Type.NONE,
            nameof(BaudRate) => Units.Type.NONE,
            _ => base.GetPropertyUnits(propertyName),
        };
    }

    /// <summary>
    /// The disposed flag makes repeat calls do nothing. Each valve's IsPollingEnabled is cleared
    /// before it is disposed, so its background loop exits at its next check. The foreach casts
    /// every entry in Devices to HanbayValve.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                foreach (HanbayValve valve in Devices)
                {
                    valve.IsPollingEnabled = false;
                    valve.Dispose();
                }

                base.Dispose(disposing: true);
            }

            disposed = true;
        }
    }

    /// <summary>
    /// Explicit ISerialDevice members that forward to the ComPort and BaudRate properties.
    /// </summary>
    string? ISerialDevice.ComPort { get => ComPort; }

    int ISerialDevice.BaudRate { get => BaudRate; }
}
