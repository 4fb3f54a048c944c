/*
 * Drives the Z axis of a TG1000 controller through the parent microscope's SendCommand. Setup text
 * supplies the motor address, info text supplies MinZ and MaxZ, and query replies update
 * CurrentZPosition. Absolute moves are clamped to the limits, and relative moves are clamped from
 * CurrentZPosition so the position reached stays in range. Failed moves are logged and return
 * false, while resets and speed changes only log their outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using GeneralServices;

namespace CalsaLin
{
    public class TG1000ZStage : ZStageBase
    {
        public TG1000ZStage(ASIMicroscopeTG1000 microscope)
            : base(microscope)
        {
            BrandName = microscope.BrandName;
            Name = Model = Nickname = $"{microscope.Model} ZStage";
        }

        public override string DisplayUnits => Units.DistanceDisplay;

        public override string Type { get; protected set; } = "ASI TG1000_ZStage";
        public override string SerialQueryLetter => "Z";

        public override bool ParseInfoMessage(string message, string axis)
        {
            // Only info messages that contain "Max Lim" and name this axis are parsed.
            if (!(message.Contains("Max Lim") && ASIMicroscopeTG1000.VerifyAxisFromInfo(message, axis)))
            {
                return false;
            }

            return ParseLimits(message, axis);
        }

        private bool ParseLimits(string message, string axis)
        {
            // Limits apply only when the axis is "Z"; other axes return false and leave MinZ and
            // MaxZ unchanged.
            var limits = ASIMicroscopeTG1000.ParseOutDoubleAxisLimits(message, 1000);
            if (limits != null && axis == "Z")
            {
                MinZ = limits.Item1;
                MaxZ = limits.Item2;

                return true;
            }

            return false;
        }

        public override bool ParseSetupMessage(string message)
        {
            // Setup stays false on any early return.
            IsSetupComplete = false;

            if (!message.Contains("ZMotor")) { return false; }

            // The address is the last space-separated token before the first colon on the first
            // line containing "ZMotor", so "A 4: ZMotor" gives 4.
            var motorAdd = message.Split('\r')?.FirstOrDefault(l => l.Contains("ZMotor"))?.Split(':')?.FirstOrDefault()?.Split(' ')?.LastOrDefault();
            if (int.TryParse(motorAdd, out var motorInt))
            {
                MotorAddress = motorInt;
            }
            else
            {
                return false;
            }

            IsSetupComplete = true;

            // VerifyConnection's result only sets IsConnected; the return value stays true.
            VerifyConnection();

            return IsSetupComplete;
        }

        public override bool ParseValuesFromMessage(string query, string response)
        {
            // The position of "Z" in the query selects the matching value in the response.
            if (!TryFindIndexInQuery("Z", query, out var zIndex)) { return false; }

            if (TryGetValueFromIndex(zIndex, response, out var outValue))
            {
                CurrentZPosition = outValue;
            }
            else
            {
                return false;
            }

            return true;
        }

        public override bool SetAbsZPosition(object z)
        {
            // A non-numeric argument returns false before any command is sent.
            if (!double.TryParse(z.ToString(), out var value)) { return false; }

            // Clamped to the parsed limits: with -500 and 500, a request for 800 sends 500.
            if (value < MinZ) { value = MinZ; }
            if (value > MaxZ) { value = MaxZ; }

            // send the command
            var response = ParentMicroscope.SendCommand("M Z=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("SetAbsZPosition failed to send to ZStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        /// <summary>
        /// The relative step is clamped so that the position it would reach stays within the
        /// absolute limits.
        /// </summary>
        public override bool MoveZPosition(object z)
        {
            if (!double.TryParse(z.ToString(), out var value)) { return false; }

            // Example: at Z 100 with MaxZ 500, a step of 600 is cut to 400. This depends on
            // CurrentZPosition being current.
            if (CurrentZPosition + value < MinZ) { value = MinZ - CurrentZPosition; }
            if (CurrentZPosition + value > MaxZ) { value = MaxZ - CurrentZPosition; }

            // send the command
            var response = ParentMicroscope.SendCommand("R Z=" + value.ToString());
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(response))
            {
                ErrorLogger.Error("MoveZPosition failed to send to ZStage", exception: null, category: "MICROSCOPE");

                return false;
            }

            return true;
        }

        public override void UpdateCurrentPosition()
        {
            var result = ParentMicroscope.SendCommand("W Z");

            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(result)) { return; }

            // The position is the second space-separated token; with fewer tokens or a non-numeric
            // one, the position is unchanged.
            var splitResult = result.Split(' ');
            if (splitResult.Length < 2) { return; }
            if (double.TryParse(splitResult[1], out var outVal))
            {
                CurrentZPosition = outVal;
            }
        }

        public override bool VerifyConnection()
        {
            LastConnectionCheck = CalsaLin.HALib.UnixTime();

            string transmitString = "W Z";

            var returnString = ParentMicroscope.SendCommand(transmitString);
            IsConnected = ASIMicroscopeTG1000.IsSuccessfulResponse(returnString);
            return IsConnected;
        }

        public override void ResetController()
        {
            // The outcome is only logged and is not returned.
            var commandResult = ParentMicroscope.SendCommand("~ Z");
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(commandResult))
            {
                AuditLogger.Debug($"Reset ZStage Controller failed", category: "GENERAL");
                return;
            }
            AuditLogger.Debug($"Reset ZStage Controller successful", category: "GENERAL");
        }

        public override void SetToMaxSpeed()
        {
            // The controller caps the requested speed at the axis maximum; the value read back is
            // logged to show what it accepted.
            if (ASIMicroscopeTG1000.IsSuccessfulResponse(ParentMicroscope.SendCommand("S Z=100000000")))
            {
                AuditLogger.Debug("Z Stage speed set to max : " + ParentMicroscope.SendCommand("S Z?"));
                return;
            }
            // A failure is also shown to the user in a message box.
            ErrorLogger.Error("Failed to set Z Stage speed to max", category: "MICROSCOPE", showMsgBox: true);
        }
    }
}
