/*
 * Drives Peldenor temperature controllers over a serial Modbus link. A host class owns the bus and
 * does all register reads and writes, while one controller object per slave address holds the
 * state and sends its commands to the host's stream queue as jobs. Connection starts on the host,
 * which either probes consecutive slave addresses or builds controllers from saved config; each
 * controller's constructor does a first stream read and device-info read, and the controller is
 * kept only if the host then reports good communication. After StartStreaming, a timer queues a
 * stream read every second that refreshes temperature, set point, ramp, PID gains and, with an
 * external sensor, the calibration offset. User actions are queued as jobs that call the host's
 * static helpers, which write and then re-read so the controller's flags follow the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using GeneralServices;
using NModbus;

namespace CalsaLin
{
    /// <summary>
    /// One instance stands for one Modbus slave on a shared host. Every bus operation goes through
    /// TemperatureHost, and commands are queued with AddQueueToStream rather than run inline, so a
    /// property change such as the set point takes effect on the device only when its queued job
    /// runs.
    /// </summary>
    [ConfigurableDevice(DeviceConnectType.OVERRIDE_TO_HOST)]
    //creates sub-device type
    public class PeldenorTemperatureController : TemperatureControllerBase, ITemperatureController, IModbusSlave, IHostedDevice
    {
        /// <summary>
        /// Also returned by Host. Host.IsCommunicationGood is set by each stream read made through
        /// this host, so the connect loops read it right after the constructor to judge this
        /// controller.
        /// </summary>
        private readonly IPeldenorTemperatureControllerHost TemperatureHost;

        internal const ushort processAddress = 0x210;
        internal const ushort setPointAddress = 0x220;
        internal const ushort setPointAddressNonVolatile = 0x2e2;
        internal const ushort proportionalBandAddress = 0x2a4;
        internal const ushort integralTimeAddress = 0x2a6;
        internal const ushort derivativeTimeAddress = 0x2a8;

        internal const ushort temperatureOffsetAddress = 0x1016;

        /// <summary>
        /// These seven flags mirror the consecutive discrete inputs read by the host's
        /// ReadModbusDeviceInfo starting at its communicationEnabledAddress, filled by position 0
        /// to 6 in the order declared here. They stay false until a read succeeds, and a failed
        /// read leaves the previous values in place.
        /// </summary>
        internal bool communicationEnabled = false;
        internal bool displayCelcius = false;
        internal bool decimalPointSelection = false;
        internal bool ATSetting = false;
        internal bool controlRunStop = false;
        internal bool pidProgramRunStop = false;
        internal bool temporaryPidProgramRunStop = false;

        public long lastPIDfetch = 0;  // defens for reading PID frequently - just allow a few seconds pause between attempts

        /// <summary>
        /// Holds the set point in the device's scaled register units (tenths), not degrees. The
        /// host's SetTemperatureSetPoint compares new values against it to skip writes, and both
        /// reads and writes update it.
        /// </summary>
        internal UInt16 lastTemperatureSetPointShort = 0;
        internal float lastTemperatureSetPointFloat = 0;

        /// <summary>
        /// Cancelled and disposed by Dispose when it has been set; the null-conditional calls make
        /// a null value harmless.
        /// </summary>
        public CancellationTokenSource cts;

        private bool disposed;

        public new IHostDevice Host => TemperatureHost;

        /// <summary>
        /// Creates a sub-device using an existing host.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="address"></param>
        /// <param name="gridposition"></param>
        public PeldenorTemperatureController(IPeldenorTemperatureControllerHost host, byte address=1, int gridposition = -1)
        {
            // SlaveId must be set before the first read because the host uses it as the Modbus
            // unit address. SubDeviceIdentifier is its decimal text, so address 3 gives "3".
            SlaveId = address;
            SubDeviceIdentifier = SlaveId.ToString();
            GridPosition = gridposition;

            TemperatureHost = host;

            // First stream read, with no calibration update. It fills Temperature and the set
            // point and sets the host's IsCommunicationGood. On failure the constructor returns
            // early, leaving brand, model, status and nickname unset; the object still exists, and
            // the connect loops dispose it.
            if (!TemperatureHost.ReadModbusStreamData(this, false)) //will set temp
            {
                IsSuccessfullyConnected = false;
                return;
            }

            // Logged after the read so the values shown are the ones just fetched from the device.
            AuditLogger.Info($"Temperature: {Temperature}; Set Value: {TemperatureSetPoint}");

            this.HaveSensor = true;
            // "Connected" is provisional: the device-info read below overwrites Status with
            // Running, Stopped or Autotuning... when it succeeds, so the order of these two steps
            // matters.
            this.Status = "Connected";
            this.BrandName = "Peldenor";
            TemperatureHost.BrandName = "Peldenor";
            this.Model = "Peldenor Platinum Series";
            // Fills the run, autotune and comms flags, Running, Autotuning and Status. Its boolean
            // result is ignored here, so a failed info read still marks the controller connected.
            TemperatureHost.ReadModbusDeviceInfo(this);
            IsSuccessfullyConnected = true;

            // Runs last so SlaveId is already set and the default zone name can use it.
            InitNickname();
        }

        /// <summary>
        /// The due time of 0 queues the first read at once, then one every QueueComStreamInterval
        /// milliseconds. The timer callback only enqueues a job, so the bus work runs wherever the
        /// host's queue runs it.
        /// </summary>
        public void StartStreaming()
        {
            ComQueueTimer = new(QueueComReadToStream, null, 0, QueueComStreamInterval);
        }

        public override string Type { get; protected set; } = "Peldenor Temperature Controller";

        protected Timer ComQueueTimer
        {
            get;
            set;
        }

        public int QueueComStreamInterval { get; } = 1000;

        /// <summary>
        /// Renames the host through its own SetType (to "{type}-Temp-Host"), then refreshes this
        /// controller's default names, which only replaces placeholder values.
        /// </summary>
        public override void SetType(string type)
        {
            base.SetType(type);
            this.TemperatureHost.SetType(type);

            this.InitNickname();
        }

        /// <summary>
        /// Replaces only null, empty or "New Device" values, so a user-set name survives. For
        /// SlaveId 3 both Name and Nickname become "Zone-3".
        /// </summary>
        internal void InitNickname()
        {
            if (string.IsNullOrEmpty(this.Name) || this.Name == "New Device")
            {
                this.Name = $"Zone-{this.SlaveId}";
            }

            if (string.IsNullOrEmpty(this.Nickname) || this.Nickname == "New Device")
            {
                this.QuietSetNickname($"Zone-{this.SlaveId}");
            }
        }

        public override string GetLogTitle()
        {
            return LogTitle();
        }

        /// <summary>
        /// Concatenates Type, Model, a dash and Nickname with no separator between the first two,
        /// for example "Peldenor Temperature ControllerPeldenor Platinum Series-Zone-3", then
        /// passes the result through MakeValidFileName.
        /// </summary>
        internal string LogTitle()
        {
            return (this.Type + this.Model + "-" + Nickname).MakeValidFileName();
        }

        [ConfigurableProperty()]
        public byte SlaveId { get; protected set; } = 1;

        /// <summary>
        /// parameter names the gain property to write (GainProportional, GainIntegral or
        /// GainDerivative). A null or other name reaches the host's default branch, which logs and
        /// writes nothing.
        /// </summary>
        public override void SetPID(string parameter = null)
        {
            TemperatureHost.AddQueueToStream(this, new(false, Priorities.ConfigureValue, () => TemperatureHost.SetPID(this, parameter)));
        }

        /// <summary>
        /// value is in degrees; the host job converts it to the register format when the job runs,
        /// not at the time of the call.
        /// </summary>
        public override void SetCalibration(double value)
        {
            TemperatureHost.AddQueueToStream(this, new(false, Priorities.ConfigureValue, () => TemperatureHost.SetCalibration(this, value)));
        }

        #region Not Implemented

        /// <summary>
        /// The getter returns the cached base value. The setter never sets it directly: after range
        /// checks it queues a write, and the base value changes only when that job runs and the
        /// host returns the value.
        /// </summary>
        public override double TemperatureSetPoint
        {
            get => base.TemperatureSetPoint;
            set
            {
                // -273.15 itself is accepted; anything lower is logged and dropped without queuing
                // a job.
                if (value < -273.15)
                {
                    AuditLogger.Info("You cannot set temperatures below absolute zero!");
                    return;
                }

                // A value equal to SystemMaxTemperature passes, and only strictly higher values
                // are rejected.
                if (value > this.SystemMaxTemperature)
                {
                    AuditLogger.Info("Trying to set temperature above System Max Temperature of " + this.SystemMaxTemperature);
                    return;
                }

                // The lambda writes through the host and then assigns the host's return value to
                // the base property. If the host's write throws, that assignment does not happen.
                TemperatureHost.AddQueueToStream(this, new(true, Priorities.Manual_Setting_GetValue, () => base.TemperatureSetPoint = TemperatureHost.SetTemperatureSetPoint(this, value)));
            }

        }

        /// <summary>
        /// Timer callback; state is unused. UseExternalSensor is passed as updateCalibration, so
        /// TempOffsetCalibration is refreshed from the device exactly when it is about to be used
        /// below.
        /// </summary>
        public void QueueComReadToStream(object state)
        {
            TemperatureHost.AddQueueToStream(this, new(true, Priorities.ReadValue, () =>
            {
                TemperatureHost.ReadModbusStreamData(this, UseExternalSensor);
                if (UseExternalSensor)
                {
                    double ts = ExternalSensor.Temperature;
                    // Differences of 0.5 degrees or less, and NaN readings, are ignored so small
                    // noise does not cause a write on every cycle.
                    if (!Double.IsNaN(ts) && Math.Abs(ts - Temperature) > 0.5)
                    {
                        // Shifts the offset by the gap between the two sensors. Example: offset
                        // 1.0, internal 30.0, external 31.2 gives a gap of 1.2 > 0.5, so
                        // SetCalibration(2.2) is queued as a further job.
                        double ots = TempOffsetCalibration+ (ts - Temperature);
                        SetCalibration(ots);
                        OnPropertyChanged(nameof(Temperature));
                    }
                }
            }));

        }

        /// <summary>
        /// Determines if this device has a temperature sensor to read from
        /// </summary>
        public bool HaveSensor
        {
            get => _haveSensor;
            set => _haveSensor = value;
        }

        /// <summary>
        /// Both values are read through the host cast to ISerialDevice, so a controller reports the
        /// host's port and speed.
        /// </summary>
        public string ComPort => ((ISerialDevice)TemperatureHost).ComPort;
        public int BaudRate => ((ISerialDevice)TemperatureHost).BaudRate;

        private int _groupWeight;
        private bool _haveSensor = false;
        private bool _isIgnoredInGroup = false;

        /// <summary>
        /// Accepts 0 to 10 inclusive; an out-of-range value is logged and the old weight is kept
        /// with no notification.
        /// </summary>
        public int GroupWeight
        {
            get => _groupWeight;
            set
            {
                if (value < 0 || value > 10)
                {
                    AuditLogger.Warning("Group Weight must be between 0 and 1");
                    return;
                }

                SetAndNotify(ref _groupWeight, value);
            }
        }


        public bool IsErroredInGroup
        {
            get => _isIgnoredInGroup;
            set
            {
                SetAndNotify(ref _isIgnoredInGroup, value);
            }
        }


        /// <summary>
        /// Called by the host's ReadPID. It writes the backing field and raises the change
        /// notification without going through the public GainProportional property; the next two
        /// methods do the same for the integral and derivative gains.
        /// </summary>
        internal void SetGainProportional(double proportional)
        {
            gainProportional = proportional;
            OnPropertyChanged(nameof(GainProportional));
        }

        internal void SetGainIntegral(double integral)
        {
            gainIntegral = integral;
            OnPropertyChanged(nameof(GainIntegral));
        }

        internal void SetGainDerivative(double derivative)
        {
            gainDerivative = derivative;
            OnPropertyChanged(nameof(GainDerivative));
        }

        /// <summary>
        /// Assigns the base property directly, bypassing the overridden setter, so there is no
        /// range check and no queued write. It is meant for values read back from the device.
        /// </summary>
        internal void SetTemperatureSetPoint(double setValue)
        {
            base.TemperatureSetPoint = setValue;
        }

        /// <summary>
        /// Queues the device write and then calls base.Start right away; base.Start does not wait
        /// for the queued job. Stop and Autotune below follow the same pattern.
        /// </summary>
        public override void Start()
        {
            TemperatureHost.AddQueueToStream(this, new(false, Priorities.ConfigureValue, () => TemperatureHost.Start(this)));
            base.Start();
        }

        public override void Stop()
        {
            TemperatureHost.AddQueueToStream(this, new(false, Priorities.ConfigureValue, () => TemperatureHost.Stop(this)));
            base.Stop();
        }

        public override void Autotune()
        {
            TemperatureHost.AddQueueToStream(this, new(false, Priorities.ConfigureValue, () => TemperatureHost.Autotune(this)));
            base.Autotune();
        }

        #endregion
        #region IDeviceBase Implimentation

        /// <summary>
        /// The guard makes repeated calls harmless. The timer and token source are released before
        /// base disposal, so no new read can be queued through this object after it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Dispose of managed resources if disposing is true
                if (disposing)
                {
                    cts?.Cancel();
                    cts?.Dispose();
                    ComQueueTimer?.Dispose();
                    base.Dispose(true);
                }
                this.disposed = true;
            }
        }
        #endregion
        #region ITemperatureController Implimentation

        /// <summary>
        /// These explicit interface members only forward to the class's own members and add no
        /// behaviour.
        /// </summary>
        string ITemperatureController.Status { get => Status; set => Status = value; }
        double ITemperatureController.Temperature => Temperature;
        double ITemperatureController.MaxTemperature => MaxTemperature;
        double ITemperatureController.MinTemperature => MinTemperature;
        bool ITemperatureController.SystemOverTemperature => SystemOverTemperature;
        decimal ITemperatureController.DisplayLocalMaxTemperatureStpt { get => DisplayLocalMaxTemperatureStpt; set => DisplayLocalMaxTemperatureStpt = value; }
        double ITemperatureController.DisplayTemperature => DisplayTemperature;
        double ITemperatureController.DisplayTemperatureSetPoint { get => DisplayTemperatureSetPoint; set => DisplayTemperatureSetPoint = value; }
        double ITemperatureController.DisplayMaxTemperature => DisplayMaxTemperature;
        double ITemperatureController.DisplayMinTemperature => DisplayMinTemperature;
        decimal ITemperatureController.DisplayFinalTemperatureSetPoint { get => DisplayFinalTemperatureSetPoint; set  => DisplayFinalTemperatureSetPoint = value; }
        decimal ITemperatureController.DisplayTemperatureSPRampRate { get => DisplayTemperatureSPRampRate; set => DisplayTemperatureSPRampRate = value; }
        double ITemperatureController.SystemMaxTemperature { get => SystemMaxTemperature; set => SystemMaxTemperature = value; }
        bool ITemperatureController.Running { get => Running; set => Running = value; }
        ICommand ITemperatureController.StartCommand => StartCommand;
        ICommand ITemperatureController.StopCommand => StopCommand;
        bool ITemperatureController.RampControl { get => RampControl; set => RampControl = value; }
        double ITemperatureController.FinalTemperatureSetPoint { get => FinalTemperatureSetPoint; set => FinalTemperatureSetPoint = value; }
        double ITemperatureController.TemperatureSPRampRate { get => TemperatureSPRampRate; set => TemperatureSPRampRate = value; }
        ICommand ITemperatureController.AutotuneCommand => AutotuneCommand;
        ICommand ITemperatureController.RemoveExternalSensorCommand => RemoveExternalSensorCommand;
        bool ITemperatureController.Autotuning => Autotuning;
        decimal ITemperatureController.DisplayTolerancePositive => DisplayTolerancePositive;
        decimal ITemperatureController.DisplayToleranceNegative => DisplayToleranceNegative;
        double ITemperatureController.RecipeTolerance { get => RecipeTolerance; set => RecipeTolerance = value; }
        bool ITemperatureController.IsWithinTolerance { get => IsWithinTolerance; set => IsWithinTolerance = value; }
        bool ITemperatureController.IsRecipeToWait { get => IsRecipeToWait; set => IsRecipeToWait = value; }
        bool ITemperatureController.UseExternalSensor { get => UseExternalSensor; set => UseExternalSensor = value; }
        bool ITemperatureController.HasExternalSensor => HasExternalSensor;
        ITemperatureSensor ITemperatureController.ExternalSensor { get => ExternalSensor; set => ExternalSensor = value; }

        string IHostedDevice.SubDeviceIdentifier { get => SubDeviceIdentifier; set => SubDeviceIdentifier = value; }
        #endregion
    }

    /// <summary>
    /// Owns the serial Modbus master (Master) and exposes each bus operation twice: an instance
    /// method that supplies Master, and a static method that takes the controller and master.
    /// Nearly every operation logs failures through ErrorLogger; most return false or a default
    /// value, while the set point write throws after its recovery attempt fails, and SetPID's
    /// register writes are not inside a try block.
    /// </summary>
    [ConfigurableDevice(DeviceConnectType.USER_PICKS)]
    public class PeldenorTemperatureControllerHost : SerialModbusHostBase, IPeldenorTemperatureControllerHost, ISerialDevice
    {
        public bool IsHybrid = false;

        /// <summary>
        /// processAdress and setPointAddress are adjacent so one two-register read gets both. The
        /// PID registers 0x1009 to 0x100B are read as one block of three.
        /// </summary>
        internal const ushort processAdress = 0x1000;
        internal const ushort setPointAddress = 0x1001;
        internal const ushort proportionalBandAddress = 0x1009;
        internal const ushort integralTimeAddress = 0x100A;
        internal const ushort derivativeTimeAddress = 0x100B;


        internal const ushort temperatureOffsetAddress = 0x1016;

        /// <summary>
        /// These sit inside the seven-input block read from 0x810: ATSettingAddress (0x813) and
        /// controlRunStopAddress (0x814) are positions 3 and 4, matching ATSetting and
        /// controlRunStop on the controller.
        /// </summary>
        internal const ushort communicationEnabledAddress = 0x810;
        internal const ushort controlRunStopAddress = 0x814;
        internal const ushort ATSettingAddress = 0x813;

        private bool disposed;

        public override string Type { get; protected set; } = "PeldenorTemperatureControllerHost";
        public override string DisplayUnits { get; }

        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.TEMPERATURECONTROLLER;

        /// <summary>
        /// The slave address range probed by ConnectEmptySubDevices comes from startingAdress and
        /// maxAddressTries, which are handed to the base class.
        /// </summary>
        public PeldenorTemperatureControllerHost(string comPort, int baud = 9600, bool hybridMode = false, byte startingAdress = 1, byte maxAddressTries = 1)
            : base(comPort, baud, true, startingAdress, maxAddressTries)
        {
            IsHybrid = hybridMode;
            this.Name = Nickname = "PeldenorTemperatureControllerHost";
        }

        /// <summary>
        /// With no saved sub-device config, or an empty array, the host probes addresses; otherwise
        /// it builds exactly the configured controllers.
        /// </summary>
        public override IEnumerable<IModbusSlave> ConnectSubDevices(Newtonsoft.Json.Linq.JArray subDeviceConfig = null)
        {
            if (subDeviceConfig == null || subDeviceConfig.Count == 0)
            {
                return ConnectEmptySubDevices();
            }
            else
            {
                return ConnectConfigSubDevices(subDeviceConfig);
            }
        }

        /// <summary>
        /// Each pass tries the next address whether or not the last one answered, and attempt grows
        /// only on failure. So with startingAddress 1 and maxAddrTries 1, addresses 1, 2, 3 are
        /// probed until the first one that fails, and that ends the loop.
        /// </summary>
        private List<IModbusSlave> ConnectEmptySubDevices()
        {
            int attempt = 0;
            //to assist with autodiscovery of devices based on slaveId (i.e. trying loop of ports are not needed).
            byte tempAddress = startingAddress;
            while (attempt < maxAddrTries)
            {
                try
                {
                    AuditLogger.Info($"Try SlaveID: {tempAddress}");

                    var host = new PeldenorTemperatureController(this, tempAddress);

                    // IsCommunicationGood was just set by the constructor's stream read for this
                    // address, so it judges this controller alone.
                    if (host.Host.IsCommunicationGood)
                    {
                        this.Devices.Add(host);
                    }
                    else
                    {
                        host.Dispose();
                        host = null;
                        attempt++;
                    }

                }
                catch (Exception ex)
                {
                    attempt++;
                }
                // Runs after both the success and failure branches, including after an exception,
                // so the same address is never tried twice.
                tempAddress++;
            }

            AuditLogger.Info("Finished connection loop!");
            return this.Devices;
        }

        /// <summary>
        /// Each entry is handled in its own try block, so one malformed or unreachable entry is
        /// logged and skipped while the others still connect.
        /// </summary>
        private List<IModbusSlave> ConnectConfigSubDevices(Newtonsoft.Json.Linq.JArray subDeviceConfig)
        {
            foreach (Newtonsoft.Json.Linq.JObject config in subDeviceConfig)
            {
                try
                {
                    // Each property is looked up as the first element of ConfiguredProperties that
                    // has that key. A missing key makes First throw, and the exception is caught
                    // below, so that entry is skipped.
                    Newtonsoft.Json.Linq.JArray properties = (Newtonsoft.Json.Linq.JArray)config["ConfiguredProperties"];
                    byte slaveId = (byte)properties.First(t => t["SlaveId"] != null)["SlaveId"];
                    int gridPosition = (int)properties.First(t => t["GridPosition"] != null)["GridPosition"];
                    string nickname = (string)properties.First(t => t["Nickname"] != null)["Nickname"];

                    // The object initializer runs after the constructor, so the configured
                    // GridPosition and Nickname overwrite the defaults the constructor set,
                    // including the "Zone-N" nickname from InitNickname.
                    var host = new PeldenorTemperatureController(this, slaveId) { GridPosition = gridPosition, Nickname = nickname };

                    if (host.Host.IsCommunicationGood)
                    {
                        this.Devices.Add(host);
                    }
                    else
                    {
                        host.Dispose();
                        host = null;
                    }

                }
                catch(Exception ex)
                {
                    ErrorLogger.Error("Error trying to connect Peldenor Temp Controller from config", ex);
                }
            }


            AuditLogger.Info("Finished connecting configured Temperature Controllers!");
            return this.Devices;
        }

        /// <summary>
        /// Views input register and populates appropriate class properties.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public override bool ReadModbusDeviceInfo(IModbusSlave controller)
        {
            // The as cast yields null for a non-Peldenor controller; the static overload then
            // fails inside its try block and the method returns false.
            return ReadModbusDeviceInfo(controller as PeldenorTemperatureController, this.Master);
        }

        public static bool ReadModbusDeviceInfo(PeldenorTemperatureController controller, IModbusMaster master)
        {
            try
            {
                // One read of seven discrete inputs from 0x810. The switch maps positions 0 to 6
                // onto the controller's flags in order, and any extra entries in the result are
                // ignored.
                var results = master.ReadInputs(controller.SlaveId, communicationEnabledAddress, 7);
                int i = 0;
                foreach (bool result in results)
                {
                    switch (i++)
                    {
                        case 0: controller.communicationEnabled = result; break;
                        case 1: controller.displayCelcius = result; break;
                        case 2: controller.decimalPointSelection = result; break;
                        case 3: controller.ATSetting = result; break;
                        case 4: controller.controlRunStop = result; break;
                        case 5: controller.pidProgramRunStop = result; break;
                        case 6: controller.temporaryPidProgramRunStop = result; break;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the method returns before touching Running, Autotuning or Status, so
                // they keep their previous values.
                ErrorLogger.Error("Failed to Read Bit Registers", ex, "TEMPERATURE");
                return false;
            }

            AuditLogger.Info($"{controller.Nickname}: Comms? {controller.communicationEnabled}, "
                + $"C? {controller.displayCelcius}, DecPt? {controller.decimalPointSelection}, "
                + $"AT? {controller.ATSetting}, Run? {controller.controlRunStop}, "
                + $"PID_STOP? {controller.pidProgramRunStop}, TEMP_PID_STOP? {controller.temporaryPidProgramRunStop}");

            // Status is derived from the two flags: run on with autotune on gives "Autotuning...",
            // run on with autotune off gives "Running", and run off gives "Stopped" whatever the
            // autotune flag is.
            controller.Running = controller.controlRunStop;
            controller.Autotuning = controller.ATSetting;
            controller.Status = controller.controlRunStop ? controller.ATSetting ? "Autotuning..." : "Running" : "Stopped";

            return true;
        }

        public bool EnableCommunication(PeldenorTemperatureController controller)
        {
            return EnableCommunication(controller, Master);
        }

        /// <summary>
        /// Sets the comms coil and then re-reads all flags. The return value is the flag as read
        /// back, not whether the write succeeded.
        /// </summary>
        public static bool EnableCommunication(PeldenorTemperatureController controller, IModbusMaster master)
        {
            AuditLogger.Info($"{controller.Nickname}: Try to enable communication");

            try
            {
                master.WriteSingleCoil(controller.SlaveId, communicationEnabledAddress, true);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the re-read below still runs, and if it fails
                // too, the previous flag value is returned.
                ErrorLogger.Error("Failed to Write to communication enabled register (0x810)", ex, "TEMPERATURE");
            }

            ReadModbusDeviceInfo(controller, master);

            return controller.communicationEnabled;
        }

        /// <summary>
        /// Stores the outcome in IsCommunicationGood, which the connect loops inspect after
        /// constructing each controller.
        /// </summary>
        public override bool ReadModbusStreamData(IModbusSlave controller, bool updateCalibration)
        {
            IsCommunicationGood = ReadModbusStreamData((PeldenorTemperatureController)controller, Master, updateCalibration);
            return IsCommunicationGood;
        }

        public static bool ReadModbusStreamData(PeldenorTemperatureController controller, IModbusMaster master, bool updateCalibration)
        {
            ushort startAddress = processAdress;
            // 0x1001 - 0x1000 + 1 = 2 registers: index 0 is the process value and index 1 is the
            // set point, matching the offsets computed below.
            var numReg = setPointAddress - startAddress + 1;

            ushort[] result;

            //Read holding registers (FC03)
            try
            {
                result = master.ReadHoldingRegisters(controller.SlaveId, startAddress, (ushort)numReg);
            }
            catch(TimeoutException ex)
            {
                // A timeout is treated as "no slave at this address" and logged as a notice rather
                // than an error, which is the normal outcome while probing addresses.
                AuditLogger.Notice($"Modbus SlaveID {controller.SlaveId} not found on {controller.ComPort}", "TEMPERATURE");
                return false;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Failed to Read Holding Registers (Slave: {controller.SlaveId}, Start: {startAddress}, Number: {numReg})", ex, "TEMPERATURE");
                return false;
            }

            controller.Temperature = (double)(result[processAdress - startAddress]).ConvertSignedBoundUshortToFloat();
            // Keep the write cache in step with the register held by the device.
            controller.lastTemperatureSetPointShort = result[setPointAddress - startAddress];

            //only adjust temperature set point if not running. tunning a running device will change set point back to the steady state stage which is not
            //ideal in this case. But, also no need to adjust set point in this case either

            if (!controller.RampControl || !controller.Running)
            {
                controller.SetTemperatureSetPoint((result[setPointAddress - startAddress]).ConvertSignedBoundUshortToFloat());
            }
            // Runs on every stream read whether or not the set point was taken from the device
            // above.
            controller.DoTemperatureRamp();

            // Not forced, so in most cycles this returns at once; gains are fetched only when the
            // interval in ReadPID has passed.
            ReadPID(controller, master);

            // Offset read only when requested; the constructor passes false and the timer job
            // passes UseExternalSensor.
            if (updateCalibration)
            {
                controller.TempOffsetCalibration = GetCalibration(controller, master);
            }

            return true;
        }

        public void Start(PeldenorTemperatureController controller)
        {
            Start(controller, Master);
        }

        /// <summary>
        /// Writes the run coil and then re-reads the flags, so Running and Status follow what the
        /// device reports. A failed write is logged and the re-read still runs.
        /// </summary>
        public static void Start(PeldenorTemperatureController controller, IModbusMaster master)
        {
            AuditLogger.Info($"{controller.Nickname}: Run");
            try
            {
                master.WriteSingleCoil(controller.SlaveId, controlRunStopAddress, true);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Failed to Write to control Run Stop register (0x814)", ex, "TEMPERATURE");
            }
            ReadModbusDeviceInfo(controller, master);
        }

        public void Stop(PeldenorTemperatureController controller)
        {
            Stop(controller, Master);
        }

        /// <summary>
        /// Same write-then-reread sequence as Start, with the run coil set to false.
        /// </summary>
        public static void Stop(PeldenorTemperatureController controller, IModbusMaster master)
        {
            AuditLogger.Info($"{controller.Nickname}: Stop");
            try
            {
                master.WriteSingleCoil(controller.SlaveId, controlRunStopAddress, false);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Failed to Write to control Run Stop register (0x814)", ex, "TEMPERATURE");
            }
            ReadModbusDeviceInfo(controller, master);
        }

        public void Autotune(PeldenorTemperatureController controller)
        {
            Autotune(controller, Master);
        }

        /// <summary>
        /// Sets the autotune coil and re-reads the flags. Only true is ever written here; the flag
        /// clears when a later read reports the device has finished.
        /// </summary>
        public static void Autotune(PeldenorTemperatureController controller, IModbusMaster master)
        {
            AuditLogger.Info($"{controller.Nickname}: Autotune");
            try
            {
                master.WriteSingleCoil(controller.SlaveId, ATSettingAddress, true);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("Failed to Write to control Autotune register (0x813)", ex, "TEMPERATURE");
            }
            ReadModbusDeviceInfo(controller, master);
        }

        /// <summary>
        /// Get the calibration offset for the chamber's internal temperature sensor.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public double GetCalibration(PeldenorTemperatureController controller)
        {
            // Delegates to the static overload with this host's Master.
            return GetCalibration(controller, Master);
        }

        /// <summary>
        /// Get the calibration offset for the chamber's internal temperature sensor.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public static double GetCalibration(PeldenorTemperatureController controller, IModbusMaster master)
        {
            // Reads one holding register and converts it with ConvertSignedBoundUshortToFloat.
            try
            {
                ushort[] result = master.ReadHoldingRegisters(controller.SlaveId, temperatureOffsetAddress, 1);
                return result[0].ConvertSignedBoundUshortToFloat();
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Failed to set temperature calibration offset register {temperatureOffsetAddress}", ex, "TEMPERATURE");
                // A failed read yields 0.0, which the stream read then stores as
                // TempOffsetCalibration in place of the previous value.
                return 0.0;
            }
        }

        /// <summary>
        /// Delegates to the static overload with this host's Master.
        /// </summary>
        public bool SetCalibration(PeldenorTemperatureController controller, double offset)
        {
            return SetCalibration(controller, Master, offset);
        }

        /// <summary>
        /// Sets the calibration offset for the chamber's internal temperature sensor.
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="master"></param>
        /// <param name="offset">12 Bit signed holding integer for internal temperature sensor calibration of -50 ~ +50 °C.</param>
        /// <returns></returns>
        public static bool SetCalibration(PeldenorTemperatureController controller, IModbusMaster master, double offset)
        {
            // The degrees value is narrowed to float and converted by
            // ConvertFloatToSignedBoundUshort before the write. Returns true only when the write
            // call completes without an exception.
            try
            {
                AuditLogger.Info($"{controller.Nickname}: Setting Temp calibration offset to {offset}");
                ushort offsetu = ((float)offset).ConvertFloatToSignedBoundUshort();
                master.WriteSingleRegister(controller.SlaveId, temperatureOffsetAddress, offsetu);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Failed to set temperature calibration offset register {temperatureOffsetAddress}", ex, "TEMPERATURE");
                return false;
            }
        }

        /// <summary>
        /// force bypasses the time limit, as SetPID does for its read-back.
        /// </summary>
        public bool ReadPID(PeldenorTemperatureController controller, bool force = false)
        {
            return ReadPID(controller, Master, force);
        }

        /// <summary>
        /// Reads the PID gains, at most every few seconds while autotuning and otherwise every 2 minutes.
        /// </summary>
        /// <param name="controller"></param>
        /// <returns></returns>
        public static bool ReadPID(PeldenorTemperatureController controller, IModbusMaster master, bool force = false)
        {
            //Autotune variable access slows down responsiveness.  
            //Reduce updates during an autotune attempt and then restore normal updates after updating a few times.
            //maybe necessary on real chambers!
            int updateRate = (controller.Autotuning) ? 5 : 120;

            // updateRate is 5 while autotuning and 120 otherwise, in HALib.UnixTime units. A fetch
            // at 1000 with updateRate 120 allows the next fetch only once UnixTime exceeds 1120.
            if (force || controller.lastPIDfetch + updateRate < HALib.UnixTime()) //only grab PID every 2 minutes
            {
                // While autotuning, the flags are also refreshed, so Autotuning drops back and the
                // longer interval resumes once the device reports autotune off.
                if(controller.Autotuning)
                    ReadModbusDeviceInfo(controller, master);

                try
                {
                    var result = master.ReadHoldingRegisters(controller.SlaveId, proportionalBandAddress, 3);

                    var p = result[0];
                    var i = result[1];
                    var d = result[2];

                    if (controller.GainProportional != p * 0.1) controller.SetGainProportional(p * 0.1);
                    if (controller.GainIntegral != i) controller.SetGainIntegral(i);
                    if (controller.GainDerivative != d) controller.SetGainDerivative(d);

                    // The timestamp advances only after a successful read, so a failed read is
                    // retried on the next stream cycle.
                    controller.lastPIDfetch = (long)HALib.UnixTime();
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorLogger.Error($"Failed to Read Holding Registers (Slave: {controller.SlaveId}, Start: {proportionalBandAddress}, Number 3)", ex, "TEMPERATURE");
                    return false;
                }
            }
            else
            {
                // Returning false here means "skipped", which callers cannot tell from a failed
                // read.
                return false;
            }
        }

        public bool SetPID(PeldenorTemperatureController controller, string parameter = null)
        {
            return SetPID(controller, Master, parameter);
        }

        /// <summary>
        /// Pass in GainIntegral or GainDerivative for I and D.  Otherwise set P
        /// </summary>
        /// <param name="controller"></param>
        /// <param name="master"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static bool SetPID(PeldenorTemperatureController controller, IModbusMaster master, string parameter = null)
        {
            // val holds the gain before the write so it can be compared with the value read back
            // afterwards.
            double val;
            switch (parameter)
            {
                case nameof(PeldenorTemperatureController.GainProportional):
                    val = controller.GainProportional;
                    UInt16 p = (ushort)Math.Round(controller.GainProportional * 10);
                    master.WriteSingleRegister(controller.SlaveId, proportionalBandAddress, p);
                    break;
                case nameof(PeldenorTemperatureController.GainIntegral):
                    val = controller.GainIntegral;
                    UInt16 i = (ushort)controller.GainIntegral;
                    master.WriteSingleRegister(controller.SlaveId, integralTimeAddress, i);
                    break;
                case nameof(PeldenorTemperatureController.GainDerivative):
                    val = controller.GainDerivative;
                    UInt16 d = (ushort)controller.GainDerivative;
                    master.WriteSingleRegister(controller.SlaveId, derivativeTimeAddress, d);
                    break;
                default:
                    {
                        AuditLogger.Info("Invalid parameter supplied to SetPID!");
                        return false;
                    }
            }

            // Forced read-back so the written value can be verified.
            if (!ReadPID(controller, master, true)) return false;

            // The result is true only when the re-read gain equals val, the value held before the
            // write.
            switch (parameter)
            {
                case nameof(PeldenorTemperatureController.GainProportional):
                    return (val == controller.GainProportional);
                case nameof(PeldenorTemperatureController.GainIntegral):
                    return (val == controller.GainIntegral);
                case nameof(PeldenorTemperatureController.GainDerivative):
                    return (val == controller.GainDerivative);
                default:
                    {
                        AuditLogger.Info("Invalid parameter supplied to SetPID!");
                        return false;
                    }
            }

        }

        /// <summary>
        /// Delegates to the static overload with this host's Master.
        /// </summary>
        public double SetTemperatureSetPoint(PeldenorTemperatureController controller, double value)
        {
            return SetTemperatureSetPoint(controller, Master, value);
        }

        /// <summary>
        /// Returns the requested degrees value, not the register value, and the controller's queued
        /// job stores that return as the new base set point.
        /// </summary>
        public static double SetTemperatureSetPoint(PeldenorTemperatureController controller, IModbusMaster master, double value)
        {
            try
            {
                // The set point register holds tenths: 37.25 rounds to 373. Negative values are
                // stored as 16-bit two's complement.
                UInt16 valueShort = unchecked((UInt16)(int)Math.Round(value * 10));

                // A write is skipped when the scaled value equals the last one written or read
                // from the device, so repeated ramp steps with the same tenths value cost no bus
                // traffic.
                if (valueShort == controller.lastTemperatureSetPointShort) return value;

                // Each write is logged only when ramp control is off, so ramped set point changes
                // do not add an audit line per step.
                if(!controller.RampControl)
                {
                    AuditLogger.Info($"Set Temperature on {controller.Nickname} to {value} (slaveId: {controller.SlaveId}, address: {setPointAddress:X4}, setReg: {valueShort})");
                }
                master.WriteSingleRegister(controller.SlaveId, setPointAddress, valueShort);
                controller.lastTemperatureSetPointShort = valueShort;
                return value;
            }
            catch (Exception ex)
            {
                // Recovery path: re-read the flags, and if communication is disabled try to enable
                // it. The call retries itself once only when comms went from disabled to enabled,
                // so a second failure with comms enabled throws instead of recursing again.
                ErrorLogger.Error("Failed to write register!", ex, "TEMPERATURE");
                ReadModbusDeviceInfo(controller, master);
                bool wasEnabled = controller.communicationEnabled;
                if (!controller.communicationEnabled) EnableCommunication(controller, master);
                if (!wasEnabled && controller.communicationEnabled) return SetTemperatureSetPoint(controller, master, value);
                throw new Exception("Failed to set temperature!");
            }

        }

        /// <summary>
        /// The host's Name and Nickname follow the type, so "Oven" gives "Oven-Temp-Host".
        /// </summary>
        public override void SetType(string type)
        {
            base.SetType(type);
            this.Name = this.Nickname = $"{type}-Temp-Host";
        }

        /// <summary>
        /// A null ComPort value keeps the current port and an unparsable BaudRate is ignored. The
        /// whole dictionary, including these two keys, is then passed to the base class.
        /// </summary>
        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            if (propertyValues == null) return;

            foreach (var prop in propertyValues)
            {
                switch (prop.Key)
                {
                    case nameof(ComPort): ComPort = prop.Value ?? ComPort; break;
                    case nameof(BaudRate):
                        int baud;
                        if (int.TryParse(prop.Value, out baud)) BaudRate = baud; break;
                }
            }

            base.ConfigureProperties(propertyValues);
        }

        /// <summary>
        /// Returns ComPort and BaudRate as text in the form ConfigureProperties parses, so saved
        /// values load back unchanged; other names go to the base class.
        /// </summary>
        public override string GetSaveableValue(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(ComPort): return ComPort;
                case nameof(BaudRate): return BaudRate.ToString();
            }

            return base.GetSaveableValue(propertyName);
        }

        /// <summary>
        /// Port and baud rate have no physical unit; other names go to the base class.
        /// </summary>
        public override Units.Type GetPropertyUnits(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(ComPort): return Units.Type.NONE;
                case nameof(BaudRate): return Units.Type.NONE;
            }

            return base.GetPropertyUnits(propertyName);
        }

        #region IDeviceBase Implimentation

        /// <summary>
        /// Sport is closed and disposed before base disposal; the disposed flag stops a second call
        /// from touching it again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Dispose of managed resources if disposing is true
                if (disposing)
                {
                    this.Sport.Close();
                    this.Sport.Dispose();
                    base.Dispose(true);
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// These explicit interface members forward to the public members of the same names.
        /// </summary>
        bool IPeldenorTemperatureControllerHost.IsStreaming => (IsStreaming);
        string ISerialDevice.ComPort => this.ComPort;

        int ISerialDevice.BaudRate => this.BaudRate;

        #endregion

    }
}
