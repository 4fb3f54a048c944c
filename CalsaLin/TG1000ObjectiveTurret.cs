/*
 * Drives the objective turret axis of a TG1000 controller through the parent microscope's
 * SendCommand, and keeps two lists of objective slots. Limits parsed from the controller's info
 * text set the allowed slot range. On the first parse they also fill AvailableObjectiveList with
 * one Empty entry per slot. ConfigureObjectiveTurret then assigns types to slots and mirrors the
 * non-empty ones into ConfiguredObjectiveList. Position replies become CurrentObjectivePosition,
 * and the configured entry with that slot number decides CurrentObjectiveType.
 */
using GeneralServices;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;

namespace CalsaLin
{
    public class TG1000ObjectiveTurret : ObjectiveTurretBase
    {
        /// <summary>
        /// Both lists start empty; AvailableObjectiveList is only filled once ParseLimits has run.
        /// </summary>
        public TG1000ObjectiveTurret(ASIMicroscopeTG1000 microscope)
            : base(microscope)
        {
            BrandName = microscope.BrandName;
            Name = Model = Nickname = $"{microscope.Model} Objective Turret";

            AvailableObjectiveList = new ObservableCollection<Tuple<int, string, double>>();
            ConfiguredObjectiveList = new ObservableCollection<Tuple<int, string, double>>();
        }

        public override string DisplayUnits => Units.PositionDisplay;

        public override string Type { get; protected set; } = "ASI TG1000_ObjectiveTurret";
        public override string SerialQueryLetter => "O";

        public override bool MoveObjective(object pos)
        {
            // A null or non-integer argument returns false without sending anything, since
            // pos?.ToString() then gives null or text that TryParse rejects.
            if (!int.TryParse(pos?.ToString(), out var value)) { return false; }

            // Out-of-range slots are clamped rather than rejected: with limits 1 and 6, a request
            // for 9 moves to slot 6.
            if (value < MinTurretValue) { value = MinTurretValue; }
            if (value > MaxTurretValue) { value = MaxTurretValue; }

            // Asking for the slot already held in CurrentObjectivePosition counts as success and
            // sends no command, so this relies on that value being up to date.
            if (value == CurrentObjectivePosition) { return true; }

            // send the command
            var response = ParentMicroscope.SendCommand("M O=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("MoveObjective failed to send to Objective Turrent", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override void ConfigureObjectiveTurret()
        {
            // Slot numbers start at 1 and list indexes at 0, so slot 3 is at index 2; this relies
            // on ParseLimits having filled the list in slot order from 1. SelectedAvailableTurret
            // and SelectedObjectiveType must be set before this call.
            var turretIndex = SelectedAvailableTurret.Item1 - 1;
            // Copy of the selected slot, taken before its list entry is replaced.
            var dupeObj = new Tuple<int, string, double>(SelectedAvailableTurret.Item1, SelectedAvailableTurret.Item2, SelectedAvailableTurret.Item3);

            var newType = SelectedObjectiveType.Description();

            AvailableObjectiveList[turretIndex] = new Tuple<int, string, double>(SelectedAvailableTurret.Item1, SelectedObjectiveType.Description(), SelectedAvailableTurret.Item3);

            // A slot set to Empty is dropped from ConfiguredObjectiveList. A slot already listed
            // gets the new type and keeps its third value. A slot not yet listed is added with 0
            // as its third value.
            if (ConfiguredObjectiveList.Any(x => x.Item1 == dupeObj.Item1))
            {
                var objIndex = ConfiguredObjectiveList.IndexOf(ConfiguredObjectiveList.First(x => x.Item1 == dupeObj.Item1));

                if (newType == ObjectiveType.Empty.Description())
                {
                    ConfiguredObjectiveList.RemoveAt(objIndex);
                }
                else
                {
                    ConfiguredObjectiveList[objIndex] = new Tuple<int, string, double>(dupeObj.Item1, newType, dupeObj.Item3);
                }
            }
            else
            {
                ConfiguredObjectiveList.Add(new Tuple<int, string, double>(dupeObj.Item1, newType, 0));
            }

            // Tuples are immutable and the old entry is no longer in the list, so the selection is
            // pointed at the new entry.
            SelectedAvailableTurret = AvailableObjectiveList[turretIndex];

            OnPropertyChanged(nameof(ConfiguredObjectiveList));
        }

        public override bool ParseInfoMessage(string message, string axis)
        {
            if (!(message.Contains("Max Lim") && ASIMicroscopeTG1000.VerifyAxisFromInfo(message, axis)))
            {
                return false;
            }

            return ParseLimits(message, axis);
        }

        public override bool ParseSetupMessage(string message)
        {
            IsSetupComplete = false;

            if (!message.Contains("Tur"))
            {
                return false;
            }

            // Takes the first carriage-return-separated line containing "Tur", keeps the text
            // before its first colon, and uses that text's last space-separated token as the motor
            // address; a line "A 7: Tur" gives 7.
            string motorAdd = message.Split('\r')?.FirstOrDefault(l => l.Contains("Tur"))?.Split(':')?.FirstOrDefault()?.Split(' ')?.LastOrDefault();
            if (int.TryParse(motorAdd, out var motorInt))
            {
                MotorAddress = motorInt;
            }
            else
            {
                return false;
            }


            // The command is prefixed with the motor address. If the controller rejects it, setup
            // fails; a failed save afterwards is only logged, and setup still completes.
            var result = ParentMicroscope.SendCommand(MotorAddress + " " + "CCA Z=14"); // RDSBYTE: Stop shortest path
            if (ASIMicroscopeTG1000.IsSuccessfulResponse(result))
            {
                var result2 = ParentMicroscope.SendCommand("SS Z"); // Stop Shortest Path, Save Status
                if (!ASIMicroscopeTG1000.IsSuccessfulResponse(result2))
                {
                    ErrorLogger.Error("Objective stop shortest path failed to save to flash", exception: null, category: "MICROSCOPE");
                }
            }
            else
            {
                ErrorLogger.Error("Objective stop shortest path failed to send to Objective Turrent", exception: null, category: "MICROSCOPE");
                return false;
            }

            // Completion is set before VerifyConnection, which only updates IsConnected, so a
            // failed check still returns true here.
            IsSetupComplete = true;

            VerifyConnection();

            return IsSetupComplete;
        }

        public override bool ParseValuesFromMessage(string query, string response)
        {
            // The position of "O" in the query gives the index of the matching value in the
            // response.
            if (!TryFindIndexInQuery("O", query, out var objIndex)) { return false; }

            if (TryGetValueFromIndex(objIndex, response, out var outValue))
            {
                // The value is truncated to a whole slot number.
                CurrentObjectivePosition = (int)outValue;

                try
                {
                    // The type stays Empty when there is no configured list, no entry for this
                    // slot, or any exception while converting the description.
                    if (!ConfiguredObjectiveList.Any())
                    {
                        CurrentObjectiveType = ObjectiveType.Empty;
                    }
                    else
                    {
                        var objString = ConfiguredObjectiveList.FirstOrDefault(x => x.Item1 == CurrentObjectivePosition)?.Item2;
                        CurrentObjectiveType = objString == null ? ObjectiveType.Empty : EnumHelper.FromDescription<ObjectiveType>(objString);
                    }
                }
                catch { CurrentObjectiveType = ObjectiveType.Empty; }
            }
            else
            {
                return false;
            }

            return true;
        }

        private bool ParseLimits(string message, string axis)
        {
            // Limits are read as integers between the "Min Lim" and "Max Lim" labels and are kept
            // only for axis "O".
            var limits = MicroscopeBase.ParseOutIntAxisLimits(message, "Min Lim", "Max Lim");
            if (limits != null && axis == "O")
            {
                MinTurretValue = limits.Item1;
                MaxTurretValue = limits.Item2;

                // Filling only an empty list stops repeated info messages from adding duplicate
                // slots. With a maximum of 6 the list gets slots 1 to 6, each Empty with 0 as its
                // third value.
                if (!AvailableObjectiveList.Any())
                {
                    for (var i = 1; i <= MaxTurretValue; i++)
                    {
                        AvailableObjectiveList.Add(new Tuple<int, string, double>(i, ObjectiveType.Empty.Description(), 0));
                    }
                }

                return true;
            }

            return false;
        }

        public override void UpdateCurrentPosition()
        {
            // Uses the same query as VerifyConnection but leaves IsConnected unchanged.
            var result = ParentMicroscope.SendCommand("W O");

            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(result)) { return; }

            // The position is the second space-separated token, so at least two tokens are needed;
            // a non-numeric token leaves the position unchanged, and a numeric one is truncated.
            var splitResult = result.Split(' ');
            if (splitResult.Length < 2) { return; }
            if (double.TryParse(splitResult[1], out var outVal))
            {
                CurrentObjectivePosition = (int)outVal;
            }
        }

        public override bool VerifyConnection()
        {
            // The timestamp is recorded whether or not the check succeeds.
            LastConnectionCheck = CalsaLin.HALib.UnixTime();

            string transmitString = "W O";

            var returnString = ParentMicroscope.SendCommand(transmitString);
            IsConnected = ASIMicroscopeTG1000.IsSuccessfulResponse(returnString);
            return IsConnected;
        }

        public override void SetToMaxSpeed()
        {
            // The controller caps the requested speed at the axis maximum; the value read back is
            // logged to show what it accepted.
            if (ASIMicroscopeTG1000.IsSuccessfulResponse(ParentMicroscope.SendCommand("S O=100000000")))
            {
                AuditLogger.Debug("Objective Turret speed set to max : " + ParentMicroscope.SendCommand("S O?"));
                return;
            }
            // A failure is also shown to the user in a message box.
            ErrorLogger.Error("Failed to set Objective Turret speed to max", category: "MICROSCOPE", showMsgBox: true);
        }
    }
}
