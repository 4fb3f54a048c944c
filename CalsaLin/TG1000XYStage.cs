/*
 * Drives the X and Y axes of a TG1000 controller and keeps a named list of saved XY positions.
 * Each move is a text command sent through the parent microscope's SendCommand and judged by
 * IsSuccessfulResponse. Limits parsed from info messages, one axis per message, bound the absolute
 * and relative moves. CurrentXPosition and CurrentYPosition are refreshed from query replies and
 * serve as the base for relative clamping and for saving. Saved positions are appended with names
 * derived from the last entry's name, and they are renamed on delete so the sequence has no gap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using GeneralServices;

namespace CalsaLin
{
    public class TG1000XYStage : XYStageBase
    {
        public TG1000XYStage(ASIMicroscopeTG1000 microscope)
            : base(microscope)
        {
            BrandName = microscope.BrandName;
            Name = Model = Nickname = $"{microscope.Model} XYStage";

            // Starts empty; each entry holds a name, an X value and a Y value.
            ConfiguredXYList = new ObservableCollection<Tuple<string, double, double>>();
        }

        public override string DisplayUnits => Units.DistanceDisplay;
        public override string Type { get; protected set; } = "ASI TG1000_XYStage";

        public override string SerialQueryLetter => "X Y";

        public override bool VerifyConnection()
        {
            LastConnectionCheck = CalsaLin.HALib.UnixTime();

            // Queries both axes; the success of the reply alone sets IsConnected.
            string transmitString = "W X Y";

            var returnString = ParentMicroscope.SendCommand(transmitString);
            IsConnected = ASIMicroscopeTG1000.IsSuccessfulResponse(returnString);
            return IsConnected;
        }

        /// <summary>
        /// The argument is ignored; a bare "Z" command is sent.
        /// </summary>
        public override bool ResetOrigin(object r)
        {
            var response = ParentMicroscope.SendCommand("Z");
            return ASIMicroscopeTG1000.IsSuccessfulResponse(response);
        }

        /// <summary>
        /// Returns whether the controller accepted the command, and unlike the other moves it logs
        /// nothing on failure.
        /// </summary>
        public override bool GotoOrigin()
        {
            // send the command
            var response = ParentMicroscope.SendCommand("M X Y");
            return ASIMicroscopeTG1000.IsSuccessfulResponse(response);
        }

        public override bool SetAbsXPosition(object x)
        {
            // A non-numeric argument returns false before any command is sent.
            if (!double.TryParse(x.ToString(), out var value)) { return false; }

            // Targets outside the parsed X limits are clamped to the nearest limit, so with limits
            // 0 and 1000 a request for 1200 moves to 1000.
            if (value < MinX) { value = MinX; }
            if (value > MaxX) { value = MaxX; }

            // send the command
            var response = ParentMicroscope.SendCommand("M X=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("SetAbsXPosition failed to send to XYStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override bool SetAbsYPosition(object y)
        {
            if (!double.TryParse(y.ToString(), out var value)) { return false; }

            // Same clamping as SetAbsXPosition, against the Y limits.
            if (value < MinY) { value = MinY; }
            if (value > MaxY) { value = MaxY; }

            // send the command
            var response = ParentMicroscope.SendCommand("M Y=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("SetAbsYPosition failed to send to XYStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        /// <summary>
        /// The relative step is clamped so that the position it would reach stays within the
        /// absolute limits.
        /// </summary>
        public override bool MoveXPosition(object x)
        {
            if (!double.TryParse(x.ToString(), out var value)) { return false; }

            // Example: at X 500 with MaxX 1000, a step of 800 would reach 1300, so it is cut to
            // 500. The clamp is only as good as CurrentXPosition, which this method does not
            // refresh.
            if (CurrentXPosition + value < MinX) { value = MinX - CurrentXPosition; }
            if (CurrentXPosition + value > MaxX) { value = MaxX - CurrentXPosition; }

            // send the command
            var response = ParentMicroscope.SendCommand("R X=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("MoveXPosition failed to send to XYStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override bool MoveYPosition(object y)
        {
            if (!double.TryParse(y.ToString(), out var value)) { return false; }

            // Example: at Y -200 with MinY -1000, a step of -900 would reach -1100, so it is cut
            // to -800.
            if (CurrentYPosition + value < MinY) { value = MinY - CurrentYPosition; }
            if (CurrentYPosition + value > MaxY) { value = MaxY - CurrentYPosition; }

            // send the command
            var response = ParentMicroscope.SendCommand("R Y=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("MoveYPosition failed to send to XYStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override bool ChangeXYPosition(object xy)
        {
            // Expects an entry shaped like those in ConfiguredXYList; anything else returns false.
            // Both coordinates go in one command and are not clamped to the limits.
            var pos = xy as Tuple<string, double, double>;
            if (pos == null) { return false; }

            string commandSend = $"{"M "}X={pos.Item2} Y={pos.Item3}";
            AuditLogger.Debug($"Change XY Position [{commandSend}]", category: "GENERAL");

            var response = ParentMicroscope.SendCommand(commandSend);
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("ChangeXYPosition failed to send " + commandSend + " to XYStage Controller", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override bool SaveXYPosition(object xy)
        {
            try
            {
                // The name of each new position comes from the last saved name, so names go on in
                // order (A, B, C...) as long as positions are only appended and deleted.
                var lastIndex = !ConfiguredXYList.Any() ? 0 : CalsaLin.HALib.IntFromExcelColumnName(ConfiguredXYList.Last().Item1);
                // The recorded coordinates are the last known CurrentXPosition and
                // CurrentYPosition, not a fresh query.
                var newPos = new Tuple<string, double, double>(CalsaLin.HALib.ExcelColumnNameFromInt(lastIndex), CurrentXPosition, CurrentYPosition);
                AuditLogger.Debug($"Save XY Position {newPos}", category: "GENERAL");

                ConfiguredXYList.Add(new Tuple<string, double, double>(CalsaLin.HALib.ExcelColumnNameFromInt(lastIndex), CurrentXPosition, CurrentYPosition));

                TriggerUpdate();

                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the naming helpers or the logger end up here and return false
                // before anything is added.
                ErrorLogger.Error("SaveXYPosition failed to save X/Y Position", e, category: "MICROSCOPE");

                return false;
            }
        }

        public override void TriggerUpdate()
        {
            OnPropertyChanged(nameof(ConfiguredXYList));
        }

        public override bool DeleteXYPosition(object xy)
        {
            Tuple<string, double, double> pos = xy as Tuple<string, double, double>;
            if (pos == null) { return false; }

            // The entry is found by value equality, since tuples compare their items.
            var index = ConfiguredXYList.IndexOf(pos);
            if (index < 0) { return false; }

            // Instead of removing at the index, each later entry is copied one slot up, with its
            // name recomputed from its old name through the same helpers SaveXYPosition uses,
            // offset by 2. The last slot, now a duplicate, is removed afterwards.
            if (index < ConfiguredXYList.Count - 1)
            {
                for (var i = index; i < ConfiguredXYList.Count - 1; i++)
                {
                    var name = CalsaLin.HALib.ExcelColumnNameFromInt(CalsaLin.HALib.IntFromExcelColumnName(ConfiguredXYList[i + 1].Item1) - 2);
                    ConfiguredXYList[i] = new Tuple<string, double, double>(name, ConfiguredXYList[i + 1].Item2, ConfiguredXYList[i + 1].Item3);
                }
            }

            // The logged entry is the last slot, which is the one being dropped and not
            // necessarily the entry that was requested.
            AuditLogger.Debug($"Delete XY Position [{ConfiguredXYList[ConfiguredXYList.Count - 1]}]", category: "GENERAL");

            ConfiguredXYList.RemoveAt(ConfiguredXYList.Count - 1);

            OnPropertyChanged(nameof(ConfiguredXYList));

            return true;
        }

        public override void UpdateCurrentPosition()
        {
            var result = ParentMicroscope.SendCommand("W X Y");

            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(result)) { return; }

            var splitResult = result.Split(' ');
            // Needs three tokens, with X in the second and Y in the third. Each axis updates on
            // its own, so one bad token leaves only that axis unchanged.
            if (splitResult.Length < 3) { return; }
            if (double.TryParse(splitResult[1], out var outVal))
            {
                CurrentXPosition = outVal;
            }
            if (double.TryParse(splitResult[2], out outVal))
            {
                CurrentYPosition = outVal;
            }
        }

        public override void ResetController()
        {
            // The outcome is only logged and is not returned.
            var commandResult = ParentMicroscope.SendCommand("~ X");
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(commandResult))
            {
                AuditLogger.Debug($"Reset XYStage Controller failed", category: "GENERAL");
                return;
            }
            AuditLogger.Debug($"Reset XYStage Controller successful", category: "GENERAL");
        }

        public override bool ParseSetupMessage(string message)
        {
            IsSetupComplete = false;

            if (!message.Contains("XYMotor")) { return false; }

            // Takes the address from the line containing "XYMotor": the last space-separated token
            // before the first colon, so "A 2: XYMotor" gives 2.
            string motorAdd = message.Split('\r')?.FirstOrDefault(l => l.Contains("XYMotor"))?.Split(':')?.FirstOrDefault()?.Split(' ')?.LastOrDefault();
            if (int.TryParse(motorAdd, out var motorInt))
            {
                MotorAddress = motorInt;
            }
            else
            {
                return false;
            }

            // Setup completes before VerifyConnection, whose result only sets IsConnected.
            IsSetupComplete = true;

            VerifyConnection();

            return IsSetupComplete;
        }

        public override bool ParseInfoMessage(string message, string axis)
        {
            if (!(message.Contains("Max Lim") && ASIMicroscopeTG1000.VerifyAxisFromInfo(message, axis)))
            {
                return false;
            }

            return ParseLimits(message, axis);
        }

        private bool ParseLimits(string message, string axis)
        {
            // Each message carries limits for one axis. The axis argument decides whether they
            // become the X pair or the Y pair, and any other axis returns false.
            var limits = ASIMicroscopeTG1000.ParseOutDoubleAxisLimits(message, 1000);
            if (limits != null && axis == "X")
            {
                MinX = limits.Item1;
                MaxX = limits.Item2;

                return true;
            }

            if (limits != null && axis == "Y")
            {
                MinY = limits.Item1;
                MaxY = limits.Item2;

                return true;
            }

            return false;
        }

        public override bool ParseValuesFromMessage(string query, string response)
        {
            // Both X and Y must appear in the query, or nothing is read.
            if (!TryFindIndexInQuery("X", query, out var xIndex) || !TryFindIndexInQuery("Y", query, out var yIndex)) { return false; }

            // X is stored before Y is read, so if Y fails, X is already updated while the method
            // returns false.
            if (TryGetValueFromIndex(xIndex, response, out var outValue))
            {
                CurrentXPosition = outValue;
            }
            else
            {
                return false;
            }

            if (TryGetValueFromIndex(yIndex, response, out outValue))
            {
                CurrentYPosition = outValue;
            }
            else
            {
                return false;
            }

            return true;
        }

        public override void SetToMaxSpeed()
        {
            // The controller caps the requested speed at the axis maximum; the value read back is
            // logged to show what it accepted.
            if (ASIMicroscopeTG1000.IsSuccessfulResponse(ParentMicroscope.SendCommand("S X=100000000 Y=100000000")))
            {
                AuditLogger.Debug("XY Stage speed set to max : " + ParentMicroscope.SendCommand("S X? Y?"));
                return;
            }
            // A failure is also shown to the user in a message box.
            ErrorLogger.Error("Failed to set XY Stage speed to max", category: "MICROSCOPE", showMsgBox: true);
        }
    }
}
