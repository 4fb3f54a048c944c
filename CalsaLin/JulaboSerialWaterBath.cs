/*
 * Drives a Julabo bath over a serial port as a temperature controller. The constructor opens the
 * port and starts a thread-pool timer. Each tick reads the status and the bath temperature. On
 * every tenth tick it also reads heating power, setpoint 1, the excess-temperature setpoint, the
 * warning limits and the pump stage, and each tick ends by running the base temperature ramp. All
 * port traffic goes through SendSerial under one lock, so polling ticks and setpoint writes from
 * other threads cannot interleave a command with another command's reply. Configuration, saving,
 * logging and property-list members expose the port settings and the extra readings.
 */
using GeneralServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.Serial)]
    public class JulaboSerialWaterBath : TemperatureControllerBase, ITemperatureController, ISerialDevice
    {
        public override string Type { get; protected set; }

        /// <summary>
        /// Held for the whole of a write-then-read in SendSerial, so each reply is paired with its
        /// own command. System.Threading.Timer can start a new tick while a slow one is still
        /// running, so this lock also keeps overlapping ticks in order.
        /// </summary>
        private readonly object serial_lock = new object();
        /// <summary>
        /// Pause, in milliseconds, between writing setpoint 1 and selecting it as the active
        /// setpoint.
        /// </summary>
        private const int writeComDelay = 250;
        /// <summary>
        /// Wait, in milliseconds, before SendSerial returns empty because the port is closed.
        /// </summary>
        private const int readComDelay = 50;
        /// <summary>
        /// Sets the slow-read cadence in PollingTimerCallback (once per 10 ticks). The GroupWeight
        /// setter also uses it as its upper bound.
        /// </summary>
        private const int long_poll_wait_count = 10;

        private System.Threading.Timer pollingTimer;
        /// <summary>
        /// Counts ticks for the slow-read cadence. It starts at 0, so the first tick does the slow
        /// reads.
        /// </summary>
        private int pollCount;

        /// <summary>
        /// SendSerial stops reading once the response contains any of these strings, and otherwise
        /// runs until its iteration cap. A reply ends with "\r\n", so a read ends with its line.
        /// </summary>
        private readonly List<string> PossibleTerminators = new List<string>()
        {
            "out_mode_01", "out_mode_04", "out_mode_05", "out_mode_08",
            "out_sp_00", "out_sp_01", "out_sp_02", "out_sp_03", "out_sp_04",
            "out_par_06", "out_par_07", "out_par_08", "out_par_09", "out_par_10", "out_par_11", "out_par_12", "out_par_13", "out_par_14", "out_par_15", "out_par_16",
            "\r\n"
        };

        /// <summary>
        /// ComPort and BaudRate pass straight through to this object and keep no copy of their own.
        /// It must exist before either property is used; the constructor creates it first.
        /// </summary>
        protected SerialDevice Serial;
        [ConfigurableProperty]
        public string ComPort
        {
            get => Serial.ComPort;
            set => Serial.ComPort = value;
        }

        [ConfigurableProperty]
        public int BaudRate
        {
            get => Serial.BaudRate;
            set => Serial.BaudRate = value;
        }

        private bool disposed = false;

        /// <summary>
        /// Opens the port (one command a line, ended by a carriage return) and starts polling the
        /// bath once a second.
        /// </summary>
        public JulaboSerialWaterBath(string comPort, int baud)
        {
            Nickname = Name = "Julabo Water Bath";
            BrandName = "Julabo";

            Serial = new SerialDevice();
            Serial.SetupSerial(comPort, baud, "\r");

            // pollingTimer is still null at this point, so the setter's Change call is skipped.
            // StartStreaming then creates the timer with a 1000 ms period.
            PollingTime = 1000;
            StartStreaming();
        }

        #region class method implementations

        public override void Start()
        {
            // No reply is read. Running changes only when a later status poll parses code 1 or 3.
            SendSerial(JulaboMESerialConstants.SET_START_UNIT_CMD, false);
        }

        public override void Stop()
        {
            SendSerial(JulaboMESerialConstants.SET_STOP_UNIT_CMD, false);
        }

        public override void Autotune()
        {
            base.Autotune();
        }

        public override string GetLogTitle()
        {
            // Concatenates Type, Model, a dash and Nickname, then passes the result through
            // HALib.MakeValidFileName.
            return HALib.MakeValidFileName(Type + Model + "-" + Nickname);
        }

        public void StartStreaming()
        {
            // A due time of 0 runs the first tick immediately, even if the port is not open yet.
            // In that case each SendSerial returns empty and no reading is updated.
            pollingTimer = new System.Threading.Timer(PollingTimerCallback, null, 0, PollingTime);
        }

        #endregion

        /// <summary>
        /// Writes one command line and, when get_result is true, polls ReadExisting until the
        /// collected text contains a terminator or 1000 passes have run. An empty read sleeps 1 ms
        /// before the next pass. On reaching the cap it returns whatever arrived, possibly empty.
        /// The reply is not trimmed: "25.30\r\n" still parses, because double.TryParse allows
        /// trailing whitespace by default.
        /// </summary>
        private string SendSerial(string CommandMessage, bool get_result = true)
        {
            lock (serial_lock)
            {
                if (!Serial.VerifyOpen())
                {
                    AuditLogger.Warning("Julabo Serial Port not open", LogCategories.TEMP_CTRL);
                    // The wait happens inside the lock, so any other caller is also held back for
                    // those 50 ms.
                    System.Threading.Tasks.Task.Delay(readComDelay).Wait();
                    return string.Empty;
                }

                Serial.sport.WriteLine(CommandMessage);
                // Set commands return immediately after the write, so any reply they produce stays
                // in the port buffer.
                if (!get_result)
                {
                    return string.Empty;
                }

                string response = string.Empty;
                string read = string.Empty;
                // The condition is tested before the first read. The response starts empty, so at
                // least one read always happens.
                for (int i = 0, ctr = 1000; !PossibleTerminators.Any(s => response.Contains(s)) && i < ctr; i++)//just block and wait
                {
                    read = Serial.sport.ReadExisting();
                    if (read != string.Empty)
                    {
                        response += read;
                    }
                    else
                    {

                        Thread.Sleep(1);
                    }
                }

                return response;

            }
        }

        public void PollingTimerCallback(object? state)
        {
            try
            {
                var response = SendSerial(JulaboMESerialConstants.READ_STATUS_CMD);
                // ParseSerialStatus also updates Running as a side effect when the code is a known
                // status.
                StatusMessage = ParseSerialStatus(response);

                // If the reply is empty or not a number, Temperature keeps its previous value. The
                // slow reads below follow the same rule.
                if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_BATH_TEMP_CMD), out var result))
                    Temperature = result;

                // pollCount is incremented after the test: ticks with counts 0, 10, 20 and so on
                // do the slow reads, and ticks 1 to 9 skip them.
                if (pollCount++ % long_poll_wait_count == 0)
                {
                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_HEAT_PWR_CMD), out var heatpwr))
                        HeatingPower = heatpwr;

                    // Assigning the base property bypasses this class's setter. The value read
                    // back is stored without being written to the bath again.
                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_STPT_1_CMD), out var stpt1))
                        base.TemperatureSetPoint = stpt1;

                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_EXCESS_TEMP_STPT_CMD), out var excess))
                        ExcessHeatTempStpt = excess;

                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_HIGH_TEMP_LIMIT_CMD), out var high))
                        HighTempWarningLimit = high;

                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_LOW_TEMP_LIMIT_CMD), out var low))
                        LowTempWarningLimit = low;

                    if (double.TryParse(SendSerial(JulaboMESerialConstants.READ_PUMP_STAGE_CMD), out var pumpstg))
                        PumpPressureStage = pumpstg;
                }
            }
            catch (Exception ex)
            {
                // Polling stops for good once the timer is disposed. Readings taken before the
                // exception keep their values.
                ErrorLogger.Error("Error in JulaboSerialWaterBath PollingTimerCallback. Polling disabled, need to disconnect and reconnect device", ex, LogCategories.NETWORK, true);
                pollingTimer?.Dispose();
            }

            // This line is outside the try block, so it also runs on the tick whose exception
            // disposed the timer.
            DoTemperatureRamp();

        }

        /// <summary>
        /// An empty reply, such as one from a closed port, gives "Invalid response.". A reply
        /// starting with "-" is looked up in JulaboMESerialErrors. Otherwise the leading digits are
        /// looked up in JulaboMESerialStatus: "03 ..." gives 3, which is Remote_Start, sets Running
        /// to true and returns "Remote Start". An unknown code returns "Invalid status code
        /// format." and leaves Running unchanged.
        /// </summary>
        public string ParseSerialStatus(string response)
        {
            string ret = "Invalid status code format.";
            if (string.IsNullOrEmpty(response))
                return "Invalid response.";

            if (response.TrimStart().StartsWith("-"))
            {
                var numberString = new string(response.TrimStart('-').TakeWhile(char.IsDigit).ToArray());
                if (int.TryParse(numberString, out int error) && Enum.IsDefined(typeof(JulaboMESerialErrors), error))
                {
                    var julaboError = (JulaboMESerialErrors)error;
                    ret = $"{error} {julaboError.ToString()} : {julaboError.Description()}";
                }
            }
            else
            {
                var numString = new string(response.TakeWhile(char.IsDigit).ToArray());
                if (int.TryParse(numString, out int code) && Enum.IsDefined(typeof(JulaboMESerialStatus), code))
                {
                    var julabocode = (JulaboMESerialStatus)code;

                    if (julabocode == JulaboMESerialStatus.Manual_Start || julabocode == JulaboMESerialStatus.Remote_Start)
                        Running = true;
                    else if (julabocode == JulaboMESerialStatus.Manual_Stop || julabocode == JulaboMESerialStatus.Remote_Stop)
                        Running = false;

                    ret = julabocode.Description();
                }

            }

            return ret;
        }

        #region iDisposable 

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The serial port is disposed before the timer, and base disposal runs only on
                    // this path. When disposing is false, only the flag is set. The flag makes any
                    // later call a no-op.
                    Serial.Dispose();
                    pollingTimer?.Dispose();
                    base.Dispose(true);
                }

                disposed = true;
            }
        }
        #endregion

        public override string GetSaveableValue(string propertyName)
        {
            // The baud rate is saved as text; ConfigureProperties parses it back with
            // int.TryParse. Unknown names go to the base class.
            return propertyName switch
            {
                nameof(ComPort) => this.ComPort,
                nameof(BaudRate) => this.BaudRate.ToString(),
                _ => base.GetSaveableValue(propertyName)
            };
        }

        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {

            // The tuple element names here differ from those in the return type. Tuples convert by
            // position, so the class name becomes DisplayName and false becomes
            // ParticularInstrumentSource.
            var extended = new Dictionary<string, (bool Used, Units.Type Units, string Instrument, bool IsReadOnly)>
            {
                { nameof(HeatingPower), (true, Units.Type.Decimal, nameof(JulaboSerialWaterBath), false) },
                { nameof(ExcessHeatTempStpt), (true,Units.Type.Celcius, nameof(JulaboSerialWaterBath), false) },
                { nameof(HighTempWarningLimit), (true,Units.Type.Celcius, nameof(JulaboSerialWaterBath), false) },
                { nameof(LowTempWarningLimit), (true,Units.Type.Celcius, nameof(JulaboSerialWaterBath), false) },
                { nameof(PumpPressureStage), (true, Units.Type.Decimal, nameof(JulaboSerialWaterBath), false) },
            };

            // ToDictionary throws on a duplicate key, so none of these five names may already
            // appear in the base list.
            return base.GetDetailedPropertiesList().Concat(extended).ToDictionary(x => x.Key, x => x.Value);
        }

        public override double GetLogMeasurement(string key)
        {
            // The keys match the five entries added in GetDetailedPropertiesList; any other key
            // goes to the base class.
            return key switch
            {
                nameof(ExcessHeatTempStpt) => this.ExcessHeatTempStpt,
                nameof(HeatingPower) => this.HeatingPower,
                nameof(HighTempWarningLimit) => this.HighTempWarningLimit,
                nameof(LowTempWarningLimit) => this.LowTempWarningLimit,
                nameof(PumpPressureStage) => this.PumpPressureStage,

                _ => base.GetLogMeasurement(key)
            };
        }

        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            // Entries are applied in dictionary order. A null ComPort value keeps the current
            // port, and an unparsable baud rate is ignored. The whole dictionary, including these
            // two keys, is then passed to the base class. An exception is logged and not rethrown,
            // and any entries after the one that threw are not applied.
            if (propertyValues == null) return;

            try
            {
                foreach (var pair in propertyValues)
                {
                    switch (pair.Key)
                    {
                        case nameof(ComPort):
                            this.ComPort = pair.Value ?? this.ComPort;
                            break;
                        case nameof(BaudRate):
                            if (int.TryParse(pair.Value, out var b))
                                this.BaudRate = b;
                            break;
                    }
                }

                base.ConfigureProperties(propertyValues);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Error configuring properties for {this.Nickname}", ex, GeneralServices.LogCategories.TEMP_CTRL, true);
            }

        }

        #region extended properties
        private int _pollingTime;
        private string _statusMessage;

        private double _heatingPower;
        private double _excessHeatTempStpt;
        private double _highTempWarningLimit;
        private double _lowTempWarningLimit;
        private double _pumpPressureStage;
        private int _groupWeight;
        private bool _isIgnoredInGroup;
        /// <summary>
        /// Rejects values below -273.15 or above SystemMaxTemperature, logging the reason and
        /// keeping the old setpoint. Otherwise it stores the value rounded to two places, so 25.456
        /// becomes 25.46. If the port is open, it writes "out_sp_00 25.46", waits 250 ms, then
        /// selects setpoint 1. If the port is closed, the value is only stored locally.
        /// </summary>
        public override double TemperatureSetPoint
        {
            get => base.TemperatureSetPoint; set
            {
                if (value < -273.15)
                {
                    AuditLogger.Info("You cannot set temperatures below absolute zero!", LogCategories.GENERAL);
                    return;
                }
                else if (value > this.SystemMaxTemperature)
                {
                    AuditLogger.Info($"Trying to set temperature above System Max Temperature of {this.SystemMaxTemperature}", LogCategories.GENERAL);
                    return;
                }

                base.TemperatureSetPoint = Math.Round(value, 2);

                if (Serial?.sport?.IsOpen == true)
                {
                    // Each SendSerial call takes the lock separately, and the sleep runs outside
                    // it, so a polling read can run between the two writes.
                    SendSerial(JulaboMESerialConstants.SET_TEMP_STPT_1_CMD + Math.Round(value, 2), false);
                    Thread.Sleep(writeComDelay);
                    SendSerial(JulaboMESerialConstants.SET_STPT_1_CONTROL_CMD, false);
                }
            }
        }

        public int PollingTime
        {
            get => _pollingTime;
            set
            {
                SetAndNotify(ref _pollingTime, value);
                // Change with a due time of 0 runs a tick at once and then repeats at the new
                // period. Before the constructor creates the timer, this call is skipped.
                pollingTimer?.Change(0, PollingTime);
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetAndNotify(ref _statusMessage, value);
        }
        public double HeatingPower
        {
            get => _heatingPower;
            set => SetAndNotify(ref _heatingPower, value);
        }
        public double ExcessHeatTempStpt
        {
            get => _excessHeatTempStpt; set => SetAndNotify(ref _excessHeatTempStpt, value);
        }
        public double HighTempWarningLimit { get => _highTempWarningLimit; set => SetAndNotify(ref _highTempWarningLimit, value); }
        public double LowTempWarningLimit { get => _lowTempWarningLimit; set => SetAndNotify(ref _lowTempWarningLimit, value); }
        public double PumpPressureStage { get => _pumpPressureStage; set => SetAndNotify(ref _pumpPressureStage, value); }
        public int GroupWeight
        {
            get => _groupWeight;
            set
            {
                // The accepted range is 0 to 10 inclusive. An out-of-range value is logged and the
                // old weight is kept.
                if (value < 0 || value > long_poll_wait_count)
                {
                    AuditLogger.Warning("Group Weight must be between 0 and 10", LogCategories.GENERAL);
                    return;
                }

                SetAndNotify(ref _groupWeight, value);
            }
        }

        public bool IsErroredInGroup { get => _isIgnoredInGroup; set => SetAndNotify(ref _isIgnoredInGroup, value); }
        #endregion


        #region ITemperatureController forced implementations

        /// <summary>
        /// Every member below forwards to the base class, so callers using the interface see
        /// exactly the base class's values and commands.
        /// </summary>
        string ITemperatureController.Status { get => base.Status; set => base.Status = value; }
        double ITemperatureController.Temperature => base.Temperature;
        double ITemperatureController.MaxTemperature => base.MaxTemperature;
        double ITemperatureController.MinTemperature => base.MinTemperature;
        bool ITemperatureController.SystemOverTemperature => base.SystemOverTemperature;

        decimal ITemperatureController.DisplayLocalMaxTemperatureStpt { get => base.DisplayLocalMaxTemperatureStpt; set => base.DisplayLocalMaxTemperatureStpt = value; }
        double ITemperatureController.DisplayTemperature => base.DisplayTemperature;
        double ITemperatureController.DisplayTemperatureSetPoint { get => base.DisplayTemperatureSetPoint; set => base.DisplayTemperatureSetPoint = value; }
        double ITemperatureController.DisplayMaxTemperature => base.DisplayMaxTemperature;
        double ITemperatureController.DisplayMinTemperature => base.DisplayMinTemperature;
        decimal ITemperatureController.DisplayFinalTemperatureSetPoint { get => base.DisplayFinalTemperatureSetPoint; set => base.DisplayFinalTemperatureSetPoint = value; }
        decimal ITemperatureController.DisplayTemperatureSPRampRate { get => base.DisplayTemperatureSPRampRate; set => base.DisplayTemperatureSPRampRate = value; }
        double ITemperatureController.SystemMaxTemperature { get => base.SystemMaxTemperature; set => base.SystemMaxTemperature = value; }
        bool ITemperatureController.Running { get => base.Running; set => base.Running = value; }

        ICommand ITemperatureController.StartCommand => base.StartCommand;
        ICommand ITemperatureController.StopCommand => base.StopCommand;


        bool ITemperatureController.RampControl { get => base.RampControl; set => base.RampControl = value; }
        double ITemperatureController.FinalTemperatureSetPoint { get => base.FinalTemperatureSetPoint; set => base.FinalTemperatureSetPoint = value; }
        double ITemperatureController.TemperatureSPRampRate { get => base.TemperatureSPRampRate; set => base.TemperatureSPRampRate = value; }

        ICommand ITemperatureController.AutotuneCommand => base.AutotuneCommand;
        ICommand ITemperatureController.RemoveExternalSensorCommand => base.RemoveExternalSensorCommand;
        bool ITemperatureController.Autotuning => base.Autotuning;
        decimal ITemperatureController.DisplayTolerancePositive => base.DisplayTolerancePositive;
        decimal ITemperatureController.DisplayToleranceNegative => base.DisplayToleranceNegative;
        double ITemperatureController.RecipeTolerance { get => base.RecipeTolerance; set => base.RecipeTolerance = value; }
        bool ITemperatureController.IsWithinTolerance { get => base.IsWithinTolerance; set => base.IsWithinTolerance = value; }
        bool ITemperatureController.IsRecipeToWait { get => base.IsRecipeToWait; set => base.IsRecipeToWait = value; }
        bool ITemperatureController.UseExternalSensor { get => base.UseExternalSensor; set => base.UseExternalSensor = value; }
        bool ITemperatureController.HasExternalSensor => base.HasExternalSensor;
        ITemperatureSensor ITemperatureController.ExternalSensor { get => base.ExternalSensor; set => base.ExternalSensor = value; }
        #endregion
    }

}
