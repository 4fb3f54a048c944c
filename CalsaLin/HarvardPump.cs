using GeneralServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;


namespace CalsaLin
{
    /// <summary>
    /// Drives one pump channel over a shared serial link and tracks its flow and the volume moved
    /// through the current syringe from polled status replies.
    /// </summary>
    public class HarvardPump : SerialPumpBase, IPump, IDeviceBase, INotifyPropertyChanged, ILetterDevice
    {
        public enum HarvardLetters
        {
            A,
            B
        }

        static readonly string[] separator = ["\r\n", "\r", "\n"];

        private long _currentPumpRate_fl_per_s;
        private long _infusedVolume_fl;

        private readonly List<string> PossibleTerminators;

        private readonly string _harvardLetter;
        private char _motorDirection, _stallStatus, _targetReachedState, _targetMotorDirection;
        private bool Withdraw;
        private double currentDispensedAmount;
        private double currentWithdrawAmount;
        private double lastDispensedAmount;
        private double lastWithdrawAmount;
        public string lastSetFlow;
        private bool disposed;
        private bool _stallStopSent;

        [ConfigurableProperty]
        public string Letter => _harvardLetter;

        public static List<string> HarvardLetterList => Enum.GetNames(typeof(HarvardLetters)).ToList();

        public override string Type { get; protected set; }

        /// <summary>
        /// Opens the port (commands end with a carriage return), turns the echo on, which the
        /// status parsing expects as the first reply line, and reads the status once; a valid
        /// status line marks the pump connected. The letter picks the status line of a dual pump.
        /// </summary>
        public HarvardPump(string comPort, int baud, string letter = null)
        {
            Nickname = Name = "Harvard Pump";
            BrandName = "Harvard";
            _harvardLetter = letter;
            // A reply ends with the prompt printed on a new line: ':' idle, '>' infusing, '<'
            // withdrawing, '*' stalled, "T*" target reached.
            PossibleTerminators = ["\n:", "\n>", "\n<", "\n*", "\nT*"];

            Serial.SetupSerial(comPort, baud, "\r");

            SetEchoOn();
            GetStatus();
        }

        public override string GetLogTitle()
        {
            return $"Harvard-{ComPort}-{BaudRate}-{Nickname}";
        }

        private string SendSerial(string CommandMessage = null, string PumpLetter = null, bool get_result = true)
        {
            // Holding the lock for the whole write-and-read keeps each reply paired with its own
            // command when threads poll and command together.
            lock (this)
            {
                if (!Serial.VerifyOpen()) return null;

                Sport.WriteLine(CommandMessage);

                if (!get_result)
                {
                    // This sends the serial message and doesn't wait for result
                    return null;
                }

                // if you get here, you should expect a response, so read it

                string message = string.Empty;
                string oneChar = string.Empty;
                // Each pass either appends whatever has arrived or sleeps about 1 ms, so max
                // bounds the wait to roughly 1000 empty reads before a partial reply is returned
                // as is.
                int containsTerm = 0, max = 1000;

                // A reply counts as complete as soon as any configured terminator appears anywhere
                // in the text read so far.
                while (PossibleTerminators.Any(s => message.Contains(s)) == false && containsTerm < max)
                {
                    oneChar = Sport.ReadExisting().ToString();

                    if (oneChar != string.Empty)
                    {
                        message += oneChar;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    containsTerm++;
                }

                return message;
            }
        }

        public string GetConfig()
        {
            return SendSerial("config");
        }

        public static string GetCondition()
        {
            // Returns error string, this doesn't corrospond with Harvard PHD 2000 command set
            return "Condition is not a command on the PHD|ULTRA";
        }

        public void SetEchoOn()
        {
            SendSerial("echo On");
        }

        public void SetTime()
        {
            DateTime now = DateTime.Now;
            string dateString = now.ToString("MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            AuditLogger.Debug("dateString: " + dateString, "GENERAL");
            SendSerial($"time {dateString}");
        }

        public void SetNVRAMnone()
        {
            SendSerial("nvram none");
        }

        public void SetNVRAMoff()
        {
            SendSerial("nvram off");
        }

        public bool GetStatus()
        {
            string feedback = SendSerial("status");

            if (string.IsNullOrEmpty(feedback)) return false;


            // The status reply is split into lines: the pump with letter "B" reads line 2 and
            // needs at least 3 lines, and any other letter reads line 1 and needs at least 2.
            List<string> getStatusStringSplit = feedback.Split(separator, StringSplitOptions.None).ToList();

            // Check if status query returned error
            if (getStatusStringSplit.Count < (_harvardLetter == "B" ? 3 : 2))
            {
                ErrorLogger.Warning($"Status is too short: {feedback}");
                return false;
            }

            // Designate the split of Status Query that pertains to this specific pump
            string getStatusStringModded;

            if (_harvardLetter == "B")
            {
                getStatusStringModded = getStatusStringSplit[2];
            }
            else //"a".  I won't do an assert on this string. I'll just assume it is what it is.
            {
                getStatusStringModded = getStatusStringSplit[1];
            }

            return ParseStatusSubString(getStatusStringModded);
        }


        /// <summary>
        /// Parse the subString to fit the specific pump
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private bool ParseStatusSubString(string line)
        {
            // Check if status was bad
            List<string> ElementsList = line.Trim().Split(' ').ToList();
            // Needs four space-separated fields: rate in fl/s, one field not used here, volume in
            // fl, and a flag string.
            if (ElementsList.Count < 4)
            {
                ErrorLogger.Warning($"Elements is too short: {line}");
                return false;
            }

            try
            {
                // Values come in femtoliters; dividing by 1e12 gives mL, so a rate of 5000000000
                // fl/s is 0.005 mL/s.
                _currentPumpRate_fl_per_s = Convert.ToInt64(ElementsList[0]);
                _infusedVolume_fl = Convert.ToInt64(ElementsList[2]);
            }
            catch
            {
                ErrorLogger.Warning($"Conversion to int64 failed: {line}");
                return false;
            }

            string lastString = ElementsList[3];
            // Flag characters are read at positions 0 (motor direction), 2 (stall) and 5 (target
            // reached), so at least 6 characters are required.
            if (lastString.Length < 6)
            {
                ErrorLogger.Warning($"lastString is too short: {lastString}");
                return false;
            }

            _motorDirection = lastString[0];
            _stallStatus = lastString[2];
            _targetReachedState = lastString[5];

            // A stall stops the pump and returns before Pumping, Flow or the volume totals are
            // updated from this reply.
            if (_stallStatus == 'S')
            {
                AuditLogger.Warning($"PUMP HAS STALLED!");
                if (!_stallStopSent)
                {
                    _stallStopSent = true;
                    Stop();
                }
                return false;
            }
            _stallStopSent = false;

            // Only uppercase 'I' or 'W' counts as moving; the withdraw test accepts either case,
            // so direction is known even when stopped.
            Pumping = _motorDirection == 'I' || _motorDirection == 'W';
            Withdraw = _motorDirection == 'w' || _motorDirection == 'W';
            // Flow is signed in mL/s, negative while withdrawing and 0 when not pumping.
            Flow = Pumping.GetValueOrDefault() ? (Withdraw ? -1d : 1d) * _currentPumpRate_fl_per_s / 1e12 : 0d;
            Connected = true;


            if (!Withdraw)
            {
                // lastDispensedAmount briefly holds the change since the previous poll and then
                // the new total; if the previous total was 0.2 mL and the pump reports 0.5 mL, 0.3
                // mL comes off the syringe and 0.5 is kept for the next poll.
                currentDispensedAmount = (_infusedVolume_fl / 1e12);
                lastDispensedAmount = currentDispensedAmount - lastDispensedAmount;
                if (CurrentSyringe != null)
                {
                    CurrentSyringe.Volume -= lastDispensedAmount;
                }
                lastDispensedAmount = currentDispensedAmount;
            }
            else
            {
                // Withdrawn volume is stored as a negative number, so subtracting its change adds
                // volume back into the syringe.
                currentWithdrawAmount = -(_infusedVolume_fl / 1e12);
                lastWithdrawAmount = currentWithdrawAmount - lastWithdrawAmount;
                if (CurrentSyringe != null)
                {
                    CurrentSyringe.Volume -= lastWithdrawAmount;
                }
                lastWithdrawAmount = currentWithdrawAmount;
            }
            // Net volume: dispensed total plus the negative withdrawn total.
            VolumeDispensed = lastDispensedAmount + lastWithdrawAmount;
            return true;
        }

        protected override bool UpdateStats()
        {
            bool? pumpingBefore = Pumping;
            // When the pumping state changed since the last poll, the status is read a second time
            // so the new state is confirmed before the base stats run.
            IsPumping();
            if (Pumping != pumpingBefore)
            {
                IsPumping();
            }
            return base.UpdateStats();
        }

        public List<List<string>> SendAndParse(string command, string PumpLetter = null)
        {
            string outputStr = SendSerial(command, PumpLetter);
            // Each reply line becomes a list of space-separated words, so results[line][word].
            List<string> outputStr_SplitByLine = (outputStr ?? string.Empty).Split(separator, StringSplitOptions.None).ToList();
            List<List<string>> outputStr_SplitByWhiteSpace = [];

            foreach (string str in outputStr_SplitByLine)
            {
                outputStr_SplitByWhiteSpace.Add(str.Trim().Split(' ').ToList());
            }
            return outputStr_SplitByWhiteSpace;
        }


        public double GetDiameter()
        {
            List<List<string>> results = SendAndParse("diameter", _harvardLetter);

            int resultIndex = 0;
            // When the pump echoes commands, the first line is the echoed command and the value is
            // on the next line.
            if (results[0][0] == "diameter")
            {
                resultIndex = resultIndex + 1;
            }

            if (!double.TryParse(results[resultIndex][0], out double GetReturnedDiameter))
            {
                AuditLogger.Debug($"Diameter?: {results[resultIndex]}");
                // An unparsable reply is reported as 0 rather than an error.
                return 0;
            }

            AuditLogger.Debug($"Diameter: {GetReturnedDiameter}");
            return GetReturnedDiameter;
        }

        /// <summary>
        /// Sends the syringe's inner diameter in mm with the diameter command.
        /// </summary>
        public override void UpdateSyringe()
        {
            SendSerial("diameter " + CurrentSyringe.InnerDiameter.ToString(), _harvardLetter);
        }

        public double GetVolume()
        {
            var results = SendAndParse("svolume", _harvardLetter);

            int resultIndex = 0;
            if (results[0][0] == "svolume")
            {
                resultIndex = resultIndex + 1;
            }

            if (!double.TryParse(results[resultIndex][0], out double GetReturnedSvolume))
            {
                AuditLogger.Debug($"SVolume?: {results[resultIndex]}");
                return 0;
            }
            if (results[resultIndex].Count > 1)
            {
                // Syringe volume is returned in mL: a reply of 500 ul becomes 0.5. Any unit other
                // than ul or ml yields 0.
                if (results[resultIndex][1] == "ul") { GetReturnedSvolume = GetReturnedSvolume / 1000; }
                else if (results[resultIndex][1] != "ml")
                {
                    AuditLogger.Debug($"SVolume?: {results[resultIndex]}");
                    return 0;
                }
            }

            AuditLogger.Debug($"Volume: {GetReturnedSvolume}");
            return GetReturnedSvolume;
        }

        public override void Pump()
        {
            base.Pump();
        }

        /// <summary>
        /// Start the pump Forward.
        /// </summary>
        public void StartPump()
        {
            GetStatus();

            // Direction comes from the last SetFlow call: 'I' infuses, 'W' withdraws, and before
            // any SetFlow the plain run command is used.
            if (_targetMotorDirection == 'i' || _targetMotorDirection == 'I')
            {
                SendSerial("irun", _harvardLetter);
            }
            else if (_targetMotorDirection == 'w' || _targetMotorDirection == 'W')
            {
                SendSerial("wrun", _harvardLetter);
            }
            else
            {
                SendSerial("run", _harvardLetter);
            }
        }

        public void SwitchDirection()
        {
            SendSerial("rrun", _harvardLetter);
        }

        public override void Stop()
        {
            AuditLogger.Debug($"STOP BUTTON/Stop 1");
            // The stop command is sent in a background task before and, if status still shows
            // pumping after base.Stop, again afterwards; neither task is awaited.
            StopPumpThreadTask();

            base.Stop();

            if (Pumping.GetValueOrDefault())
            {
                AuditLogger.Debug($"STOP BUTTON/Stop 2");
                StopPumpThreadTask();
            }
        }

        // Separate from the Stop method because Stop triggers logger event, we need to run this method at start + end of teachpadpump to get some syncronicity

        protected void StopPumpThreadTask()
        {

            // Runs off the caller's thread so Stop returns without waiting on the serial lock or
            // the status reply.
            Task workerTask = new Task(() =>
            {
                StopPump();
                IsPumping();
            });
            workerTask.Start();
        }

        public void StopPump()
        {
            SendSerial("stop", _harvardLetter);
        }

        public override bool? IsPumping()
        {
            GetStatus();
            return Pumping;
        }

        /// <summary>
        /// Nominal setting of the target volume in milliliters
        /// </summary>
        /// <param name="targetVolume"></param>
        public string SetTargetVolume(double targetVolume) // arg should be in milliliters
        {
            string commandResult;
            // Clears the accumulated volume before setting a new target; the reply is not
            // inspected.
            commandResult = SendSerial("cvolume"); // I'll need to see the situation it hits this, but if it times out, it's because it's already cleared. I won't do anything with commanderesult though because Error Warnings are bad and I don't want to lock the program
            // Target volume is sent with the "m" unit, so the argument is in mL.
            commandResult = SendSerial("tvolume " + targetVolume.ToString() + " m");
            return commandResult;
        }

        /// <summary>
        /// Nominal setting of the flow rate in mL/sec
        /// </summary>
        /// <param name="setflow"></param>
        public string SetFlow(double setflow)  // arg should be in mL/s
        {
            if (setflow < 0)
            {
                bool directionChanged = _targetMotorDirection != 'W';
                _targetMotorDirection = 'W';
                // Rates are sent as magnitudes with up to 12 decimals and no leading zero, so
                // 0.005 is sent as ".005"; the sign only sets the target direction.
                string setFlowString_Withdrawing = ((-1.0 * setflow).ToString(".############"));

                // A rate string equal to the last one sent for the same direction is not resent,
                // and the method then returns null.
                if (setFlowString_Withdrawing != lastSetFlow || directionChanged)
                {
                    lastSetFlow = setFlowString_Withdrawing;
                    return SendSerial("wrate " + lastSetFlow + " m/s");
                }
                return null;
            }
            else
            {
                bool directionChanged = _targetMotorDirection != 'I';
                _targetMotorDirection = 'I';
                string setFlowString_Infusing = (setflow.ToString(".############"));

                if (setFlowString_Infusing != lastSetFlow || directionChanged)
                {
                    lastSetFlow = setFlowString_Infusing;
                    return SendSerial("irate " + lastSetFlow + " m/s");
                }
                return null;
            }
        }

        public override bool GenerateFlow(double setflow)
        {
            // Rounding to 12 significant digits keeps the comparison with Flow from seeing tiny
            // float differences as a new rate.
            setflow = HALib.RoundToSignificantDigits(setflow, 12);

            double flowBefore = Flow;
            // The target is 99% of the syringe size and at least 1 mL; a 10 mL syringe gives 9.9,
            // which is set again once the target is reached or more than 9.405 mL has moved.
            double effectiveVolume = HALib.RoundToSignificantDigits(Math.Max(1, CurrentSyringe.MaxVolume * 0.99f), 12);
            if (_targetReachedState == 'T' || Math.Abs(VolumeDispensed) > 0.95 * effectiveVolume)
            {
                SetTargetVolume(effectiveVolume);
            }
            // A zero flow only stops the pump; direction and the rate last sent are left as they
            // were.
            if (setflow == 0)
            {
                StopPump();
                return true;
            }
            if (flowBefore != setflow)
            {
                SetFlow(setflow);
                // A change of sign also reverses the running motor, since setting a rate alone
                // does not change direction.
                if (flowBefore != 0 && (flowBefore < 0) != (setflow < 0))
                {
                    SwitchDirection();
                }
            }
            // Status is refreshed so the pump is started only when it is not already running.
            GetStatus();
            if (!Pumping.GetValueOrDefault())
            {
                StartPump();
            }
            return true;
        }

        #region IDisposable implementation
        /// <summary>
        /// Performs the following in this sequence:
        /// Disposes when disposing == true: StopPump(), Serial.CloseSerial(), 
        /// Serial.Dispose(), base.Dispose(true).
        /// Sets the _disposed flag to true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The stop command goes out before the port is closed, because it needs the
                    // open port.
                    StopPump();
                    Serial.CloseSerial();
                    Serial.Dispose();
                    base.Dispose(true);
                }
                disposed = true;
            }
        }
        #endregion
    }
}
