/*
 * Drives a serial-connected pump controller with up to four pumps, lettered A to D. Each command
 * is wrapped by ConvertToDASNET in a frame made of the unit number, "R", a hex length and a
 * checksum. SendSerial writes the frame, polls for a reply ending in '\r' and stores the raw reply
 * in lastresult. The parser methods then read lastresult into wrapper fields and into the four
 * ISCOIndividualPump objects, so a parse must run after the send whose reply it reads. The pump
 * field decides which letter BuildPumpDependentCommand appends and which object SelectedPump
 * returns. commLock keeps each command, and for setters the ParseErrors check after it, together;
 * iscoSerialLock guards the raw write and read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;

using System.ComponentModel.DataAnnotations;


namespace CalsaLin
{
    [ConfigurableDeviceAttribute(DeviceConnectType.COM)]
    public class ISCOPumpWrapper : SerialDevice
    {
        /// <summary>
        /// Unit number written at the start of every frame by ConvertToDASNET.
        /// </summary>
        protected uint unitnum;
        /// <summary>
        /// Pump selector: 1 to 4 stand for A to D. Any other value makes SelectedPump return pumpA
        /// and makes BuildPumpDependentCommand append no letter.
        /// </summary>
        protected int pump = 1;

        /// <summary>
        /// Cached per-pump state, filled by ParseInfo1, PumpParse and ParseMode, and by the getters
        /// and setters through SelectedPump.
        /// </summary>
        public ISCOIndividualPump pumpA = new ISCOIndividualPump('A');
        public ISCOIndividualPump pumpB = new ISCOIndividualPump('B');
        public ISCOIndividualPump pumpC = new ISCOIndividualPump('C');
        public ISCOIndividualPump pumpD = new ISCOIndividualPump('D');

        /// <summary>
        /// Set true by commands that change the pump's operation or set points, and cleared by the
        /// three GetInfo variants. SetRemote and the units setters leave it unchanged.
        /// </summary>
        public bool commandSentSinceInfo = true;

        public bool connected;

        /// <summary>
        /// Raw text of the last reply, including its checksum characters and terminating '\r'.
        /// SendSerial empties it before each exchange, so a failed or unanswered send leaves it
        /// empty rather than holding an older reply.
        /// </summary>
        public string lastresult;
        /// <summary>
        /// First field of the "G" reply, as split by ParseInfo1.
        /// </summary>
        public string lastlead;
        /// <summary>
        /// Fields 4 to 8 of the "G" reply. A field that fails int.TryParse sets its value to 0 and
        /// ends the parse.
        /// </summary>
        public int alog1;
        public int alog2;
        public int alog3;
        public int alog4;
        public int alog5;
        public int alog6;
        /// <summary>
        /// Field 9 of the "G" reply read as a base-2 string, so "101" becomes 5.
        /// </summary>
        public byte digital;
        private int intDigital;
        private string stringDigital;
        /// <summary>
        /// Fields 25 to 27 of the "G&amp;" reply. A float.TryParse failure sets the value to 0.
        /// </summary>
        public float system_flowrate;
        public float system_pressure;
        public float total_volume;
        /// <summary>
        /// Filled from the IDENTIFY reply by Identify.
        /// </summary>
        public string series;
        public string model;
        public string revision;

        /// <summary>
        /// Held around each command exchange so that command/reply pairs from different threads do
        /// not interleave. C# locks are reentrant, so ParseErrors can call GetLimits while the
        /// caller still holds it.
        /// </summary>
        readonly object commLock = new object();
        /// <summary>
        /// Carriage return passed to SetupSerial. Replies also end with '\r', which is the
        /// character SendSerial waits for.
        /// </summary>
        readonly string ISCO_NEW_LINE = "\r";
        object iscoSerialLock = new object();
        readonly bool debug = true;

        const char nul = '\0';

        /// <summary>
        /// When true, SetFlowRateSetPoint returns true without sending anything if the cached flow
        /// setpoint already equals the requested value.
        /// </summary>
        public bool FlowMode;
        private bool disposed;

        /// <summary>
        /// The port name is "COM" plus the number, so com 3 gives "COM3". The serial port is set up
        /// immediately, with "\r" as the line terminator.
        /// </summary>
        public ISCOPumpWrapper(System.UInt32 unit, System.UInt32 com, UInt32 baud)
        {
            unitnum = unit;

            ComPort = "COM" + com.ToString();
            BaudRate = (int)baud;

            GeneralServices.AuditLogger.Info($"Setup Serial to ISCO on COM{ComPort} with BAUD {BaudRate}, unit {unitnum}", "GENERAL");

            SetupSerial(ComPort, BaudRate, ISCO_NEW_LINE);
        }

        /// <summary>
        /// No range check. Values outside 1 to 4 fall back to pump A state with no letter on
        /// commands.
        /// </summary>
        public void SetPump(int pump)
        {
            this.pump = pump;
        }

        /// <summary>
        /// The selected pump's state, where the getters and setters cache what they read and set.
        /// </summary>
        public ISCOIndividualPump SelectedPump => pump switch { 2 => pumpB, 3 => pumpC, 4 => pumpD, _ => pumpA };

        /// <summary>
        /// When the port verifies as open, this returns sport.IsOpen without updating connected.
        /// Only the failing branch writes connected.
        /// </summary>
        public bool CheckConnected()
        {
            if (VerifyOpen())
            {
                return sport.IsOpen;
            }
            else
            {
                connected = false;
                return connected;
            }
        }

        /// <summary>
        /// Frame layout is unit number, "R", the message length as three hex digits, the message,
        /// then a two-hex-digit checksum. For unit 1 and "RUN" this gives "1R003RUN" plus checksum.
        /// The character sum is 523, and (256 - 523) &amp; 0xFF = 245, so the frame is
        /// "1R003RUNF5". A bare "R" command carries the decimal text "32" in place of the length
        /// and message.
        /// </summary>
        private static string ConvertToDASNET(string CommandMessage, UInt32 unitnum = 0)
        {
            string result = "";
            string hex;

            result = unitnum.ToString() + "R";

            if (CommandMessage == "R")
            {
                result = result + ((int)' ').ToString();
            }
            else
            {
                hex = string.Format("{0:X3}", CommandMessage.Length);
                result = result + hex + CommandMessage;
            }

            int checksum = 0;
            foreach(char c in result)
            {
                checksum += c;
            }

            // The mask turns the negative difference into 0 to 255, so the checksum plus the sum
            // of the preceding characters is a multiple of 256.
            checksum = 0x00100 - checksum;
            checksum = checksum & 0xFF;

            hex = string.Format("{0:X2}", checksum);
            result = result + hex;

            return result;
        }

        /// <summary>
        /// Returns the raw reply, or null when the port is not open or an exception is thrown.
        /// Checksum and no-response problems are logged, but the text received is still stored in
        /// lastresult and returned.
        /// </summary>
        private string SendSerial(String CommandMessage)
        {
            lastresult = string.Empty;

            lock (iscoSerialLock)
            {
                try
                {
                    if (!VerifyOpen())
                    {
                        GeneralServices.AuditLogger.Warning("ISCO Pump serial port not open!", "PUMP");
                        return null;
                    }

                    var sendandchecksum = ConvertToDASNET(CommandMessage, unitnum);
                   
                    // WriteLine adds the serial port's line terminator after the frame.
                    sport.WriteLine(sendandchecksum);

                    String read_serial_value = string.Empty;
                    String return_serial_text = string.Empty;

                    // Counts polling passes rather than milliseconds. Each pass that reads nothing
                    // sleeps about 1 ms, and a pass that receives data does not sleep.
                    int iseconds = 0;
                    int waittilltimeout_10s;
                    
                    lastresult = string.Empty;

                    bool gotResponse = false;
                        
                    int trytimes_5;

                        trytimes_5 = 5;

                        waittilltimeout_10s = 10 * 1000;

                        int itimes = 0;
                    // Up to five attempts. The pass counter is not reset between attempts, so
                    // together they share one 10000-pass budget.
                    while (!gotResponse && itimes < trytimes_5)
                    {
                        // Reads whatever bytes are available until a '\r' has arrived or the pass
                        // budget runs out. A non-empty partial reply without '\r' is therefore
                        // still accepted.
                        while (!return_serial_text.Contains('\r') && iseconds < waittilltimeout_10s)
                        {
                            read_serial_value = sport.ReadExisting().ToString();
                            if (read_serial_value != string.Empty)
                                return_serial_text += read_serial_value;
                            else
                                Thread.Sleep(1);
                            iseconds++;
                        }
                        
                        // A reply that is only "\r" is thrown away, and the next attempt runs
                        // after a 50 ms pause. If every attempt gets only "\r", the result is an
                        // empty string.
                        if (return_serial_text != "\r" && return_serial_text != string.Empty)
                        {
                            gotResponse = true;
                        }
                        else
                        {
                            return_serial_text = string.Empty;      //Manage response shift register
                            Thread.Sleep(50);
                        }

                        ++itimes;
                    }

                    if(return_serial_text == string.Empty)
                    {
                        GeneralServices.ErrorLogger.Error("!!! NO RESPONSE FROM ISCO PUMP!", null, "PUMP", true);
                    }
                    else if (!CheckChecksum(return_serial_text))
                    {
                         GeneralServices.ErrorLogger.Error("==ISCO INCORRECT CHECKSUM==", null, "PUMP", true);
                    }
                    

                    lastresult = return_serial_text;

                    return return_serial_text;
                }

                catch (Exception ex)
                {
                    GeneralServices.ErrorLogger.Error("Error communicating with ISCO Pump!", ex, "PUMP", true);
                    return null;
                }
            }
        }

        /// <summary>
        /// Treats the two characters before the final one as the hex checksum, because replies end
        /// in checksum then '\r'. For "R 8E\r", the expected value is 0x8E = 142. The sum of "R "
        /// is 82 + 32 = 114, and 256 - 114 = 142, so the check passes. Messages shorter than three
        /// characters fail.
        /// </summary>
        private static bool CheckChecksum(string message)
        {
            int checksum = 0;

            int i;

            int expected_checksum;

            int msglen = message.Length;

            if(msglen < 3)
            {
                return false;
            }

            i = HALib.HexCharToInt(message[msglen-2]);
            expected_checksum = HALib.HexCharToInt(message[msglen - 3]);
            expected_checksum = expected_checksum << 4;
            expected_checksum = i + expected_checksum;
            
            for (i=0;i < msglen-3;i++)
            {
                checksum += message[i];
            }

            checksum = 0x00100 - checksum;
            checksum = checksum & 0xFF;

            return (expected_checksum == checksum);
        }

        /// <summary>
        /// A reply frame "R " (received, no message) followed by its checksum, "R 8E\r", is the
        /// acknowledgement; a reply carrying a message or a null reply from SendSerial gives false.
        /// </summary>
        private static bool ReceiptAcknowledged(string returnMessage)
        {
            return returnMessage?.StartsWith("R ") == true;
        }

        /// <summary>
        /// Appends the selected pump's letter. Pump 1 gets "A" only when leading_A is true, so
        /// "RUN" stays "RUN" for pump 1 and becomes "RUNC" for pump 3.
        /// </summary>
        private string BuildPumpDependentCommand(string command, bool leading_A = true)
        {

            switch (pump)
            {
                case 1:
                    if (leading_A)
                    {
                        command += "A";
                    }
                    break;
                case 2:
                    command += "B";
                    break;
                case 3:
                    command += "C";
                    break;
                case 4:
                    command += "D";
                    break;
                default:
                    break;
            }
            return command;
        }

        /// <summary>
        /// Gives text such as "PRESSB=25.5" for pump 2. G9 keeps up to nine significant digits, and
        /// formatting uses the current culture.
        /// </summary>
        private string NumericPumpCommand(string command, float number, bool leading_A = true)
        {
            command = BuildPumpDependentCommand(command, leading_A);
            return string.Format("{0}={1:G9}", command, number);
        }


        /// <summary>
        /// The "G" reply is parsed after commLock is released, so the parse reads whatever
        /// lastresult holds at that moment.
        /// </summary>
        public string GetInfo()
        {
            lock (commLock)
            {
                SendSerial("G");
            }
            ParseInfo1();
            commandSentSinceInfo = false;
            return lastresult;
        }

        /// <summary>
        /// "G&amp;" returns the "G" fields first, then per-pump blocks, so ParseInfoGAmp first
        /// reuses ParseInfo1.
        /// </summary>
        public string GetMoreInfo()
        {
            lock (commLock)
            {
                SendSerial("G&");
            }
            ParseInfoGAmp();
            commandSentSinceInfo = false;
            return lastresult;
        }


        /// <summary>
        /// The "G&amp;2" reply is only stored and returned; nothing here parses it.
        /// </summary>
        public string GetEvenMoreInfo()
        {
            lock (commLock)
            {
                SendSerial("G&2");
            }
            commandSentSinceInfo = false;
            return lastresult;
        }

        /// <summary>
        /// LIMITS never gets an "A" for pump 1. ParseLimits stores the result in SelectedPump.
        /// </summary>
        public bool GetLimits()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("LIMITS", false));
            }
            return ParseLimits();
        }

        /// <summary>
        /// MODE carries no pump letter, and ParseMode fills the modes of all four pumps from one
        /// reply.
        /// </summary>
        public bool GetMode()
        {
            lock (commLock)
            {
                SendSerial("MODE");
            }
            return ParseMode();
        }

        /// <summary>
        /// Reply fields are split on these characters. RemoveEmptyEntries drops empty fields, so an
        /// empty field shifts every later index down by one.
        /// </summary>
        private static readonly char[] separator = new char[]
        {
            '=', ',', ';', '\r'
        };

        /// <summary>
        /// Field 0 goes to lastlead, and fields 1 to 3 are the raw pressures of pumps A to C;
        /// pumpD's pressure is not read here. Each of fields 4 to 9 is read only when at least one
        /// later field exists. Parsing stops at the first field that fails.
        /// </summary>
        private string[] ParseInfo1()
        {
            string[] info = lastresult.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            if (info.Length == 0)
            {
                return info;
            }

            var length = info.Length;
            lastlead = info[0];
            if (length == 1)
            {
                return info;
            }

            pumpA.ParseRawPressure(info[1]);
            if (length == 2)
            {
                return info;
            }

            pumpB.ParseRawPressure(info[2]);
            if (length == 3)
            {
                return info;
            }

            pumpC.ParseRawPressure(info[3]);
            if (length == 4)
            {
                return info;
            }

            if (length == 5)
            {
                return info;
            }

            if (!int.TryParse(info[4], out alog1))
            {
                return info;
            }

            if (length == 6)
            {
                return info;
            }

            if (!int.TryParse(info[5], out alog2))
            {
                return info;
            }

            if (length == 7)
            {
                return info;
            }

            if (!int.TryParse(info[6], out alog3))
            {
                return info;
            }

            if (length == 8)
            {
                return info;
            }

            if (!int.TryParse(info[7], out alog4))
            {
                return info;
            }

            if (length == 9)
            {
                return info;
            }

            if (!int.TryParse(info[8], out alog5))
            {
                return info;
            }

            if (length == 10)
            {
                return info;
            }

            // The field must first pass a decimal int parse. Convert.ToByte with base 2 then
            // rejects digits other than 0 and 1 and values over eight bits. Its exceptions are
            // caught and logged here.
            try
            {
                stringDigital = info[9];
                if (!int.TryParse(stringDigital, out intDigital))
                {
                    return info;
                }

                digital = Convert.ToByte(stringDigital, 2);
            }
            catch (Exception ex)
            {
                GeneralServices.ErrorLogger.Error($"Could not parse Byte Information.{nameof(info)}[9] has length {info[9].Length}", ex, "PUMP", true);
            }

            return info;
        }

        /// <summary>
        /// Field layout: 0 to 9 as in the "G" reply, then five-field blocks for pumps A, B and C
        /// starting at 10, 15 and 20, then system flow, pressure and total volume at 25 to 27.
        /// </summary>
        private string[] ParseInfoGAmp()
        {
            string[] info;
            try
            {
                info = ParseInfo1();
            }
            catch (Exception ex)
            {
                GeneralServices.ErrorLogger.Error("Caught exception while parsing ISCO info line", ex, "PUMP", true);
                return Array.Empty<string>();
            }

            PumpParse(ref pumpA, info, 10);

            PumpParse(ref pumpB, info, 15);

            PumpParse(ref pumpC, info, 20);

            if (info.Length > 25 && !float.TryParse(info[25], out system_flowrate))
            {
                return info;
            }

            if (info.Length > 26 && !float.TryParse(info[26], out system_pressure))
            {
                return info;
            }

            if (info.Length > 27)
            {
                float.TryParse(info[27], out total_volume);
                return info;
            }
            return info;
        }

        /// <summary>
        /// Field 1 becomes series, and it takes priority over the MODEL and REV checks. A field
        /// starting "MODEL" is stored whole. A field starting "REV" marks the next field as the
        /// revision.
        /// </summary>
        public string Identify()
        {
            lock (commLock)
            {
                try
                {
                    SendSerial("IDENTIFY");
                }
                catch (Exception ex)
                {
                    GeneralServices.ErrorLogger.Critical("Error communicating with ISCO Pump!", ex, "PUMP", true);
                    return null;
                }
            }
            var response = lastresult;
            string[] splitResponse =
                response
                    .Trim('.')
                    .Split(separator, StringSplitOptions.RemoveEmptyEntries);
            int j = 0;
            bool revNext = false;
            foreach (var str in splitResponse)
            {
                var s = str.Trim();
                if (j == 1)
                {
                    series = s;
                    GeneralServices.AuditLogger.Info("ISCO Series: " + series, "GENERAL");
                }
                else if (s.StartsWith("MODEL"))
                {
                    model = s;
                    GeneralServices.AuditLogger.Info("ISCO Model: " + model, "GENERAL");
                }
                else if (s.StartsWith("REV"))
                {
                    revNext = true;
                }
                else if (revNext)
                {
                    // Fields of four or more characters lose their last four, so a nine-character
                    // field keeps its first five. A four-character field becomes empty, and
                    // shorter fields leave revision unchanged.
                    if (s.Length - 3 > 0)
                    {
                        revision = s.Remove(s.Length - 4);
                    }

                    GeneralServices.AuditLogger.Info("ISCO Revision: " + revision, "GENERAL");
                    revNext = false;
                }

                j++;
            }
            return response;
        }

        /// <summary>
        /// The block order is flow, volume, then operation, control and problem status. A raw flow
        /// of 600000000 becomes 600000000 / 1e7 / 60 = 1.0, and a raw volume of 2500000 becomes
        /// 2.5. A failed number parse returns early and leaves the later fields untouched.
        /// </summary>
        void PumpParse(ref ISCOIndividualPump pump, string[] info, int index)
        {
            if (info.Length > index)
            {
                if (!int.TryParse(info[index], out var val))
                {
                    return;
                }

                pump.flowrate = val / 10000000.0 / 60;
            }
            if (info.Length > index + 1)
            {
                if (!double.TryParse(info[index + 1], out var val))
                {
                    return;
                }

                pump.volume = val / 1000000.0;
            }
            if (info.Length > index + 2)
            {
                // char.TryParse accepts exactly one character. Anything else stores '\0'.
                char.TryParse(info[index + 2], out pump.operation_status);
            }
            if (info.Length > index + 3)
            {
                char.TryParse(info[index + 3], out pump.control_status);
            }
            if (info.Length > index + 4)
            {
                char.TryParse(info[index + 4], out pump.problem_status);
            }
        }

        /// <summary>
        /// Takes the text between the first and second '=' in lastresult, trims it and drops its
        /// last two characters, the checksum. So "…=25.0C4" becomes 25.0. Returns NaN if there is
        /// no '=' or the number does not parse. The trimmed segment must be at least two characters
        /// long.
        /// </summary>
        public float ParseTextReturn(string returnText = "PRESSA")
        {
            string[] response = lastresult.Trim().Split('=');

            if (response.Length < 2) return float.NaN;

            response[1] = response[1].Trim();
            response[1] = response[1].Substring(0, response[1].Length - 2);

            if (!float.TryParse(response[1], out var parsedResponse))
            {
                return float.NaN;
            }

            return parsedResponse;
        }

        /// <summary>
        /// Labels that ParseMode uses to cut the MODE reply into per-pump parts.
        /// </summary>
        private static readonly string[] separatorA = new string[] { "A " };
        private static readonly string[] separatorB = new string[] { "B " };
        private static readonly string[] separatorC = new string[] { "C " };
        private static readonly string[] separatorD = new string[] { "D " };

        /// <summary>
        /// Between the first four characters and the two checksum characters, the reply must hold
        /// "MAX PRESS", "MIN PRESS", "MAX FLOW" and "MIN FLOW" in that order. A label out of place
        /// or a bad number returns false and keeps the values already stored. Pressures are × 100
        /// and flows × 60 / 1000, so MAX FLOW=50 gives 3.0. Results go to the selected pump.
        /// </summary>
        public bool ParseLimits()
        {
            if (string.IsNullOrEmpty(lastresult))
            {
                return false;
            }
            var response = lastresult;
            // Substring(4) keeps the trailing '\r', and Trim removes it, so the next step's last
            // two characters are the checksum.
            var tempReponse = response.Substring(4, response.Length - 4).Trim();
            string[] splitResponse = tempReponse.Substring(0, tempReponse.Length - 2).Split(',');

            string[] splitTmp = splitResponse[0].Trim().Split('=');
            if (splitTmp[0].Trim() != "MAX PRESS")
            {
                return false;
            }

            if (!double.TryParse(splitTmp[1], out var dval))
            {
                return false;
            }

            SelectedPump.max_pressure = dval * 100;
            splitTmp = splitResponse[1].Trim().Split('=');
            if (splitTmp[0].Trim() != "MIN PRESS")
            {
                return false;
            }

            if (!double.TryParse(splitTmp[1], out dval))
            {
                return false;
            }

            SelectedPump.min_pressure = dval * 100;
            splitTmp = splitResponse[2].Trim().Split('=');
            if (splitTmp[0].Trim() != "MAX FLOW")
            {
                return false;
            }

            if (!double.TryParse(splitTmp[1], out dval))
            {
                return false;
            }

            SelectedPump.max_flow = (dval * 60.0) / 1000.0;

            splitTmp = splitResponse[3].Trim().Split('=');
            if (splitTmp[0].Trim() != "MIN FLOW")
            {
                return false;
            }

            if (!double.TryParse(splitTmp[1], out dval))
            {
                return false;
            }

            SelectedPump.min_flow = (dval * 60.0) / 1000.0;
            return true;
        }

        /// <summary>
        /// Returns true as soon as the reply starts with "MODE", however many pump modes were
        /// found.
        /// </summary>
        public bool ParseMode()
        {
            if (string.IsNullOrEmpty(lastresult))
            {
                return false;
            }
            var response = lastresult;
            // No trim happens before the last two characters are dropped. Two more are dropped
            // after the "MODE" label is removed, so four trailing characters go in total.
            var tempReponse = response.Substring(4, response.Length - 4);
            response = tempReponse.Substring(0, tempReponse.Length - 2);

            bool success = false;
            response = response.Trim().Trim(',');

            if (response.Substring(0, 4) == "MODE")
            {
                success = true;
                tempReponse = response.Substring(4, response.Length - 4);
                response = tempReponse.Substring(0, tempReponse.Length - 2);

                // Each pump's mode is the text between its label and the next one. For "A FLOW, B
                // PRESS", pumpA.mode becomes "FLOW" and pumpB.mode becomes "PRESS". Pumps whose
                // label is missing keep their previous mode.
                var ret = response.Split(separatorA, StringSplitOptions.None);

                if (ret.Length > 1)
                {
                    response = ret[1].Trim().Trim(',');

                    ret = response.Split(separatorB, StringSplitOptions.None);
                    var tempModeA = ret[0].Trim().Trim(',');
                    pumpA.mode = tempModeA;

                    if (ret.Length > 1)
                    {
                        response = ret[1].Trim().Trim(',');

                        ret = response.Split(separatorC, StringSplitOptions.None);
                        var tempModeB = ret[0].Trim().Trim(',');
                        pumpB.mode = tempModeB;

                        if (ret.Length > 1)
                        {
                            response = ret[1].Trim().Trim(',');

                            ret = response.Split(separatorD, StringSplitOptions.None);
                            var tempModeC = ret[0].Trim().Trim(',');
                            pumpC.mode = tempModeC;

                            if (ret.Length > 1)
                            {
                                var tempModeD = ret[1].Trim().Trim(',');
                                pumpD.mode = tempModeD;
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns true when the reply is a PROBLEM report, so callers treat true as a failure. The
        /// text after '=' is logged, translated when it is one of the known codes and logged as it
        /// is otherwise.
        /// </summary>
        public bool ParseErrors()
        {
            bool success = false;

            if (string.IsNullOrEmpty(lastresult)) return success;

            var response = lastresult;
            response = response.Substring(4, response.Length - 4).Trim();

            // Math.Max stops the checksum removal from going negative on very short replies.
            response = response.Substring(0, Math.Max(0, response.Length - 2)).Trim();

            if (response.Length > 7 && response.Substring(0, 7) == "PROBLEM")
            {
                success = true;

                var splitResponse = response.Split('=');

                var tempResponse = splitResponse.Length > 1 ? splitResponse[1] : splitResponse[0];
                tempResponse = tempResponse.Trim();

                bool getnewlimits = false;

                switch (tempResponse)
                {
                    case "LOCAL MODE":
                        tempResponse = "The pump was sent a command before being placed in remote mode.";
                        break;
                    case "INVALID COMMAND":
                        tempResponse = "The command sent was not recognized by the pump.";
                        break;
                    case "INVALID OPERAND":
                        tempResponse = "The operand (character(s) following the = sign) is missing or is incorrect;\r\ne.g., the number was too large..";
                       getnewlimits = true;
                       break;
                    case "PUMP RUNNING":
                        tempResponse = "The command sent is only valid when the pump is stopped.";
                        break;
                    case "OVERPRESSURE":
                        tempResponse = "Sent in response to a high pressure limit condition.";
                        break;
                    case "UNDERPRESSURE":
                        tempResponse = "Sent in response to a low pressure limit condition.";
                        break;
                    case "CYLINDER EMPTY":
                        tempResponse = "Sent when the pump cylinder is empty.";
                        break;
                    case "CYLINDER FULL":
                        tempResponse = "Sent when the pump cylinder is full.";
                        break;
                    case "NO PUMP":
                        tempResponse = "Sent when the pump is not present.";
                        break;
                    case "WRONG PUMP MODE":
                        tempResponse = "Sent when the pump is in the incorrect mode for the command.";
                        break;
                    default:
                        break;
                }
                GeneralServices.AuditLogger.Notice("Problem caught: " + tempResponse, "GENERAL");

                // GetLimits sends LIMITS and overwrites lastresult, so anything read from
                // lastresult after this sees the limits reply.
                if(getnewlimits == true)
                {
                    GeneralServices.AuditLogger.Debug("Recheck limits...", "GENERAL");
                    GetLimits();
                }

            }

            return success;
        }

        /// <summary>
        /// The return value reflects only the acknowledgement. ParseErrors runs for its logging
        /// side effect, and its result is not used. The flag is set before sending, so it is set
        /// even if the command fails.
        /// </summary>
        public bool Run()
        {
            lock (commLock)
            {
                commandSentSinceInfo = true;
                var msg = BuildPumpDependentCommand("RUN", false);

                var toreturn = ReceiptAcknowledged(SendSerial(msg));

                ParseErrors();

                return toreturn;
            }
        }

        /// <summary>
        /// The bare "REFILL" command has no "=" operand, unlike SetRefillRate's "REFILL=value".
        /// </summary>
        public bool Refill()
        {
            lock (commLock)
            {
                commandSentSinceInfo = true;
                var msg = BuildPumpDependentCommand("REFILL", false);
                var toreturn = ReceiptAcknowledged(SendSerial(msg));

                ParseErrors();

                return toreturn;
            }

        }

        public bool Stop()
        {
            lock (commLock)
            {
                commandSentSinceInfo = true;
                var msg = BuildPumpDependentCommand("STOP", false);
                var toreturn = ReceiptAcknowledged(SendSerial(msg));

                ParseErrors();

                return toreturn;
            }
        }

        /// <summary>
        /// Codes 1 to 8 pick a unit name, and any other code gives "BAR".
        /// </summary>
        private static string GetUnitsString(int unitselect = 2)
        {
            return unitselect switch
            {
                1 => "ATM",
                2 => "BAR",
                3 => "KPA",
                4 => "PSI",
                5 => "ML/MIN",
                6 => "ML/HR",
                7 => "UL/MIN",
                8 => "UL/HR",
                _ => "BAR"
            };
        }

        /// <summary>
        /// UNITS carries no pump letter, and this does not set commandSentSinceInfo.
        /// </summary>
        public bool SetUnitsToBar()
        {
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial("UNITS=" + GetUnitsString(2)));
                ParseErrors();
                return toreturn;
            }
        }

        public bool SetUnitsToMLMIN()
        {
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial("UNITS=" + GetUnitsString(5)));
                ParseErrors();
                return toreturn;
            }
        }

        public bool SetUnitsToULMIN()
        {
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial("UNITS=" + GetUnitsString(7)));
                ParseErrors();
                return toreturn;
            }
        }

        /// <summary>
        /// Until the pump accepts REMOTE, commands can be refused with the "LOCAL MODE" problem
        /// that ParseErrors translates.
        /// </summary>
        public bool SetRemote()
        {
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial("REMOTE"));
                ParseErrors();
                return toreturn;
            }
        }

        public bool SetConstantPressureMode()
        {
            lock (commLock)
            {
                commandSentSinceInfo = true;
                var toreturn = ReceiptAcknowledged(SendSerial(BuildPumpDependentCommand("CONST PRESS", false)));
                ParseErrors();
                return toreturn;
            }

        }

        public bool SetConstantFlowMode()
        {
            lock (commLock)
            {
                commandSentSinceInfo = true;
                var toreturn = ReceiptAcknowledged(SendSerial(BuildPumpDependentCommand("CONST FLOW", false)));
                ParseErrors();
                return toreturn;
            }
        }

        /// <summary>
        /// The reply is stored in the selected pump. A NaN from ParseTextReturn is
        /// stored as NaN, and a reply of 25 becomes 2500.
        /// </summary>
        public double GetPressureSetPoint()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("SETPRESS", true));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("PRESS", true));
            SelectedPump.pressure_setpoint = response * 100;
            return SelectedPump.pressure_setpoint;
        }

        /// <summary>
        /// The default leading_A appends "A" for pump 1. The reply is multiplied by 100, so 25
        /// becomes 2500, matching the division by 100 in SetMaxPressure.
        /// </summary>
        public double GetMaxPressure()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("MAXPRESS"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("PRESS"));
            SelectedPump.max_pressure = response * 100;
            return SelectedPump.max_pressure;
        }

        /// <summary>
        /// Divides the reply by 60000, the inverse of the setters' scaling, so 30 becomes 0.0005.
        /// The result is then truncated to seven significant digits.
        /// </summary>
        public float GetMaxFlowRate()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("MAXFLOW"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("FLOW"));
            SelectedPump.max_flow = HALib.TruncateToSignificantDigits(response / 60000, 7);
            return (float)SelectedPump.max_flow;
        }

        /// <summary>
        /// Same scaling as GetMaxFlowRate, without truncation.
        /// </summary>
        public float GetMaxFlowLimit()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("MFLOW"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("FLOW"));
            SelectedPump.max_flow_limit = response / 60000;
            return (float)SelectedPump.max_flow_limit;
        }

        public double GetMinPressure()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("MINPRESS"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("PRESS"));
            SelectedPump.min_pressure = response * 100;
            return SelectedPump.min_pressure;
        }

        public float GetMinFlowRate()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("MINFLOW"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("FLOW"));
            SelectedPump.min_flow = response / 60000;
            return (float)SelectedPump.min_flow;
        }

        /// <summary>
        /// Reads RLIMIT into refill_setpoint, the same field that SetRefillRate writes.
        /// </summary>
        public float GetRefillRateLimit()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("RLIMIT"));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("FLOW"));
            SelectedPump.refill_setpoint = response / 60000;
            return (float)SelectedPump.refill_setpoint;
        }

        public float GetFlowRateSetPoint()
        {
            lock (commLock)
            {
                SendSerial(BuildPumpDependentCommand("SETFLOW", true));
            }
            float response = ParseTextReturn(BuildPumpDependentCommand("FLOW", true));
            SelectedPump.flowrate_setpoint = response / 60000;
            return (float)SelectedPump.flowrate_setpoint;
        }

        /// <summary>
        /// The value is divided by 100 before sending, so 2500 is sent as "PRESSA=25" for pump 1.
        /// The cache is updated only when the reply is acknowledged and is not a PROBLEM report.
        /// </summary>
        public bool SetPressureSetPoint(double pressure_kPa)
        {
            var kpa = (float)(pressure_kPa / 100);
            lock (commLock)
            {
                var toreturn =  ReceiptAcknowledged(SendSerial(NumericPumpCommand("PRESS", kpa)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    SelectedPump.pressure_setpoint = pressure_kPa;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
            return false;
        }

        public bool SetFlowRateSetPoint(double flowrate_mlps)
        {

            lock (commLock)
            {
                // Exact double comparison, so only an identical value skips the send.
                if (FlowMode && SelectedPump.flowrate_setpoint == flowrate_mlps)
                {
                    return true;
                }

                // The value is multiplied by 60000 for sending, so 0.0005 is sent as 30.
                var milliLitersPerMin = (float)(flowrate_mlps * 60000);

                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("FLOW",milliLitersPerMin)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    SelectedPump.flowrate_setpoint = flowrate_mlps;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
            return false;
        }

        public bool SetMaxPressure(double max_pressure_kPa)
        {
            lock (commLock)
            {
                var kpa = (float)(max_pressure_kPa / 100);

                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("MAXPRESS", kpa)));
                var parseError = ParseErrors();

                if ( toreturn  &&  !parseError)
                {
                    SelectedPump.max_pressure = max_pressure_kPa;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
            return false;
        }

        public bool SetMinPressure(double min_pressure_kPa)
        {
            lock (commLock)
            {
                var kPa = (float)(min_pressure_kPa / 100);

                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("MINPRESS", kPa)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    SelectedPump.min_pressure = min_pressure_kPa;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
                return false;
        }

        public bool SetMaxFlowRate(double max_flowrate_mlps)
        {

            var milliLitersPerMin = (float)(max_flowrate_mlps * 60000);
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("MAXFLOW", milliLitersPerMin)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    // The cached value is rounded to five significant digits, unlike the other
                    // setters, which cache the caller's value as given.
                    SelectedPump.max_flow = HALib.RoundToSignificantDigits(max_flowrate_mlps, 5);
                    commandSentSinceInfo = true;
                    return true;
                }
            }
                return false;

        }

        /// <summary>
        /// The multiplication is done in float because the parameter is a float.
        /// </summary>
        public bool SetMinFlowRate(float min_flowrate_mlps)
        {

            var milliLitersPerMin = (float)(min_flowrate_mlps * 60000);
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("MINFLOW", milliLitersPerMin)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    SelectedPump.min_flow = min_flowrate_mlps;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The "=" operand makes this set the refill rate rather than start a refill.
        /// </summary>
        public bool SetRefillRate(double refill_rate_mlps)
        {
            var milliLitersPerMin = (float)(refill_rate_mlps * 60000);
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("REFILL", milliLitersPerMin)));
                var parseError = ParseErrors();

                if (toreturn && !parseError)
                {
                    SelectedPump.refill_setpoint = refill_rate_mlps;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
            return false;

        }

        public bool SetMaxFlowLimit(double max_flow_limit_mlps)
        {

            var milliLitersPerMin = (float)(max_flow_limit_mlps * 60000);
            lock (commLock)
            {
                var toreturn = ReceiptAcknowledged(SendSerial(NumericPumpCommand("MFLOW", milliLitersPerMin)));
                var parseError = ParseErrors();

                if (toreturn  &&  !parseError)
                {
                    SelectedPump.max_flow_limit = max_flow_limit_mlps;
                    commandSentSinceInfo = true;
                    return true;
                }
            }
                return false;

        }

        /// <summary>
        /// Disposes the four pump objects and then the base device only on an explicit Dispose. The
        /// disposed flag makes repeated calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    pumpA.Dispose();
                    pumpB.Dispose();
                    pumpC.Dispose();
                    pumpD.Dispose();
                    base.Dispose(true);
                }
                disposed = true;
            }
        }
    }

    /// <summary>
    /// Per-pump cache of readings, set points, limits, status characters and mode, owned and
    /// disposed by ISCOPumpWrapper. Each instance owns an internal pressure sensor object that
    /// receives every parsed pressure.
    /// </summary>
    public class ISCOIndividualPump : IDisposable
    {
        [ConfigurablePropertyAttribute()]
        public char Letter { get; }

        public double pressure;
        public double pressure_setpoint;

        public double max_pressure;
        public double min_pressure;

        public double flowrate;
        public double flowrate_setpoint;

        public double refill_setpoint;

        public double max_flow;
        public double min_flow;

        public double max_flow_limit;
        public double volume;

        /// <summary>
        /// Single-character status codes from the G&amp; reply. A field longer than one character
        /// stores '\0'.
        /// </summary>
        public char operation_status;
        public char control_status;
        public char problem_status;

        public string mode;

        public ISCO_InternalPressureSensor InternalPresssureSensor;
        private bool disposed;

        public ISCOIndividualPump(char letter = 'A')
        {
            Letter = letter;

            InternalPresssureSensor = new ISCO_InternalPressureSensor();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    InternalPresssureSensor.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Looks up names only among public properties, case-sensitively. Fields such as pressure
        /// are not found, so they log a warning and return null or ignore the set.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                if (GetType().GetProperty(propertyName) == null)
                {
                    GeneralServices.ErrorLogger.Warning("Property ISCOIndividualPump." + propertyName + " does not exist!", null, "PUMP", true);
                    return null;
                }
                return GetType().GetProperty(propertyName).GetValue(this, null);
            }
            set
            {
                if (GetType().GetProperty(propertyName) == null)
                {
                    GeneralServices.ErrorLogger.Warning("Property ISCOIndividualPump." + propertyName + " does not exist!", null, "PUMP", true);
                    return;
                }
                GetType().GetProperty(propertyName).SetValue(this, value, null);
            }
        }

        /// <summary>
        /// A raw value of 500 gives (500 / 5) × 6.89475729 = 689.475729. An unparsable value leaves
        /// both pressure and the sensor unchanged.
        /// </summary>
        public void ParseRawPressure(string raw)
        {
            if (!float.TryParse(raw, out var tmp))
            {
                return;
            }

            pressure = (tmp / 5) * 6.89475729;
            InternalPresssureSensor.SetPressure(pressure);
        }
    }
}
