/*
 * Drives two families of temperature controllers that share one Modbus serial line. Connecting
 * either scans two address ranges or builds controllers from a JSON configuration, and every
 * controller found is added to the shared Devices list. After that, each per-controller operation
 * tests the controller's SlaveId and forwards to a static method of either
 * PeldenorTemperatureControllerHost or PeldenorPlatinumTemperatureControllerHost. This host's own
 * Master is passed along, so both families use the same port and the same serial settings.
 */
using GeneralServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;

namespace CalsaLin;

/// <summary>
/// Hosts two controller families on one serial line and routes every operation by slave address:
/// addresses above 99 go to PeldenorTemperatureControllerHost, addresses 99 and below go to the
/// Platinum host.
/// </summary>
public class PeldenorHybridTemperatureControllerHost : SerialModbusHostBase, IPeldenorTemperatureControllerHost, INotifyPropertyChanged, ISerialDevice
{
    /// <summary>
    /// Both families share one port, so parity (odd) and the "\r\n" terminator are fixed here
    /// rather than taken as arguments; maxAddressTries sets how many failed addresses each
    /// discovery scan tolerates.
    /// </summary>
    public PeldenorHybridTemperatureControllerHost(string comPort, int baud = 19200, bool isRTU = true, byte startingAddr = 0, byte maxAddressTries = 1)
        : base(comPort, baud, isRTU, startingAddr, maxAddressTries, Parity.Odd, "\r\n")
    {
        Name = Nickname = "PeldenorHybridTemperatureControllerHost";
    }

    public override string Type { get; protected set; } = "PeldenorHybridTemperatureControllerHost";
    public override string DisplayUnits { get; } = "°C";
    public override void CheckAlerts() { }
    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.TEMPCONTROLLER;

    /// <summary>
    /// A null or empty configuration falls back to scanning addresses. Either path appends to
    /// Devices and returns that same list.
    /// </summary>
    public override IEnumerable<IModbusSlave> ConnectSubDevices(JArray? subDeviceConfig = null)
    {
        if (subDeviceConfig == null || subDeviceConfig.Count == 0)
            return ConnectEmptySubDevices();
        return ConnectConfigSubDevices(subDeviceConfig);
    }
    /// <summary>
    /// Runs two scans, one after the other: first from startingAddress for the low-address family,
    /// then from 101 for the high-address family.
    /// </summary>
    private List<IModbusSlave> ConnectEmptySubDevices()
    {
        //Connect to Platinum Controllers
        int triedTimes = 0;
        byte addr = startingAddress;
        // triedTimes counts failures over the whole scan and is never reset by a success. Example
        // with maxAddrTries = 2: addresses 0 and 1 answer, 2 fails, 3 answers and 4 fails, so the
        // scan stops after probing 4.
        while (triedTimes < maxAddrTries)
        {
            try
            {
                AuditLogger.Info($"Try SlaveID: {addr}", "GENERAL");
                PeldenorTemperatureController ctlr = new(this, addr);
                // Discovery judges success by the controller's own IsSuccessfullyConnected, while
                // the configured path below checks the host's IsCommunicationGood.
                if (ctlr.IsSuccessfullyConnected)
                    Devices.Add(ctlr);
                else
                {
                    // A controller that did not connect is disposed before the next address is
                    // tried, so it is never added to Devices.
                    ctlr.Dispose();
                    ctlr = null;
                    triedTimes++;
                }
            }
            catch (Exception)
            {
                // A constructor exception counts as a failed address, the same as an unsuccessful
                // connection.
                triedTimes++;
            }
            // The address advances after both successes and failures, so each address is probed
            // once per scan.
            addr++;
        }
        AuditLogger.Info("Finished connection loop!", "GENERAL");
        //Connect to Mid-Size Controllers
        triedTimes = 0;
        // Starting at 101 keeps every controller found here above the 99 threshold, so all later
        // calls for them route to PeldenorTemperatureControllerHost.
        addr = 101;
        while (triedTimes < maxAddrTries)
        {
            try
            {
                AuditLogger.Info($"Try SlaveID: {addr}", "GENERAL");
                PeldenorTemperatureController ctlr = new(this, addr);
                if (ctlr.IsSuccessfullyConnected)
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
            addr++;
        }
        // The list returned holds the controllers from both scans, plus anything Devices already
        // held.
        return Devices;
    }
    /// <summary>
    /// Each configuration entry becomes one controller with the SlaveId, GridPosition and Nickname
    /// it gives. No scanning is done and the threshold is not checked, so the SlaveId alone decides
    /// the routing later.
    /// </summary>
    private List<IModbusSlave> ConnectConfigSubDevices(JArray subDeviceConfig)
    {
        foreach (JToken properties in subDeviceConfig)
        {
            // This cast sits outside the try, so an entry that is not a JSON object throws out of
            // the method and ends the loop.
            JObject props = (JObject)properties;
            try
            {
                JArray configs = (JArray)props["ConfiguredProperties"];
                // Each value comes from the first element of ConfiguredProperties that carries
                // that key. If no element has the key, First throws; the catch below logs it and
                // skips only this entry.
                byte slaveId = (byte)configs.First(t => t["SlaveId"] != null)["SlaveId"];
                int gridPos = (int)configs.First(t => t["GridPosition"] != null)["GridPosition"];
                string nickname = (string)configs.First(t => t["Nickname"] != null)["Nickname"];
                PeldenorTemperatureController ctlr = new(this, slaveId) { GridPosition = gridPos, Nickname = nickname };
                // Only controllers that pass this check are kept; the others are disposed and
                // dropped without any retry.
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

    //Wrap Platinum Temperature Controller methods for Hybrid version
    public override bool ReadModbusDeviceInfo(IModbusSlave controller)
    {
        // The threshold is strict. For example, SlaveId 100 or 101 goes to
        // PeldenorTemperatureControllerHost, and SlaveId 99 goes to the Platinum host.
        if (controller.SlaveId > 99)
        {
            // Because of the `as` conversion, a slave that is not a PeldenorTemperatureController
            // reaches the static method as null.
            return PeldenorTemperatureControllerHost.ReadModbusDeviceInfo(controller as PeldenorTemperatureController, Master);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.ReadModbusDeviceInfo(controller as PeldenorTemperatureController, Master);
        }
    }
    public bool EnableCommunication(PeldenorTemperatureController controller)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.EnableCommunication(controller, Master);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.EnableCommunication(controller, Master);
        }
    }
    /// <summary>
    /// The hard cast throws InvalidCastException for any other slave type. The result is returned
    /// as is and is not stored in IsCommunicationGood.
    /// </summary>
    public override bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.ReadModbusStreamData((PeldenorTemperatureController)controller, Master, updateCalibration);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.ReadModbusStreamData((PeldenorTemperatureController)controller, Master, updateCalibration);
        }
    }
    public void Autotune(PeldenorTemperatureController controller)
    {
        if (controller.SlaveId > 99)
        {
            PeldenorTemperatureControllerHost.Autotune(controller, Master);
        }
        else
        {
            PeldenorPlatinumTemperatureControllerHost.Autotune(controller, Master);
        }
    }
    /// <summary>
    /// force is passed through so the caller can bypass the per-controller PID polling interval.
    /// </summary>
    public bool ReadPID(PeldenorTemperatureController controller, bool force = false)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.ReadPID(controller, Master,force);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.ReadPID(controller, Master,force);
        }
    }
    /// <summary>
    /// parameter names the gain to write, and its current value on the controller is what gets
    /// sent.
    /// </summary>
    public bool SetPID(PeldenorTemperatureController controller, string parameter = null)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.SetPID(controller, Master, parameter);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.SetPID(controller, Master, parameter);
        }
    }
    public double GetCalibration(PeldenorTemperatureController controller)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.GetCalibration(controller, Master);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.GetCalibration(controller, Master);
        }
    }
    public bool SetCalibration(PeldenorTemperatureController controller, double offset)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.SetCalibration(controller, Master, offset);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.SetCalibration(controller, Master, offset);
        }
    }
    /// <summary>
    /// The interface member simply exposes the base streaming state.
    /// </summary>
    bool IPeldenorTemperatureControllerHost.IsStreaming => base.IsStreaming;

    /// <summary>
    /// Returns what the routed static method returns; on the Platinum side that is the requested
    /// value, and a write that cannot be recovered throws instead.
    /// </summary>
    public double SetTemperatureSetPoint(PeldenorTemperatureController controller, double value)
    {
        if (controller.SlaveId > 99)
        {
            return PeldenorTemperatureControllerHost.SetTemperatureSetPoint(controller, Master, value);
        }
        else
        {
            return PeldenorPlatinumTemperatureControllerHost.SetTemperatureSetPoint(controller, Master, value);
        }
    }

    public void Start(PeldenorTemperatureController controller)
    {
        if (controller.SlaveId > 99)
        {
            PeldenorTemperatureControllerHost.Start(controller, Master);
        }
        else
        {
            PeldenorPlatinumTemperatureControllerHost.Start(controller, Master);
        }
    }

    public void Stop(PeldenorTemperatureController controller)
    {
        if (controller.SlaveId > 99)
        {
            PeldenorTemperatureControllerHost.Stop(controller, Master);
        }
        else
        {
            PeldenorPlatinumTemperatureControllerHost.Stop(controller, Master);
        }
    }
    /// <summary>
    /// Only ComPort and BaudRate are handled here. The base is then called with the full
    /// dictionary, so it also sees these two keys.
    /// </summary>
    public override void ConfigureProperties(Dictionary<string, string> propertyValues)
    {
        if (propertyValues == null) return;
        foreach (KeyValuePair<string, string> kv in propertyValues)
        {
            switch (kv.Key)
            {
                case nameof(ComPort):
                    // A null value keeps the current port rather than clearing it.
                    ComPort = kv.Value ?? ComPort;
                    break;
                case nameof(BaudRate):
                    // A baud rate that is not an integer is ignored silently, and the previous
                    // rate stays.
                    if (int.TryParse(kv.Value, out int val))
                        BaudRate = val;
                    break;
            }
        }
        base.ConfigureProperties(propertyValues);
    }

    /// <summary>
    /// Handles the same two keys as ConfigureProperties, so saved values can be fed back through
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
    /// Explicit ISerialDevice implementations that expose the base port settings.
    /// </summary>
    string ISerialDevice.ComPort => ComPort;

    int ISerialDevice.BaudRate => BaudRate;
}
