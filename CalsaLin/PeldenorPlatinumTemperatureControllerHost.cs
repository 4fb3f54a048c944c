/*
 * Talks Modbus RTU to Platinum-style temperature controllers over a serial port. The register map
 * is kept as constants, and two-register values are decoded as floats or as integers with the high
 * word first. Each operation is a static method taking a controller and an IModbusMaster, so the
 * hybrid host can call it with its own master; the instance overloads pass this host's Master. A
 * stream poll reads the process temperature and set point, advances any ramp, polls PID gains at a
 * limited rate and optionally reads the calibration offset. Start, Stop and Autotune write a
 * command, then reread the run mode to refresh the controller's Running and Autotuning flags.
 */
using GeneralServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;

namespace CalsaLin;
[ConfigurableDevice(DeviceConnectType.MODBUS_SERIAL)]
public class PeldenorPlatinumTemperatureControllerHost : SerialModbusHostBase, IPeldenorTemperatureControllerHost, INotifyPropertyChanged, ISerialDevice
{
    /// <summary>
    /// Records the hybridMode constructor argument.
    /// </summary>
    public bool IsHybrid = false;
    public override string Type { get; protected set; } = "PeldenorTemperatureControllerHost";
    public override string DisplayUnits { get; } = "°C";
    public override void CheckAlerts() { }
    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.TEMPCONTROLLER;

    //Address Constants
    internal const ushort processAddress = 0x0210;
    /// <summary>
    /// The set point is read back from 0x0220, but SetTemperatureSetPoint writes to
    /// setPointAddressNonVolatile.
    /// </summary>
    internal const ushort setPointAddress = 0x0220;
    internal const ushort setPointAddressNonVolatile = 0x02E2;
    /// <summary>
    /// The three PID gains are two-register floats in consecutive pairs (0x02A4, 0x02A6, 0x02A8),
    /// which lets ReadPID fetch all three with one six-register read.
    /// </summary>
    internal const ushort proportionalBandAddress = 0x02A4;
    internal const ushort integralTimeAddress = 0x02A6;
    internal const ushort derivativeTimeAddress = 0x02A8;
    internal const ushort temperatureOffsetAddress = 0x1016;
    internal const ushort startOfDatabaseAddress = 0x0200;
    /// <summary>
    /// runModeAddress and controlAddress are the same register. Reading it gives the run mode, and
    /// writing 0x06 or 0x08 to it requests RUN or STOP as StatusFromRunMode names them.
    /// </summary>
    internal const ushort runModeAddress = 0x0240;
    internal const ushort displayUnitsAddress = 0x0249;
    internal const ushort communicationEnabledAddress = 0x0000;
    internal const ushort controlAddress = 0x0240;
    internal const ushort ATSettingAddress = 0x0243;

    /// <summary>
    /// Unlike the hybrid host, RTU framing is always used here, and scanning starts at address 1 by
    /// default.
    /// </summary>
    public PeldenorPlatinumTemperatureControllerHost(string comPort, 
        int baud = 19200,
        bool hybridMode = false,
        byte startingAdress = 1,
        byte maxAddressTries = 1
    )
        :base(comPort, baud,true,startingAdress,maxAddressTries,Parity.Odd,"\r\n")
    {
        IsHybrid = hybridMode;
        Name = Nickname = "PeldenorPlatinumTemperatureControllerHost";
        AuditLogger.Debug("Connecting Peldenor Platinum Controller...", "GENERAL");
    }

    public override IEnumerable<IModbusSlave> ConnectSubDevices(JArray subDeviceConfig = null)
    {
        if (subDeviceConfig == null || subDeviceConfig.Count == 0)
            return ConnectEmptySubDevices();
        return ConnectConfigSubDevices(subDeviceConfig);
    }
    /// <summary>
    /// Probes addresses upward from startingAddress until maxAddrTries failures have built up.
    /// Successes do not reset the count.
    /// </summary>
    private List<IModbusSlave> ConnectEmptySubDevices()
    {
        int triedTimes = 0;
        byte addr = startingAddress;
        while (triedTimes < maxAddrTries)
        {
            try
            {
                AuditLogger.Info($"Try SlaveID: {addr}", "GENERAL");
                PeldenorTemperatureController ctlr = new(this, addr);
                // The keep-or-drop test reads the host's IsCommunicationGood, the flag that the
                // instance ReadModbusStreamData sets.
                if (ctlr.Host.IsCommunicationGood)
                    Devices.Add(ctlr);
                else
                {
                    ctlr.Dispose();
                    ctlr = null;
                    triedTimes++;
                }
            }
            catch (Exception)
            {
                triedTimes++;
            }
            // Advancing after every attempt means each address in the scan is probed only once.
            addr++;
        }
        AuditLogger.Info("Finished connection loop!", "GENERAL");
        return Devices;
    }
    /// <summary>
    /// Builds one controller per configuration entry. An entry with a missing key is logged and
    /// skipped, but an entry that is not a JSON object throws out of the loop, because that cast is
    /// outside the try.
    /// </summary>
    private List<IModbusSlave> ConnectConfigSubDevices(JArray subDeviceConfig)
    {
        foreach (JToken properties in subDeviceConfig)
        {
            JObject props = (JObject)properties;
            try
            {
                JArray configs = (JArray)props["ConfiguredProperties"];
                byte slaveId = (byte)configs.First(t => t["SlaveId"] != null)["SlaveId"];
                int gridPos = (int)configs.First(t => t["GridPosition"] != null)["GridPosition"];
                string nickname = (string)configs.First(t => t["Nickname"] != null)["Nickname"];
                PeldenorTemperatureController ctlr = new(this, slaveId) { GridPosition = gridPos, Nickname = nickname };
                if (ctlr.Host.IsCommunicationGood)
                    Devices.Add(ctlr);
                else
                {
                    ctlr.Dispose();
                    ctlr = null;
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Error trying to connect Peldenor Temp Controller from config", ex);
            }
        }
        AuditLogger.Info("Finished connecting configured Temperature Controllers!", "GENERAL");
        return Devices;
    }
    /// <summary>
    /// Maps the run-mode register to a status name. For example, 6 gives RUN and 12 gives AUTOTUNE;
    /// anything outside 0 to 12 gives "??? UNKNOWN".
    /// </summary>
    internal static string StatusFromRunMode(int runMode)
    {
        switch (runMode)
        {
            case 0:
                return "LOAD";
            case 1:
                return "IDLE";
            case 2:
                return "INPUT_ADJUST";
            case 3:
                return "CONTROL_ADJUST";           
            case 4:
                return "MODIFY";           
            case 5:
                return "WAIT";
            case 6:
                return "RUN";
            case 7:
                return "STANDBY";
            case 8:
                return "STOP";
            case 9:
                return "PAUSE";
            case 10:
                return "FAULT";
            case 11:
                return "SHUTDOWN";
            case 12:
                return "AUTOTUNE";
            default:
                return "??? UNKNOWN";
        }
    }
    public override bool ReadModbusDeviceInfo(IModbusSlave controller)
    {
        return ReadModbusDeviceInfo(controller as PeldenorTemperatureController, Master);
    }
    /// <summary>
    /// Reads six registers from the start of the database. The serial number is words 0 and 1 as
    /// eight hex digits; for example 0x0012 and 0x3456 give "00123456". The version in words 2 and
    /// 3 is only logged when the serial number changes. The status in words 4 and 5 is only
    /// printed. Any failure returns false, and fields assigned before the failure keep their new
    /// values.
    /// </summary>
    public static bool ReadModbusDeviceInfo(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
        Console.WriteLine("Try to grab 6 registers.");
        try
        {
            //String
            ushort[] data = master.ReadHoldingRegisters(controller.SlaveId, startOfDatabaseAddress, 6);
            string serialNumber = ((data[0] << 16) | (data[1])).ToString("X8");
            if (controller.SerialNumber != serialNumber)
            {
                AuditLogger.Info("Got serial number: " + serialNumber, "GENERAL");
                controller.SerialNumber = serialNumber;
                int version = GetIntFromDualRegister(data, 2);
                AuditLogger.Info($"Got version: {version}", "GENERAL");
            }
            //Int
            var status = GetIntFromDualRegister(data, 4);
            Console.WriteLine("Status: {0}", status);
            //Uint
            ushort data1 = master.ReadHoldingRegisters(controller.SlaveId, runModeAddress, 1).First();
            Console.WriteLine("Run Mode: {0}", data1);
            // Running and Autotuning are derived from the same run-mode value, 6 (RUN) and 12
            // (AUTOTUNE), so at most one of them is true.
            controller.Status = StatusFromRunMode(data1);
            controller.Running = data1 == 0x06;
            controller.Autotuning = data1 == 0x0C;
            //Bool
            ushort data2 = master.ReadHoldingRegisters(controller.SlaveId, displayUnitsAddress, 1).First();
            // Any display-units value other than 1 is treated as not Celsius.
            controller.displayCelcius = data2 == 1;
            Console.WriteLine("Units Celcius? {0}", controller.displayCelcius);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to Read Registers", ex, "TEMPERATURE");
            return false;
        }
    }
    public bool EnableCommunication(PeldenorTemperatureController controller)
    {
        return EnableCommunication(controller, Master);
    }
    /// <summary>
    /// Sends nothing on the bus and reports success whatever the state of the controller.
    /// </summary>
    public static bool EnableCommunication(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
   
        return true;
    }

    public override bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration)
    {
        // Storing the result lets later discovery and callers see whether the last poll got
        // through.
        IsCommunicationGood = ReadModbusStreamData((PeldenorTemperatureController)controller, Master, updateCalibration);
        return IsCommunicationGood;
    }
    /// <summary>
    /// Returns false only if the temperature or set-point read fails. PID and calibration problems
    /// do not change the result: a failed calibration read stores NaN, and ReadPID's result is
    /// ignored.
    /// </summary>
    public static bool ReadModbusStreamData(PeldenorTemperatureController controller, NModbus.IModbusMaster master, bool updateCalibration)
    {
        ushort[] data1;
        try
        {
            data1 = master.ReadHoldingRegisters(controller.SlaveId, processAddress, 2);
        }
        catch (TimeoutException)
        {
            // A timeout is treated as the slave being absent and is logged as a notice rather than
            // an error.
            AuditLogger.Notice($"Modbus SlaveID {controller.SlaveId} not found on {controller.ComPort}", "TEMPERATURE");
            return false;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to Read Holding Registers (Slave: {controller.SlaveId}, Start: {processAddress}, Number: {4})", ex, "TEMPERATURE");
            return false;
        }

        var temperature = HALib.ConvertUshortsToFloatIEEE_Peldenor(data1[0], data1[1]);
        // The temperature is stored before the set point is read, so a failure on the second read
        // still leaves the new temperature in place.
        controller.Temperature = temperature;
        ushort[] data2;
        try
        {
            data2 = master.ReadHoldingRegisters(controller.SlaveId, setPointAddress, 2);
        }
        catch (Exception)
        {
            // This failure returns without being logged.
            return false;
        }

        var setTemp = HALib.ConvertUshortsToFloatIEEE_Peldenor(data2[0], data2[1]);
        // While ramp control is on and the controller is running, the device's set point is not
        // copied back, so it cannot overwrite the ramp's own target.
        if (!controller.RampControl || !controller.Running)
        {
            controller.SetTemperatureSetPoint(setTemp);
        }
        // The ramp advances once per successful poll.
        controller.DoTemperatureRamp();

        //Read PIDs
        ReadPID(controller,master);
        if (updateCalibration)
        {
            //Get temperature calibration
            controller.TempOffsetCalibration = GetCalibration(controller, master);
        }
        return true;
    }

    public void Start(PeldenorTemperatureController controller)
    {
        Start(controller, Master);
    }
    public static void Start(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
        AuditLogger.Info($"{controller.Nickname}: Run", "GENERAL");
        try
        {
            // 0x06 maps to RUN in StatusFromRunMode. A failed write is logged, not thrown, and the
            // status is still refreshed afterwards.
            master.WriteSingleRegister(controller.SlaveId, controlAddress, 0x06);
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to Write to controlAddress register (0x0240)", ex, "TEMPERATURE");
        }
        ReadModbusDeviceInfo(controller,master); //This will update the boolean parameters
    }

    public void Stop(PeldenorTemperatureController controller)
    {
        Stop(controller, Master);
    }
    public static void Stop(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
        AuditLogger.Info($"{controller.Nickname}: Stop", "GENERAL");
        try
        {
            // 0x08 maps to STOP in StatusFromRunMode; errors are handled the same way as in Start.
            master.WriteSingleRegister(controller.SlaveId, controlAddress, 0x08);
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to Write to controlAddress register (0x0240)", ex, "TEMPERATURE");
        }
        ReadModbusDeviceInfo(controller, master); //This will update the boolean parameters
    }
    public double GetCalibration(PeldenorTemperatureController controller)
    {
        return GetCalibration(controller, Master);
    }
    /// <summary>
    /// Returns the offset decoded from one signed register, or NaN if the read fails, so callers
    /// must test for NaN rather than catch.
    /// </summary>
    public static double GetCalibration(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
        try
        {
            return HALib.ConvertSignedBoundUshortToFloat(master.ReadHoldingRegisters(controller.SlaveId, temperatureOffsetAddress, 1)[0]);
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to set temperature calibration offset register {temperatureOffsetAddress}", ex, "TEMPERATURE");
            return double.NaN;
        }
    }

    public bool SetCalibration(PeldenorTemperatureController controller, double offset)
    {
        return SetCalibration(controller, Master, offset);
    }
    public static bool SetCalibration(PeldenorTemperatureController controller, NModbus.IModbusMaster master, double offset)
    {
        try
        {
            AuditLogger.Info($"{controller.Nickname}: Setting Temp calibration offset to {offset}", "GENERAL");
            // The offset is narrowed to float, then encoded into the single register that
            // GetCalibration decodes.
            ushort data = HALib.ConvertFloatToSignedBoundUshort((float)offset);
            master.WriteSingleRegister(controller.SlaveId, temperatureOffsetAddress,data);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error($"Failed to set temperature calibration offset register {temperatureOffsetAddress}", ex, "TEMPERATURE");
            return false;
        }
    }

    public void Autotune(PeldenorTemperatureController controller)
    {
        Autotune(controller, Master);
    }
    public static void Autotune(PeldenorTemperatureController controller, NModbus.IModbusMaster master)
    {
        AuditLogger.Info($"{controller.Nickname}: Autotune", "GENERAL");
        try
        {
            // Writing 1 to the autotune register starts the tune. Once the refresh below sees run
            // mode 12, Autotuning is true and ReadPID polls every second.
            master.WriteSingleRegister(controller.SlaveId, ATSettingAddress, 0x1);
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to Write to control Autotune register (0x0243)", ex, "TEMPERATURE");
        }
        ReadModbusDeviceInfo(controller, master); //This will update the boolean parameters
    }

    public bool ReadPID(PeldenorTemperatureController controller, bool force = false)
    {
        return ReadPID(controller, Master, force);
    }
    /// <summary>
    /// Rate-limited PID read: the gains are fetched after 60 seconds normally, or after 1 second
    /// while autotuning, unless force is set. Example: with lastPIDfetch = 1000 and no autotune,
    /// calls at 1059 and 1060 return false, because the test is strict, and a call at 1061 reads. A
    /// false result covers both a skipped read and a failed one.
    /// </summary>
    public static bool ReadPID(PeldenorTemperatureController controller, NModbus.IModbusMaster master, bool force = false)
    {
        int secsDuringAutotune = controller.Autotuning ? 1 : 60;
        if (force || controller.lastPIDfetch + secsDuringAutotune < HALib.UnixTime())
        {
            if (controller.Autotuning)
            {
                // During an autotune the run mode is refreshed first, so the end of the tune is
                // noticed and the interval goes back to 60 seconds.
                ReadModbusDeviceInfo(controller, master);
            }
            try
            {
                ushort[] data1 = master.ReadHoldingRegisters(controller.SlaveId, proportionalBandAddress, 6);
                var prop = HALib.ConvertUshortsToFloatIEEE_Peldenor(data1[0], data1[1]);
                var inte = HALib.ConvertUshortsToFloatIEEE_Peldenor(data1[2], data1[3]);
                var deva = HALib.ConvertUshortsToFloatIEEE_Peldenor(data1[4], data1[5]);
                // Each setter is called only when its value differs from the device.
                if (controller.GainProportional != prop)
                {
                    controller.SetGainProportional(prop);
                }
                if (controller.GainIntegral != inte)
                {
                    controller.SetGainIntegral(inte);
                }
                if (controller.GainDerivative != deva)
                {
                    controller.SetGainDerivative(deva);
                }
                // The timestamp moves only after a successful read, so a failed read is retried on
                // the next call instead of waiting out the interval.
                controller.lastPIDfetch = (long)HALib.UnixTime();
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Failed to Read Holding Registers (Slave: {controller.SlaveId}, Start: {proportionalBandAddress}, Number 6)", ex, "TEMPERATURE");
                return false;
            }
        }
        else
        {
            return false;
        }
    }


    public bool SetPID(PeldenorTemperatureController controller, string parameter = null)
    {
        return SetPID(controller, Master, parameter);
    }

    /// <summary>
    /// Writes the controller's current value of the gain named by parameter, so the property must
    /// already hold the new value. Bus exceptions during the write are not caught here. A forced
    /// ReadPID then reads back, and true is returned only if the value read equals exactly what was
    /// written.
    /// </summary>
    public static bool SetPID(PeldenorTemperatureController controller, NModbus.IModbusMaster master, string parameter = null)
    {
        // target keeps the value from before the write, so the comparison after the read-back is
        // against the requested gain, not the refreshed one.
        double target;
        switch (parameter)
        {
            case nameof(controller.GainProportional):
                target = controller.GainProportional;
                var propData = HALib.ConvertFloatToUShortsIEEE_Peldenor((float)target);
                master.WriteMultipleRegisters(controller.SlaveId, proportionalBandAddress, propData);
                break;
            case nameof(controller.GainIntegral):
                target = controller.GainIntegral;
                var inteData = HALib.ConvertFloatToUShortsIEEE_Peldenor((float)target);
                master.WriteMultipleRegisters(controller.SlaveId, integralTimeAddress, inteData);
                break;
            case nameof(controller.GainDerivative):
                target = controller.GainDerivative;
                var devaData = HALib.ConvertFloatToUShortsIEEE_Peldenor((float)target);
                master.WriteMultipleRegisters(controller.SlaveId, derivativeTimeAddress, devaData);
                break;
            default:
                AuditLogger.Info("Invalid parameter supplied to SetPID!", "GENERAL");
                return false;
        }
        // Forcing the read bypasses the interval, so the check always sees fresh device values.
        if (!ReadPID(controller, master, true))
        {
            return false;
        }
        //Double check correct PID set
        switch (parameter)
        {
            case nameof(controller.GainProportional):
                return target == controller.GainProportional;
            case nameof(controller.GainIntegral):
                return target == controller.GainIntegral;
            case nameof(controller.GainDerivative):
                return target == controller.GainDerivative;
            default:
                AuditLogger.Info("Invalid parameter supplied to SetPID!", "GENERAL");
                return false;
        }
    }

    public double SetTemperatureSetPoint(PeldenorTemperatureController controller, double value)
    {
        return SetTemperatureSetPoint(controller, Master, value);
    }
    /// <summary>
    /// Skips the bus write when the float matches the last value written
    /// (HALib.SameWithinSignificance with 12) and returns the value at once. Otherwise it writes
    /// the value to the non-volatile set-point registers and returns it. If the write fails, the
    /// status is refreshed and comms enabling is attempted; the write is retried once, and only if
    /// that enabling succeeded. Any other failure throws.
    /// </summary>
    public static double SetTemperatureSetPoint(PeldenorTemperatureController controller, NModbus.IModbusMaster master, double value)
    {
        try
        {      
            var valF = (float)value;
            if (HALib.SameWithinSignificance(valF, controller.lastTemperatureSetPointFloat, 12))
            {
                Console.WriteLine("SKIPPING SET");
                return value;
            }
            if (!controller.RampControl) //Dont log ramp temps
            {
                AuditLogger.Info($"Set Temperature on {controller.Nickname} to {value} (slaveId: {controller.SlaveId}, address: {setPointAddress:X4}, setReg: {valF})", "GENERAL");
            }

            var data = HALib.ConvertFloatToUShortsIEEE_Peldenor(valF);
            Console.WriteLine("WRITING REGISTERS {0}, {1}", data[0], data[1]);
            master.WriteMultipleRegisters(controller.SlaveId, setPointAddressNonVolatile, data);
            // The cache is updated only after a successful write, so a failed set point is not
            // skipped on the next call.
            controller.lastTemperatureSetPointFloat = valF;
            return value;
        }
        catch (Exception ex)
        {
            ErrorLogger.Error("Failed to write register!", ex, "TEMPERATURE");
            ReadModbusDeviceInfo(controller, master);
            var attemptedToEnable = !controller.communicationEnabled; //Self Filtering: We only try to enable comms once
            if (!controller.communicationEnabled)
            {
                EnableCommunication(controller, master);
            }
            // Recursion happens only when communicationEnabled was false before the enable attempt
            // and true after it.
            if (attemptedToEnable && controller.communicationEnabled) //If our enable comms attempt was successful, we want to try to set temp again
            {
                return SetTemperatureSetPoint(controller, master, value);
            }
        }
        throw new Exception("Failed to set temperature!"); //We never modify the set point - no need to read it
    }
    /// <summary>
    /// Handles only ComPort and BaudRate; a null value keeps the port and a baud rate that is not
    /// an integer is ignored. The base still receives every key.
    /// </summary>
    public override void ConfigureProperties(Dictionary<string, string> propertyValues)
    {
        if (propertyValues == null) return;
        foreach (KeyValuePair<string, string> kv in propertyValues)
        {
            switch (kv.Key)
            {
                case nameof(ComPort):
                    ComPort = kv.Value ?? ComPort;
                    break;
                case nameof(BaudRate):
                    if (int.TryParse(kv.Value, out int val))
                        BaudRate = val;
                    break;
            }
        }
        base.ConfigureProperties(propertyValues);
    }

    /// <summary>
    /// Handles the same keys as ConfigureProperties, so saved values can be applied back through
    /// it.
    /// </summary>
    public override string GetSaveableValue(string propertyName)
    {
        return propertyName switch
        {
            nameof(ComPort) => ComPort,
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
            _ => base.GetPropertyUnits(propertyName)
        };
    }
    /// <summary>
    /// The display name is rebuilt from the new type; for example, type "Oven" gives
    /// "Oven-Platinum-Temp-Host".
    /// </summary>
    public override void SetType(string type)
    {
        base.SetType(type);
        Name = Nickname = $"{type}-Platinum-Temp-Host";
    }

    private bool disposed = false;
    /// <summary>
    /// The disposed flag makes repeated calls do nothing. The port is closed and disposed before
    /// base cleanup, and only when disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                Sport.Close();
                Sport.Dispose();
                base.Dispose(true);
            }

            disposed = true;
        }

    }
    /// <summary>
    /// A single register always gives a value from 0 to 65535.
    /// </summary>
    internal static int GetIntFromSingleRegister(ushort[] data, int index = 0)
    {
        return data[index];
    }
    internal static uint GetUIntFromSingleRegister(ushort[] data, int index = 0) => data[index];
    /// <summary>
    /// The high word comes first. For example, 0x0001 and 0x0002 give 65538; a high word of 0x8000
    /// or more gives a negative result, so 0xFFFF and 0xFFFF give -1.
    /// </summary>
    internal static int GetIntFromDualRegister(ushort[] data, int index = 0)
    {
        return (data[index] << 16) | (data[index + 1]);
    }
    /// <summary>
    /// Casting to uint before the shift avoids the sign, so 0xFFFF and 0xFFFF give 4294967295 here.
    /// </summary>
    internal static uint GetUIntFromDualRegister(ushort[] data, int index = 0)
    {
        return ((uint)data[index] << 16) | (data[index + 1]);
    }

    /// <summary>
    /// Explicit interface members that expose the base streaming state and serial settings.
    /// </summary>
    bool IPeldenorTemperatureControllerHost.IsStreaming => base.IsStreaming;

    string ISerialDevice.ComPort => ComPort;

    int ISerialDevice.BaudRate => BaudRate;
}
