using System;
using System.Collections.Generic;
using System.Diagnostics;
using CalsaLin;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GeneralServices;
using System.IO.Ports;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.SERIAL)]
    public class ZeissXcite : LightSourceBase, ILightSource, ISerialDevice
    {
        private bool disposed = false;
        private readonly Stopwatch openShutterStopWatch = new Stopwatch();
        private readonly Stopwatch closeShutterStopWatch = new Stopwatch();
        public override string Type { get; protected set; }
        public override string GetLogTitle() { return LogTitle(); }
        internal string LogTitle() { return HALib.MakeValidFileName(Type + this.Model + "-" + Nickname); }

        public override void SetType(string type)
        {
            base.SetType(type);
            InitNickname();
        }

        internal void InitNickname()
        {
            Name = Nickname = Type;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)// get rid of managed resources
                {
                    // The lamp is switched off while the port is still open, so it does not stay
                    // lit after the driver releases the port.
                    SendSerial("xx"); //turn the lamp off
                    Serial.CloseSerial();
                    Serial.Dispose();
                    Serial = null;
                    base.Dispose(disposing);
                }
                disposed = true;
            }
        }

        public void UpdateUnit()
        {
            this.SoftwareVersion = GetSoftwareVersion();
            this.SerialNumber = GetSerialNumber();
            this.ManufactureDate = GetManufactureDate();
            // UV mode is read after the identity queries; a reply that is not "true" or "false"
            // counts as off.
            this.UVMode = GetUVMode();
            // The status is read for its side effect of updating Alarm, Lamp, Shutter and
            // LampReady; the raw value is not needed here.
            _ = GetUnitStatus();
            (this.LED1Temperature, this.LED2Temperature) = GetTemperatures(); //so we log these things too
            this.LampHours = GetLampHours();
            this.Intensity = GetIntensity();
        }

        private bool isIdentified = false;
        /// <summary>
        /// isIdentified - if the unit has reported it knows its serial number, we know it can do the other identified things;
        ///                otherwise it is a Pilot
        /// </summary>
        public bool IsIdentified
        {
            get { return isIdentified; } //returns true or false: true = xcite; 
            set { SetAndNotify(ref isIdentified, value); }
        }

        public bool Alarm { get { return alarm; } set { SetAndNotify(ref alarm, value); } }
        public bool LampReady { get { return lampReady; } set { SetAndNotify(ref lampReady, value); } }
        public bool PowerMode { get { return powerMode; } set { SetAndNotify(ref powerMode, value); } }
        /// <summary>
        /// This is the inverse view of powerMode, so setting either property changes both.
        /// </summary>
        public bool IntensityMode { get { return !powerMode; } set { SetAndNotify(ref powerMode, !value); } }

        bool alarm = false; // There is an alarm pending. (Overheating, malfunction, etc.) Use $sCmdClearAlarm to clear alarm.
        bool lampReady = false; // Lamp ready (illumination works).
        bool powerMode = false; //true if isIdentity and not UV mode

        private readonly List<string> PossibleTerminators = ["e", "\r", "\r\n"];

        protected SerialDevice Serial;
        [ConfigurableProperty]
        public string ComPort { get { return Serial.ComPort; } set { Serial.ComPort = value; } }

        [ConfigurableProperty]
        public int BaudRate { get { return Serial.BaudRate; } set { Serial.BaudRate = value; } }
        protected SerialPort? Sport => Serial.sport;

        public bool IsOpeningShutter { get; private set; }

        /// <summary>
        /// Opens the port (commands end with a carriage return), connects, which also turns the
        /// lamp on, identifies the unit (X-Cite or Pilot), hands the shutter to the PC and reads
        /// the unit's state once.
        /// </summary>
        public ZeissXcite(string comPort, int baud)
        {
            BrandName = "Zeiss";
            Serial = new SerialDevice();
            Serial.SetupSerial(comPort, baud, "\r");

            IsSuccessfullyConnected = Connect();
            Identify();
            EnablePCShutterControl();
            UpdateUnit();
        }
        /// <summary>
        /// Send the serial command
        /// Don't use this outside of the driver class. Use the methods defined that use this.
        /// </summary>
        /// <param name="CommandMessage">The command string to send.</param>
        /// <param name="get_result">do you want to get a result back? yes for almost everything, no for initialization</param>
        /// <returns></returns>
        private string SendSerial(string CommandMessage = null, bool get_result = true)
        {
            // Locking on the instance serialises every command and read pair, so the
            // fire-and-forget shutter tasks cannot interleave their replies with a status query
            // from another thread.
            lock (this)//ensures only one thread gets this at a time 
            {
                try
                {
                    long tick1 = DateTimeOffset.UtcNow.Ticks;

                    _ = Environment.NewLine;
                    if (!Serial.VerifyOpen())
                    {
                        AuditLogger.Warning("ZeissXcite Serial Port not open", "LIGHT");
                        Task.Delay(50).Wait();
                        // A closed port yields null here, which CheckResponse reads as a failure.
                        return null;
                    }
                    string response = "";
                    // WriteLine appends the port's NewLine, so each command goes out terminated
                    // without adding a terminator to the string here.
                    Sport.WriteLine(CommandMessage);
                    if (!get_result)
                    {
                        return null;
                    }
                    else
                    {
                        string message = string.Empty;
                        string serialLine = string.Empty;
                        // Reads until any terminator appears in the accumulated text or 1000 polls
                        // pass. Each empty poll sleeps about 1 ms, so a silent unit returns
                        // whatever partial text arrived after roughly one second rather than
                        // blocking. Because "e" is a terminator, a reply containing that letter
                        // anywhere ends the read early.
                        for (int index = 0, end = 1000; !PossibleTerminators.Any((s) => message.Contains(s)) && index < end; index++)
                        {
                            serialLine = Sport.ReadExisting().ToString();
                            if (serialLine != string.Empty)
                            {
                                message += serialLine;
                                continue;
                            }
                            else
                            {
                                Thread.Sleep(1);
                                continue;
                            }
                        }
                        response = message;
                    }

                    long tick2 = DateTimeOffset.UtcNow.Ticks;
                    this.UpdateLastComTime(tick2 - tick1);
                    return response;
                }
                catch (Exception)
                {
                    // Any port exception becomes no reply, which CheckResponse reads as a failure.
                    return null;
                }
            }
        }

        /// <summary>
        /// goes through the possiblities of the responses with error checking combined
        /// </summary>
        /// <param name="response"></param>
        /// <param name="expectBlank"></param>
        /// <returns>false if something goes wrong</returns>
        private bool CheckResponse(string response, bool expectBlank = true)
        {
            if (response == null) return false;
            response = response.Trim();
            // A lone "e" is the unit's error reply. The pause afterwards gives the unit time
            // before the next command; on the UI thread the delay is only started and not awaited,
            // so the UI thread never blocks.
            if (response == "e")
            {
                AuditLogger.Warning("Error communicating with " + Nickname, "LIGHT");
                if (Dispatcher.CurrentDispatcher == Application.Current?.Dispatcher) //if in UIThread don't lock it up
                {
                    _ = Task.Delay(50);
                }
                else
                {
                    Thread.Sleep(50);
                }
                return false;
            }
            // Set-type commands answer with nothing but a terminator, so an empty trimmed reply
            // means accepted and any other text means the command was not acknowledged.
            if (expectBlank && response == "")
            {
                return true;
            }
            if (expectBlank && response != "")
            {
                return false;
            }
            // Query commands only reject the error reply here; parsing the value is left to the
            // caller.
            return true;
        }

        /// <summary>
        /// Connect to the device.
        /// Returns true if connection was successful; false otherwise.
        /// </summary>
        public bool Connect()
        {
            AuditLogger.Debug("Connect to " + Nickname + "...", "GENERAL");
            // Any text other than a blank reply makes the connection fail, and the lamp is
            // switched on only when it succeeds.
            string message = SendSerial("tt"); //throws out the first few messages
            bool success = CheckResponse(message);
            if (success)
            {
                _ = TurnLampOn();
            }
            return success;
        }

        /// <summary>
        /// The command to get the unit to try to identiy itself
        /// </summary>
        /// <returns>iF the unit is supposed to be an xcite with true or if its a pilot with false</returns>
        public bool Identify()
        {
            string message = SendSerial("jj");
            // A blank acknowledgement marks the unit as identified. This flag then chooses the
            // 16-bit status layout, percent intensity and whether the serial number is read.
            IsIdentified = CheckResponse(message);
            return IsIdentified;
        }

        /// <summary>
        /// Enables PC control to control shutter. This command sets bit 1 (value 2) in status flags byte so that Launcher can read it using $CmdGetUnitStatus.
        /// </summary>
        /// <returns></returns>
        public bool EnablePCShutterControl()
        {
            AuditLogger.Debug("Enable PC Shutter Control " + Nickname + "...", "GENERAL");
            string message = SendSerial("cc");
            return CheckResponse(message);
        }
        public string GetSerialNumber()
        {
            if (IsIdentified)
            {
                string serailNumber = SendSerial("GSN");
                // On success the raw reply is returned with only carriage returns removed, so a
                // trailing line feed can remain.
                return CheckResponse(serailNumber, false) ? serailNumber.Trim('\r') : "N/A";
            }
            else
            {
                return "N/A";
            }
        }
        public override async void CloseShutter()
        {
            // The flag is cleared before the background task starts, so SetIntensity sees the
            // shutter as closed at once.
            IsOpeningShutter = false;
            await Task.Run(() =>
            {
                closeShutterStopWatch.Restart();
                string response = SendSerial("zz");
                _ = CheckResponse(response);
                LastCloseShutterTime = closeShutterStopWatch.Elapsed;
                // The open duration is read from the stopwatch started by OpenShutter. If no open
                // happened it is zero.
                OpenShutterTime = openShutterStopWatch.Elapsed;
                openShutterStopWatch.Stop();
                closeShutterStopWatch.Stop();
                _ = GetUnitStatus();
            });
        }

        public override async void OpenShutter()
        {
            IsOpeningShutter = true;
            await Task.Run(() =>
            {
                openShutterStopWatch.Restart();
                string response = SendSerial("mm");
                _ = CheckResponse(response);
                LastOpenShutterTime = openShutterStopWatch.Elapsed;
                _ = GetUnitStatus();
            });
        }

        public override bool TurnLampOn()
        {
            string message = SendSerial("bb");
            bool succeses = CheckResponse(message);
            _ = GetUnitStatus();
            // The status read just before updates Lamp, so this retry runs only when the unit
            // still reports the lamp off. PC control is re-enabled first in case the unit ignored
            // the command.
            if (!Lamp)
            {
                //it was supposed to just to try again
                //the point if strictly to make sure it was recieving the information i sent, in case the port wasn't open
                EnablePCShutterControl();
                message = SendSerial("bb");
                succeses = CheckResponse(message);
                _ = GetUnitStatus();

            }
            return succeses;
        }

        public override bool TurnLampOff()
        {
            string message = SendSerial("ss");
            bool success = CheckResponse(message);
            _ = GetUnitStatus();
            IsOpeningShutter = false;
            // Mirror of TurnLampOn: retry once with PC control re-enabled if the status still
            // shows the lamp on.
            if (Lamp)
            {
                //it was supposed to just to try again
                EnablePCShutterControl();
                message = SendSerial("ss");
                success = CheckResponse(message);
                _ = GetUnitStatus();
            }
            return success;
        }

        public bool ClearAlarm()
        {
            string message = SendSerial("aa");
            return CheckResponse(message);
        }

        /// <summary>
        /// Returns the intensity of the light
        /// </summary>
        /// <returns>int intensity of the light, 0, 12, 25, 50 or 100</returns>
        public int GetIntensity()
        {
            string response = SendSerial("dd");
            if (!CheckResponse(response, false))
            {
                return -1;
            }
            if (!int.TryParse(response, out int intensity))
            {
                return -1;
            }
            if (IsIdentified)
            {
                Intensity = intensity;
                return intensity;
            }
            else
            {
                // Units that are not identified report a level index that maps to a percentage;
                // for example 2 maps to 25. An unknown index gives -1 like a failed read.
                return intensity switch
                {
                    0 => 0,
                    1 => 12,
                    2 => 25,
                    3 => 50,
                    4 => 100,
                    _ => -1,
                };
            }
        }

        public bool GetUVMode() //returns true if uv mode
        {
            string response = SendSerial("uv?");
            if (!CheckResponse(response, false))
            {
                return false;
            }
            if (!bool.TryParse(response, out bool uvMode))
            {
                return false;
            }
            return uvMode;
        }

        public bool SetIntensity(int value)
        {
            if (IsIdentified)
            {
                // The value is clamped to 0..100 before sending; for example 150 sends "d100" and
                // -5 sends "d0". A requested 0 closes the shutter instead of sending an intensity.
                int intensity = Math.Min(100, Math.Max(0, value));
                if (value == 0) { CloseShutter(); return true; }
                // The shutter is opened before the level is sent. OpenShutter is async void, so it
                // runs in the background and its command is serialised by the lock in SendSerial.
                if (!IsOpeningShutter) { OpenShutter(); }
                string response = SendSerial("d" + intensity);
                return CheckResponse(response);
            }
            else
            {
                // The uint cast folds the negative check into one compare, so only levels 0 to 4
                // are sent; -1 becomes a large unsigned value and is rejected.
                if ((uint)value <= 4)
                {
                    string response = SendSerial("i" + value);
                    return CheckResponse(response);
                }
                else
                {
                    return false;
                }
            }
        }

        public int GetLampHours()
        {
            string response = SendSerial("hh");
            if (!CheckResponse(response, false))
            {
                return -1;
            }
            else if (!int.TryParse(response, out int lampHours))
            {
                return -1;
            }
            else
            {
                LampHours = lampHours;
                return lampHours;
            }
        }

        public double GetSoftwareVersion()
        {
            string response = SendSerial("vv");
            if (!CheckResponse(response, false))
            {
                return -1;
            }
            else if (!int.TryParse(response, out int tenthsSoftwareVersion))
            {
                return -1; //if it can't parse it is -1 like the defult
            }
            else
            {
                // The unit reports the version in tenths, so 23 becomes 2.3.
                SoftwareVersion = (double)tenthsSoftwareVersion / 10;
                return SoftwareVersion;
            }
        }

        public double GetManufactureDate()
        {
            string response = SendSerial("md");
            if (!CheckResponse(response, false))
            {
                return -1;
            }
            else if (!DateTimeOffset.TryParseExact(response.Trim(), "MM/dd/yy", null, System.Globalization.DateTimeStyles.None, out DateTimeOffset date))
            {
                return -1; //if it can't parse it is -1 like the defult
            }
            else
            {
                // The date is stored as Unix seconds in a double. It is parsed with no offset
                // given, so the local offset applies.
                ManufactureDate = date.ToUnixTimeSeconds();
                return date.ToUnixTimeSeconds();
            }
        }

        public Tuple<double, double> GetTemperatures() //Return is Degree Celsius: double-xcite,double-pilot
        {

            string message = SendSerial("gt"); //returns 2 numbers in celcius T_xcite, T_pilot
            if (!CheckResponse(message, false))
            {
                return Tuple.Create(-1d, -1d);
            }
            else
            {
                // Exactly two comma-separated values are expected. If only the second fails to
                // parse, the first is still returned with -1, but the stored temperatures are left
                // unchanged.
                string[] temps = message.Split(',');
                if (temps.Length != 2)
                {
                    return Tuple.Create(-1d, -1d);
                }
                else
                {
                    if (!double.TryParse(temps[0], out double temp1))
                    {
                        return Tuple.Create(-1d, -1d); //if it can't parse it is -1 like the defult
                    }
                    if (!double.TryParse(temps[1], out double temp2))
                    {
                        return Tuple.Create(temp1, -1d); //if it can't parse it is -1 like the defult
                    }
                    else
                    {
                        LED1Temperature = temp1;
                        LED2Temperature = temp2;
                        return Tuple.Create(temp1, temp2);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the unit status flags and updates alarm, lamp, shutter, lamp ready and power mode
        /// </summary>
        /// <returns>the raw status value, or null if it could not be read</returns>
        public int? GetUnitStatus()
        {
            string response = SendSerial("uu");
            if (!CheckResponse(response, false))
            {
                return null;
            }
            int UnitStatus = -1;
            if (!int.TryParse(response, out UnitStatus))
            {
                return null;
            }
            string binary = Convert.ToString(UnitStatus, 2);
            bool[] bits;
            // A value above 255 cannot come from an 8-bit status byte, so it is decoded as 16 bits
            // even before identification. After reversing, bits[i] is the flag of value 2^i. For
            // example, 6 becomes "00000110", reversed so bits[1] and bits[2] are true, meaning the
            // lamp is on and the shutter is open.
            if (IsIdentified || UnitStatus > 255) //will be an xcite and there for have the full 16 bits
            {
                binary = binary.PadLeft(16, '0');
                bits = binary.Select(c => c == '1').ToArray();
                Array.Reverse(bits);
                // Bit 7 is decoded only in the 16-bit layout, so PowerMode keeps its last value
                // when an 8-bit status is read.
                PowerMode = bits[7];
            }
            else //definetly a pilot and therefore only 8 bits
            {
                binary = binary.PadLeft(8, '0');
                bits = binary.Select(c => c == '1').ToArray();
                Array.Reverse(bits);
            }
            Alarm = bits[0];
            Lamp = bits[1]; //if lamp is off =0, on=1 - reversed
            Shutter = bits[2];
            LampReady = bits[4];
            //Temp - 3
            //PC Control Flag - 5
            return UnitStatus;
        }

        public override string GetSaveableValue(string propertyName)
        {
            return propertyName switch
            {
                "ComPort" => ComPort,
                "BaudRate" => BaudRate.ToString(),
                _ => base.GetSaveableValue(propertyName),
            };
        }


        string ILightSource.Status { get => base.Status; set => base.Status = value; }
        double ILightSource.Intensity => base.Intensity;
        bool ILightSource.Lamp => base.Lamp;
        string ILightSource.LampStatus => base.LampStatus;
        int ILightSource.LampHours => base.LampHours;
        bool ILightSource.UVMode => base.UVMode;
        double ILightSource.SoftwareVersion => base.SoftwareVersion;
        double ILightSource.ManufactureDate => base.ManufactureDate;
        bool ILightSource.Shutter => base.Shutter;
        string ILightSource.ShutterStatus => base.ShutterStatus;
        double ILightSource.LED1Temperature => base.LED1Temperature;
        double ILightSource.LED2Temperature => base.LED2Temperature;
        TimeSpan ILightSource.LastCloseShutterTime => base.LastCloseShutterTime;
        TimeSpan ILightSource.LastOpenShutterTime => base.LastOpenShutterTime;
        TimeSpan ILightSource.OpenShutterTime => base.OpenShutterTime;


        public void StartStreaming()
        {
            //does not exist but needed for the interface
        }
    }
}
