/*
 * Drives a Chemyx syringe pump over a serial line by sending text commands and parsing the pump's
 * text replies into cached fields such as units, diameter, volume, rate and status. SendSerial
 * writes one command and collects the reply up to the '>' prompt under a lock. ParseMessage turns
 * "key = value" reply lines into field updates, and the setters check their value against the
 * field it wrote back. The flow methods turn a requested flow into rate and signed-volume
 * commands, then stop and restart the pump as needed. Dispensed-volume readings are applied as
 * differences to the current syringe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GeneralServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Ports;


namespace CalsaLin
{
    public partial class ChemyxOEM : SerialPumpBase, IPump
    {
        // States and parameters of the pump 
        public int status;
        /// <summary>
        /// Unit code last reported by the pump; SetUnits documents 0 (uL, uL/min), 1 (mL, mL/min),
        /// 2 (mL, mL/hr) and 3 (L, L/hr).
        /// </summary>
        public int units;
        public Single diameter;    //mm
        public Single volume;      //ml
        public Single rate;        //units of ml
        public Single time;        //minutes
        public Single delay;       //minutes
        public Single primerate;   //unit of ml
        public Single max_rate;    //units of ml
        public Single min_rate;    //units of ml
        public Single max_volume;  //ml
        public Single min_volume;  //ml
        public bool running;
        /// <summary>
        /// Held by SendSerial for the whole write-and-read, so replies from callers on different
        /// threads don't interleave in one buffer.
        /// </summary>
        private readonly object chemyxSerialLock = new();
        /// <summary>
        /// Last reply stored by SendAndParseReturn; the constructor treats a non-null value as
        /// proof that the pump answered.
        /// </summary>
        public String? ReturnMessage;
        /// <summary>
        /// Last volume and rate that the pump confirmed; a later mismatching read-back that equals
        /// one of these is still accepted as success.
        /// </summary>
        private Single LastSendVolume, LastSendRate;
        /// <summary>
        /// Set by ParseMessage: stays true unless the '&gt;' prompt arrives as the third line or
        /// later of a reply. The async setters retry while it is true.
        /// </summary>
        public bool NoResponse;
        /// <summary>
        /// Rate last sent by GenerateFlowBasicAsync or GenerateFlowMulti; GenerateFlowBasicAsync
        /// compares the new rate with it to decide whether to stop and resend.
        /// </summary>
        private double lastsetrate;
        private double lastsetvolume; // volume in ml * direction (metric)
        private Single elapsed_time;
        /// <summary>
        /// Previous "dispensed volume" reading; ParseMessage keeps it to work out how much was
        /// dispensed since the last reading.
        /// </summary>
        private Single volume_dispensed;
        /// <summary>
        /// Direction of the last completed flow setup; its default of false means the first
        /// withdraw request counts as a change of direction.
        /// </summary>
        private bool LastWithdraw;
        private bool disposed;

        public override string Type { get; protected set; } = "Chemyx";
        /// <summary>
        /// Opens the serial settings, then sets units to 0 as the first exchange; exceptions during
        /// that exchange are logged, which leaves Connected unset.
        /// </summary>
        public ChemyxOEM(string? port = null, int baudrate = 9600)
        {
            Nickname = Name = "Chemyx Pump";
            BrandName = "Chemyx";

            ComPort = port;
            BaudRate = baudrate;
            Serial.SetupSerial(ComPort, BaudRate);

            try
            {
                // Units are the first exchange with the pump. It counts as connected once it has
                // answered.
                Connected = SetUnits(0) && ReturnMessage != null;
            }
            catch (Exception e)
            {
                ErrorLogger.Critical("Caught Exception in Chemyx Initialization", e);
            }
        }
        /// <summary>
        /// GetParameters runs first so the diameter field is filled before GetLimitParameters uses
        /// it to work out the piston stroke.
        /// </summary>
        public void Initialize()
        {
            _ = GetParameters();
            _ = GetLimitParameters();
            _ = GetStatus();
        }
        public override string GetLogTitle()
        {
            // Example: port COM3 at 9600 baud with the default nickname gives
            // "Chemyx-COM3-9600-Chemyx Pump".
            return $@"Chemyx-{ComPort}-{BaudRate}-{Nickname}";
        }

        /// <summary>
        /// Sends a command via serial and returns the reply
        /// </summary>
        private string SendSerial(string? Message = null, bool get_result = false)
        {
            // Returns null when the port can't be opened, when no reply is requested, or when
            // nothing arrived before the timeout; otherwise returns the text read so far.
            lock (chemyxSerialLock)
            {
                string? Result = null;
                String str = "";
                COMBUSY = true;

                try
                {
                    // Don't bother if we can't get to the serial port
                    if (!Serial.VerifyOpen())
                    {
                        AuditLogger.Warning("Failed to open serial port " + ComPort + " for Chemyx Pump " + Nickname);
                        Task.Delay(50).Wait();
                        COMBUSY = false;
                        return null;
                    }

                    // WriteLine appends the port's newline setting, which ends the command for the
                    // pump.
                    Sport.WriteLine(Message);

                    if (!get_result)
                    {
                        COMBUSY = false;
                        return null;
                    }

                    // Reads until one read chunk contains the '>' prompt or 3000 polls have
                    // passed; an empty poll sleeps 1 ms, so a silent pump blocks for at least
                    // about 3 seconds. Only the latest chunk is tested, so a reply split across
                    // chunks is gathered until the chunk with '>' arrives.
                    for (int i = 0, timeout = 3000; !str.Contains(">") && i < timeout; i++)
                    {
                        str = Sport.ReadExisting().ToString();
                        if (str != "")
                        {
                            Result += str;
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    ErrorLogger.Critical("Caught UnauthorizedAccessException in Chemyx Messaging; close Serial Port!", e);
                    // Closes and disposes the port after an access failure; whatever reply text
                    // was already collected is still returned.
                    Sport.Close();
                    Sport.Dispose();
                }
                catch (Exception e)
                {
                    ErrorLogger.Critical("Caught Exception in Chemyx Messaging", e);
                }
                COMBUSY = false;
                return Result;
            }
        }
        private string SendAndParseReturn(string? Message = null)
        {
            // The raw reply stays in ReturnMessage after parsing, so callers can inspect it even
            // when no field changed.
            ReturnMessage = SendSerial(Message, get_result: true);
            ParseMessage(ReturnMessage);
            return ReturnMessage;
        }
        /// <summary>
        /// Starts the ChemyxOEM pump.
        /// Discourages use of SendSerial("start")
        /// </summary>
        /// <returns></returns>
        public string StartPump()
        {
            return SendAndParseReturn("start");
        }
        /// <summary>
        /// Stops the ChemyxFusion6000 pump.
        /// Discourages use of SendSerial("stop")
        /// </summary>
        /// <returns></returns>
        public string StopPump(bool wait_on_response = true)
        {
            // With wait_on_response false, SendSerial returns null and ParseMessage returns at
            // once, so Pumping and status keep their old values.
            string? result = SendSerial("stop", wait_on_response);
            ParseMessage(result);
            return result;
        }
        /// <summary>
        /// Pauses the ChemyxFusion6000 pump.
        /// Discourages use of SendSerial("pause")
        /// </summary>
        /// <returns></returns>
        public string PausePump()
        {
            return SendAndParseReturn("pause");
        }
        public string RestartPump()
        {
            return SendAndParseReturn("restart");
        }
        public string Help()
        {
            return SendSerial("help", true);
        }
        /// <summary>
        /// Set the pump diameter. 
        /// </summary>
        /// <param name="set_diameter"> diameter in mm</param>
        public bool SetDiameter(Single set_diameter)
        {
            // The diameter is sent rounded to 3 decimals; success is judged by the diameter field
            // that ParseMessage fills from the pump's "diameter = ..." echo, compared with the
            // argument.
            _ = SendAndParseReturn("set diameter " + Math.Round(set_diameter, digits: 3).ToString());
            if (set_diameter != diameter)
            {
                ErrorLogger.Critical("Setting diameter failed!");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends the syringe's inner diameter to the pump.
        /// </summary>
        public override void UpdateSyringe()
        {
            // Writes the current syringe's inner diameter to the pump; the result of SetDiameter
            // is not used here.
            SetDiameter((Single)CurrentSyringe.InnerDiameter);
        }
        /// <summary>
        /// Set measurement units of volume, flow rates, and volume limits.
        /// </summary>
        /// <param name="set_units">0 (uL, uL/min), 1 (mL, mL/min),2 (mL, mL/hr),3 (L, L/hr)</param>
        public bool SetUnits(int set_units)
        {
            // Values outside 0 to 3 fall back to 0, so SetUnits(7) sends "set units 0" and
            // succeeds only if the pump then reports units 0.
            if (set_units < 0 || set_units > 3)
            {
                set_units = 0;
            }
            _ = SendAndParseReturn("set units " + set_units.ToString());
            if (units != set_units)
            {
                ErrorLogger.Critical("Setting units failed!");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Set the target infuse/withdrawal volume for the pump.
        /// </summary>
        /// <param name="set_volume">volume in volume units</param>
        public async Task<bool> SendVolumeAsync(float set_volume)
        {
            // Retries up to 50 sends, one second apart, while ParseMessage reports no full reply.
            // The check then compares absolute values rounded to 5 decimals, so a read-back of -5
            // matches a sent 5 and withdraw volumes pass.
            set_volume = (float) HALib.RoundTowardsZero(set_volume, 5);
            NoResponse = true;
            for (int loopcount = 0; NoResponse && loopcount < 50; loopcount++)
            {
                if (loopcount > 0)
                {
                    ErrorLogger.Warning("No Response! Wait & try again!");
                    await Task.Delay(1000);
                }
                _ = SendAndParseReturn("set volume " + set_volume.ToString());
            }
            if (NoResponse)
            {
                ErrorLogger.Critical("Setting Volume Failed! / No Response!");
                return false;
            }
            Single readed_volume = (Single) Math.Round(volume, 5);
            if (Math.Abs(set_volume) != Math.Abs(readed_volume))
            {
                // A mismatch still counts as success when the same volume was confirmed last time.
                if (set_volume == LastSendVolume) { return true; }
                ErrorLogger.Error($"Setting Volume Failed! Sent {set_volume}, received {volume}, rounded to {readed_volume}");
                return false;
            }
            LastSendVolume = set_volume;
            return true;
        }
        /// <summary>
        /// Set the target infuse/withdrawal time for the pump.
        /// Note that this only sets the time; to run the pump for a specific time, command StartPump.
        /// </summary>
        /// <param name="set_time">time in minutes</param>
        public bool SetTime(Single set_time)
        {
            // Sent once with no retry; if the pump doesn't answer, the time field keeps its old
            // value, and the call succeeds only if that already equals the rounded argument.
            set_time = (float)HALib.RoundTowardsZero(set_time, 5);
            _ = SendAndParseReturn("set time " + set_time.ToString());
            Single readed_time = (Single) Math.Round(time, 5);
            if (set_time != readed_time)
            {
                ErrorLogger.Error("Setting Time Failed!");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Set the rate in volume per hour for the pump.
        /// </summary>
        /// <param name="set_rate">Rate in volume units</param>
        public async Task<bool> SetRateAsync(float set_rate)
        {
            // Same retry-and-check scheme as SendVolumeAsync but with at most 20 sends; a mismatch
            // equal to LastSendRate is also accepted.
            set_rate = (float) HALib.RoundTowardsZero(set_rate, 5);

            NoResponse = true;
            for (int loopcount = 0; NoResponse && loopcount < 20; loopcount++)
            {
                if (loopcount > 0)
                {
                    ErrorLogger.Warning("No Response! Wait & try again!");
                    await Task.Delay(1000);
                }
                _ = SendAndParseReturn("set rate " + set_rate.ToString());
            }
            if (NoResponse)
            {
                ErrorLogger.Error("Setting Rate Failed");
                return false;
            }

            Single readed_rate = (Single) Math.Round(rate, 5);
            if (Math.Abs(set_rate) != Math.Abs(readed_rate))
            {
                if (set_rate == LastSendRate) { return true; }
                ErrorLogger.Error("Setting Rate Failed");
                return false;
            }
            LastSendRate = set_rate;
            return true;
        }
        /// <summary>
        /// Set the pump delay. 
        /// </summary>
        /// <param name="set_delay">delay in minutes</param>
        public bool SetDelay(Single set_delay)
        {
            // Single attempt; success means the delay field, set from the pump's echo, rounded to
            // 5 decimals equals the rounded argument.
            set_delay = (float) HALib.RoundTowardsZero(set_delay, 5);
            _ = SendAndParseReturn("set delay " + set_delay.ToString());
            Single readed_delay = (Single) Math.Round(delay, 5);
            if (set_delay != readed_delay)
            {
                ErrorLogger.Error("Setting Delay Failed");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Set the rate in volume per hour for the pump.
        /// </summary>
        /// <param name="set_primerate">Rate in volume per hour</param>
        public bool SetPrimeRate(Single set_primerate)
        {
            // The pump may echo "primerate = x" or "prime rate = x"; ParseMessage reads either
            // form into primerate before this comparison.
            set_primerate = (Single) HALib.RoundTowardsZero(set_primerate, 5);
            _ = SendAndParseReturn("set primerate " + set_primerate.ToString());
            Single readed_primerate = (Single) Math.Round(primerate, 5);
            if (set_primerate != readed_primerate)
            {
                ErrorLogger.Error("Setting Prime Rate Failed");
                return false;
            }
            return true;
        }
        /// <summary>
        /// One command to set multiple parameters and then start the pump, useful for TTL triggering of the pump.
        /// </summary>
        /// <returns>Pump Return Message</returns>
        public bool SetMultiple(int set_units = 0, bool set_withdraw = true, Single set_diameter = Single.NaN, Single set_volume = Single.NaN, Single set_rate = Single.NaN, Single set_delay = Single.NaN, bool set_start = false)
        {
            // Builds "hexw2 units withdraw diameter volume rate delay [start]", with units clamped
            // to 0 to 3 and withdraw sent as 1 or 0. Example: (0, true, 3.256, 3.291, 500, 0,
            // start) gives "hexw2 0 1 3.256 3.291 500 0 start".
            string cmd = "hexw2";
            cmd += $" {(set_units < 0 || set_units > 3 ? 0 : set_units)}";
            cmd += $" {(set_withdraw ? 1 : 0)}";

            // The first NaN argument ends the command: the partial command is still sent and
            // parsed, but the method returns false. Only a full command that ends in start can
            // return true.
            if (Single.IsNaN(set_diameter)) { _ = SendAndParseReturn(cmd); return false; }
            cmd += $" {Math.Round(set_diameter, 3)}";

            if (Single.IsNaN(set_volume)) { _ = SendAndParseReturn(cmd); return false; }
            cmd += $" {Math.Round(set_volume, 5)}";

            if (Single.IsNaN(set_rate)) { _ = SendAndParseReturn(cmd); return false; }
            cmd += $" {Math.Round(set_rate, 5)}";

            if (Single.IsNaN(set_delay)) { _ = SendAndParseReturn(cmd); return false; }
            cmd += $" {Math.Round(set_delay, 5)}";

            if (!set_start) { _ = SendAndParseReturn(cmd); return false; }
            cmd += " start";

            string ReturnMessage = SendAndParseReturn(cmd);
            // R: hexw2 0 1 3.256 3.291 500 0 start
            //     Pump start running...
            //     >

            ReturnMessage = WhitespaceRegex().Replace(ReturnMessage ?? "", " ");
            // The reply is compared after whitespace runs become single spaces, so "cmd\r\nPump
            // start running...\r\n>" collapses to cmd + " Pump start running... >".
            string correctReturn = cmd + " Pump start running... >";
            if (ReturnMessage == correctReturn)
            {
                // Diameter, rate and volume are stored only on an exact reply match, since this
                // reply carries no "key = value" lines for ParseMessage to read.
                diameter = set_diameter;
                rate = set_rate;
                volume = set_volume;
                AuditLogger.Debug($"**ASSUMED IT WORKED** and set diamter {diameter}, rate {rate}, volume {volume}");
                return true;
            }
            else
            {
                ErrorLogger.Warning($"{ReturnMessage} is not the same as {correctReturn}");
                return false;
            }
        }
        /// <summary>
        /// Gets the limit parameters from the Chemyx: Min & Max volume, Min & Max Rate
        /// </summary>
        /// <returns></returns>
        public string GetLimitParameters()
        {
            // The reply is handled here instead of in ParseMessage because the limits come as one
            // line of four bare numbers.
            string? result = SendSerial("read limit parameter", get_result: true);
            AuditLogger.Debug(result);
            if (result == null) return null;

            StringReader reader = new(result);
            while (reader.ReadLine() is string line)
            {
                if (line == "Invalid Command!") return result;

                // An echo of the command line marks the pump as connected.
                if (line == "read limit parameter") Connected = true; // The formatting isn't always the same
                else if (line == ">") continue;
                else
                {
                    string[] bits = line.Split();
                    // Expects max volume, min volume, max rate and min rate in the current units;
                    // the first four-token line is used and the method returns.
                    if (bits.Length == 4)
                    {
                        max_volume = Single.Parse(bits[0]);     //uL or mL or L
                        min_volume = Single.Parse(bits[1]);     //uL or mL or L
                        max_rate = Single.Parse(bits[2]);       //uL/min or mL/min or mL/hr
                        min_rate = Single.Parse(bits[3]);       //uL/min or mL/min or mL/hr
                        // Stroke in mm is volume in mm^3 over piston area. Example: max_volume 60
                        // and diameter 26.7 give area pi * 13.35^2 ≈ 559.9 mm^2, so 60000 / 559.9
                        // ≈ 107.2 mm.
                        CurrentSyringe.PistonStroke = max_volume * 1000 / (Math.PI * (diameter / 2) * (diameter / 2)); // maxVolumne is in mL, (dia/2)^2 * pi is area in mm^2, so convert maxVol to mm^3 by * 1000
                        AuditLogger.Debug($"Read Max Rate: {max_rate},  Min Rate: {min_rate},  Max Volume: {max_volume},  Min Volume: {min_volume}");
                        // Stored as max_rate / 60, the same divisor the flow methods use to turn a
                        // pump rate into Flow; max_rate 600 gives 10.
                        PumpMaxFlow = max_rate / 60d;
                        return result;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the total dispensed volume
        /// </summary>
        /// <returns></returns>
        public string GetDispensedVolume()
        {
            // ParseMessage reads the "dispensed volume = x" line and applies the change to the
            // syringe and VolumeDispensed.
            return SendAndParseReturn("dispensed volume");
        }
        public string GetElapsedTime()
        {
            return SendAndParseReturn("elapsed time");
        }
        /// <summary>
        /// Gets the key parameters from the Chemyx: run status (pumping/not pumping), units, diameter, volume, rate, time, delay, primerate, and elapsed time.
        /// </summary>
        public string GetParameters()
        {
            return SendAndParseReturn("view parameter");
        }
        /// <summary>
        /// Gets the pump status. 
        /// </summary>
        /// <returns>0 idle, 1 running</returns>
        public string GetStatus()
        {
            // Like GetLimitParameters, reads the reply here because the status comes as a bare
            // integer line.
            string? result = SendSerial("status", get_result: true);
            if (result == null) return null;

            StringReader reader = new(result);
            int attempts = 0;
            while (reader.ReadLine() is string line)
            {
                attempts++;
                if (line == "Invalid Command!") return result;
                if (line == "status") continue;
                if (line == ">") continue;
                if (line.Trim() == null) continue;
                // The first integer line sets status; Pumping changes only for 0 or 1, so any
                // other code leaves Pumping as it was.
                if (int.TryParse(line.Trim(), out status))
                {
                    if (status == 1) Pumping = true;
                    else if (status == 0) Pumping = false;
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// Parse the Serial Message
        /// </summary>
        public void ParseMessage(string message)
        {
            // A null reply leaves every field, including NoResponse, unchanged.
            if (message == null) return;

            NoResponse = true;
            bool suppress = false;
            using var reader = new StringReader(message);
            int attempts = 0;
            while (reader.ReadLine() is string line)
            {
                attempts++;
                // Lines are matched one by one, so one reply can both echo a setting and report
                // start or stop.
                if (line == "Pump start running...")
                {
                    Pumping = true;
                    status = 1;
                }
                else if (line == "Pump stop!")
                {
                    Pumping = false;
                    Flow = 0;
                    status = 0;
                }
                else if (line == ">")
                {
                    /* 
                     * Example long message for chemyx in serial in string message: 
                     * " set diameter 32.92528 set diameter 32.92528 diameter = 32.92528 >"
                     */
                    if (attempts < 3) NoResponse = true;
                    else if (attempts >= 3) NoResponse = false;
                }
                else
                {
                    // Runs of whitespace become one space so that "rate  =  30" still splits into
                    // exactly three tokens.
                    line = WhitespaceRegex().Replace(line, " ");
                    string[] bits = line.Trim().Split();
                    // Accepts "key = value" (three tokens, value at index 2) and "key word =
                    // value" (four tokens, value at index 3), such as "dispensed volume = 12.5".
                    if (((bits.Length == 3) && (bits[1] == "=")) || ((bits.Length == 4) && (bits[2] == "=")))
                    {
                        switch (bits[0])
                        {
                            case "status":
                                if (int.TryParse(bits[2], out int b_status))
                                {
                                    status = b_status;
                                    Pumping = status == 1;
                                    Connected = true;
                                }
                                break;
                            case "unit" or "units":
                                if (int.TryParse(bits[2], out int b_units)) units = b_units;
                                break;
                            case "rate":
                                if (Single.TryParse(bits[2], out Single b_rate)) rate = b_rate;
                                break;
                            case "time":
                                if (Single.TryParse(bits[2], out Single b_time)) time = b_time;
                                break;
                            case "dia" or "diameter":
                                if (Single.TryParse(bits[2], out Single b_diameter))
                                {
                                    diameter = b_diameter;
                                    // The diameter the pump reports is pushed into the current
                                    // syringe, so the syringe model follows the pump.
                                    CurrentSyringe.InnerDiameter = diameter;
                                    AuditLogger.Debug($"Setting diameter to {b_diameter}");
                                }
                                break;
                            case "volume":
                                if (Single.TryParse(bits[2], out Single b_volume)) volume = b_volume;
                                break;
                            case "delay":
                                if (Single.TryParse(bits[2], out Single b_delay)) delay = b_delay;
                                break;
                            case "primerate":
                                if (Single.TryParse(bits[2], out Single b_primerate1)) primerate = b_primerate1;
                                break;
                            case "prime":
                                if (Single.TryParse(bits[3], out Single b_primerate2)) primerate = b_primerate2;
                                break;
                            case "dispensed":
                                // Applies only the change since the previous reading: readings 2.0
                                // then 2.5 give 0.5. Dispensing lowers the syringe volume by 0.5
                                // and raises VolumeDispensed by 0.5; withdrawing does the reverse.
                                if (Single.TryParse(bits[3], out Single b_volume_dispensed))
                                {
                                    double changeInDispensedVolume = volume_dispensed; 
                                    volume_dispensed = b_volume_dispensed;
                                    changeInDispensedVolume = volume_dispensed - changeInDispensedVolume;
                                    // A reading of 0 resets the baseline without changing the
                                    // syringe, so the next nonzero reading is measured from zero.
                                    if (volume_dispensed != 0)
                                    {
                                        if (FlowMode==FlowModes.Dispensing)
                                        {
                                            CurrentSyringe.Volume -= changeInDispensedVolume;
                                            VolumeDispensed += changeInDispensedVolume;
                                        }
                                        else if (FlowMode==FlowModes.Withdrawing)
                                        {
                                            // In Withdraw mode, CurrentSyringe.Volume is the full syringe indicator
                                            CurrentSyringe.Volume += changeInDispensedVolume;
                                            VolumeDispensed -= changeInDispensedVolume;
                                        }

                                        suppress = false;
                                    }
                                }
                                break;
                            case "elapsed":
                                if (Single.TryParse(bits[3], out Single b_elapsed_time)) elapsed_time = b_elapsed_time;
                                break;
                            // Keys not listed here are logged with all their tokens and otherwise
                            // ignored.
                            default: ErrorLogger.Warning($"Unknown Item: {bits[0]}, All of the bits: {string.Join(",",bits)}"); break;
                        }
                    }
                }
            }
            if (suppress) { AuditLogger.Debug(message); }
        }

        public override bool? IsPumping()
        {
            // Queries the pump so Pumping reflects its reply; with no reply, the previous value is
            // returned.
            _ = GetStatus();
            return Pumping;
        }
        public override void Pump()
        {
            base.Pump();
        }
        public override void Stop()
        {
            AuditLogger.Debug($"STOP BUTTON/Stop 1");
            // The stop command runs on a background task, so Stop returns without waiting for the
            // pump's reply.
            StopPumpThreadTask();

            base.Stop();

            // If Pumping still reads true after the base stop, a second background stop is issued.
            if (Pumping.GetValueOrDefault())
            {
                AuditLogger.Debug($"STOP BUTTON/Stop 2");
                StopPumpThreadTask();
            }
        }
        protected void StopPumpThreadTask()
        {
            // The task is started and not awaited; after the stop reply it asks the pump for its
            // status so Pumping is refreshed.
            Task stopPumpTask = new(() => { _ = StopPump(true); IsPumping(); return; });
            stopPumpTask.Start();
        }
        /// <summary>
        /// Generates flow as close to the setflow as possible. Will stop and start the pump if necessary.
        /// </summary>
        /// <param name="setflow">Desired flow in mL/min</param>
        /// <returns>success (true/false)</returns>
        public override bool GenerateFlow(double setflow)
        {
            // Blocks the caller until GenerateFlowBasicAsync finishes, including any retry delays.
            return GenerateFlowBasicAsync(setflow).Result;
        }
        public bool GenerateFlowMulti(double setflow)
        {
            bool wasRunning = status == 1;
            double lastFlow = Flow;

            // The volume field is overwritten here; the pump sets it again later only if its reply
            // contains a volume line.
            volume = Math.Max(1, max_volume * 0.99f); // Maximize the volume selected; avoid going to zero

            float dispenseVolume = (float)Math.Abs(DispenseVolume);
            // The requested flow is multiplied by 60 to get the pump rate, and Flow is later set
            // back to rate / 60. Example: setflow 0.5 gives rate 30, and setflow -0.5 gives -30
            // before the withdraw branch makes it 30.
            float setrate = (float)HALib.RoundTowardsZero((float) setflow * 60, 5);
            // Uses the requested dispense volume capped at max_volume, or max_volume when none is
            // set.
            float setvol = (float)HALib.RoundTowardsZero(dispenseVolume>0 ? Math.Min(dispenseVolume,max_volume) : max_volume, 5);
            bool Withdraw = setflow < 0;
            // A direction change is detected from the sign of the last Flow times the new request;
            // a zero on either side doesn't count.
            bool switchDirections = (lastFlow * setflow < 0);

            // A zero rate only stops the pump and reports success.
            if (setrate == 0)
            {
                AuditLogger.Debug("Stop Because Rate 0");
                _ = StopPump(true);
                return true;
            }

            if (Withdraw)
            {
                // For withdraw the volume becomes negative and the rate positive, matching the
                // pump's signed-volume convention.
                setvol = (float)HALib.RoundTowardsZero(-1f * Math.Abs(setvol), 5);
                setrate = (float)HALib.RoundTowardsZero(Math.Abs(setrate), 5);
            }
            
            if ((rate != setrate) || !wasRunning || (switchDirections))
            {
                int loopbreak = 0;
                // Up to 5 attempts of the combined set-and-start command, with units 0 and delay
                // 0; after the fifth failure the pump is stopped and false is returned.
                while (!SetMultiple(0, Withdraw, diameter, setvol, setrate, 0, set_start: true) && loopbreak < 5)
                {
                    loopbreak++;
                    if (loopbreak == 5)
                    {
                        ErrorLogger.Critical("FAILED TO SET PARAMETERS, STOP " + Nickname);
                        _ = StopPump(true);
                        return false;
                    }
                }
            }

            // Flow comes from the rate field, which SetMultiple updates only when its reply
            // matched.
            Flow = rate * (Withdraw ? -1 : 1) / 60;
            lastsetrate = rate;
            return true;
        }
        /// <summary>
        /// Generates flow as close to the setflow as possible. Will stop and start the pump if necessary.
        /// </summary>
        /// <param name="setflow">Desired flow in mL/min</param>
        /// <returns>success (true/false)</returns>
        public async Task<bool> GenerateFlowBasicAsync(double setflow)
        {
            // wasRunning uses the cached status, not a fresh query, so it is only as current as
            // the last parsed reply.
            bool wasRunning = status == 1;
            double lastFlow = Flow;

            volume = Math.Max(1, max_volume * 0.99f); // Maximize the volume selected; avoid going to zero
            float setrate = (float)HALib.RoundTowardsZero((float)setflow * 60, 5);
            bool Withdraw = setflow < 0;
            // Direction is compared with LastWithdraw, which changes only at the end of a
            // completed setup.
            bool switchDirections = !(LastWithdraw == Withdraw);

            if (setrate == 0)
            {
                AuditLogger.Debug("Stop Because Rate 0"); 
                _ = StopPump(true);
                return true;
            }

            // If we're going to switch directions, stop. 
            if (wasRunning && switchDirections)
            {
                AuditLogger.Debug($"Stop Because Switch directions: Last Flow: {lastFlow}; Set Flow: {setflow}"); 
                _ = StopPump(true); // For some reason, without stopping the ChemyxFusion6000, it doesn't seem to fully transfers
                                    // from changing the direction.
            }

            // If we're switching directions, GetParameters before stopping to make sure the Pump is running properly
            if (switchDirections)
            {
                _ = GetParameters();
            }

            // The target volume is always 99% of max_volume; the requested dispense volume is not
            // used on this path.
            float setvol = (float)HALib.RoundTowardsZero(max_volume * 0.99f, 5);
            float dirsign = 1;
            // Withdraw mode is selected by setting volume to a negative number.
            if (Withdraw)
            {
                setvol = (float)HALib.RoundTowardsZero(Math.Abs(setvol),5);
                setrate = (float)HALib.RoundTowardsZero(Math.Abs(setrate),5);
                dirsign = -1;
            }
            // Rates are compared after HALib.RoundTowardsZero with zero digits, so differences
            // that this rounding removes don't count as a rate change.
            bool ratechange = (float)HALib.RoundTowardsZero(setrate,0) != (float)HALib.RoundTowardsZero(lastsetrate,0);

            // Rate and volume are sent only after a stop, since each of these cases stops the pump
            // first.
            if (!wasRunning || ratechange || switchDirections)
            {
                AuditLogger.Debug($"Stop Because ChemyxFusion6000 cannot change anything without stopping: Last Flow: {lastFlow}; Set Flow: {setflow}"); 
                _ = StopPump(true); // For some reason, without stopping the ChemyxFusion6000, it doesn't seem to fully transfers
                                    // from changing the direction or changing the rate to the ChemyxFusion6000.

                int loopbreak = 0;
                // Blocks on each SetRateAsync, which itself may retry up to 20 times; five
                // failures stop the pump and return false.
                while (!SetRateAsync(setrate).Result && loopbreak<5) { 
                    loopbreak++;
                    if (loopbreak == 5)
                    {
                        ErrorLogger.Critical("FAILED TO SET RATE, STOP " + Nickname);
                        _ = StopPump(wait_on_response: true);
                        return false;
                    }
                }
                lastsetrate = setrate;

                if ((!wasRunning) || switchDirections)
                {
                    // loopbreak is not reset, so the volume loop gets only the attempts left over
                    // from the rate loop. dirsign makes the volume negative for withdraw.
                    while (!SendVolumeAsync(dirsign*Math.Abs(setvol)).Result && loopbreak < 5)
                    {
                        await Task.Delay(100);
                        loopbreak++;

                        // After a failed send the cap shrinks to the volume just tried, and the
                        // next try uses 95% of it with the same sign. Example: max_volume 60 gives
                        // 59.4; one failure makes max_volume 59.4 and the volume 56.43.
                        if ((Math.Abs(setvol) > 0) && (Math.Abs(setvol) < max_volume))
                        { // This section will automatically adjust to syringes smaller than 60 mL
                            ErrorLogger.Error($"Chemyx faied; volume is now = {setvol}; try setting max_volume to that");
                            max_volume = Math.Abs(setvol);
                            setvol = .95f * setvol * setvol / Math.Abs(setvol); // slightly smaller volume; ensure correct direction preservation
                        }


                        if (loopbreak == 5)
                        {
                            ErrorLogger.Critical("FAILED TO SET VOLUME/DIRECTION, STOP " + Nickname);
                            _ = StopPump(wait_on_response: true);
                            return false;
                        }
                    }
                    // setvol is positive here, so the stored value is negative for withdraw and
                    // positive for infuse.
                    lastsetvolume = setvol * (Withdraw ? -1 : 1);
                }

                LastWithdraw = Withdraw;
                // Flow is updated only when parameters were resent; otherwise the earlier Flow
                // stays.
                Flow = rate * (Withdraw ? -1 : 1) / 60;
                AuditLogger.Debug($"Flow is now: {Flow}");
            }

            // Restarts after any of the stops above; with no change at all, the pump is asked for
            // its status and started only if it reports false.
            if (!wasRunning)
            {
                AuditLogger.Debug("Start because we weren't running");
                _ = StartPump();
            }
            else if (switchDirections)
            {
                AuditLogger.Debug($"Start Because Switch directions: Last Flow: {lastFlow}; Set Flow: {setflow}");
                _ = StartPump();
            }
            else if (ratechange) 
            {
                AuditLogger.Debug($"Start Because ChemyxFusion6000 cannot change anything without stopping: Last Flow: {lastFlow}; Set Flow: {setflow}");
                _ = StartPump();
            }
            else if (IsPumping() == false) _ = StartPump();

            return true;
        }
        protected override bool UpdateStats()
        {
            // Dispensed volume is read after the status query, so the syringe and VolumeDispensed
            // are updated on each pass.
            bool? wasPumping = Pumping;
            _ = IsPumping();
            _ = GetDispensedVolume();  // uL

            // A change in the pumping state triggers one more status query before the base
            // statistics run.
            if (Pumping != wasPumping) IsPumping();

            return base.UpdateStats();
        }
        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            // The disposed flag makes later calls do nothing; the stop command is sent and
            // answered before the port is closed.
            if (!disposed)
            {
                if (disposing)
                {
                    _ = StopPump(true);
                    Serial.CloseSerial();
                    Serial.Dispose();
                    base.Dispose(true);
                }
                disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Source-generated regex matching any run of whitespace, including CR and LF, used to
        /// normalize replies before comparing or splitting them.
        /// </summary>
        [GeneratedRegex("\\s+")]
        private static partial Regex WhitespaceRegex();
    }
}
