/*
 * Drives the cube slider axis "S" of an ASI TG1000 microscope by sending text commands through
 * ParentMicroscope.SendCommand and checking each reply with IsSuccessfulResponse. Setup and info
 * messages provide the motor address and the slider's position limits, and the limits fill
 * AvailableCubeList with one entry per position. ConfigureFilterCube records which cube type sits
 * at each position in ConfiguredCubeList. MoveFilterCube and ParseValuesFromMessage use that list
 * to translate between positions and cube descriptions.
 */
using System;
using GeneralServices;
using System.Linq;

namespace CalsaLin
{
    public class TG1000CubeSlider : CubeSliderBase
    {
        /// <summary>
        /// Brand, model and nickname are copied from the parent microscope, and the model name gets
        /// " Cube Slider" appended.
        /// </summary>
        public TG1000CubeSlider(ASIMicroscopeTG1000 microscope) : base(microscope)
        {
            BrandName = microscope.BrandName;
            Name = Model = microscope.Model + " Cube Slider";
            Nickname = Name;
        }

        public override string DisplayUnits => Units.PositionDisplay;

        public override string Type { get; protected set; } = "ASI TG1000_CubeSlider";

        /// <summary>
        /// Used as the axis letter when querying the slider.
        /// </summary>
        public override string SerialQueryLetter => "S"; 

        /// <summary>
        /// Accepts either a position number or a cube description. A description must be a valid
        /// CubeType and must match an AvailableCubeList entry; the position of the first match is
        /// used. The result is clamped to the limits, so with a maximum of 6, "7" sends "M S=6".
        /// </summary>
        public override bool MoveFilterCube(object pos)
        {
            if (pos == null) { return false; }
            if(!Int32.TryParse(pos?.ToString(), out var posVal))
            {
                try
                {
                    // The parsed value is discarded. The call only rejects text that is not a
                    // CubeType description, by throwing into the catch below.
                    EnumHelper.FromDescription<CubeType>(pos.ToString());
                    
                    var cubeFound = false;
                    //parse out cube descriptions to corrisponding position
                    foreach(var cube in AvailableCubeList)
                    {
                        if(cube.Item2 == pos.ToString())
                        {
                            posVal = cube.Item1;
                            cubeFound = true;
                            break;
                        }
                    }
                    if(!cubeFound){ return false; }
                }
                catch
                {
                    ErrorLogger.Error($"{nameof(MoveFilterCube)} failed to parse {pos} to CubeType", category: "MICROSCOPE", showMsgBox: true);
                    return false;
                }
            }
            // Clamping happens after the lookup, so a position found by description is kept within
            // the limits too.
            if(posVal < MinSliderValue){posVal = MinSliderValue;}
            if(posVal > MaxSliderValue){posVal = MaxSliderValue;}
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(ParentMicroscope.SendCommand("M S=" + posVal.ToString())))
            { 
                ErrorLogger.Error("MoveFilterCube failed to send to Cube Slider", category: "MICROSCOPE", showMsgBox: true);
                return false; 
            }
            return true;
        }

        public override void ConfigureFilterCube()
        {
            // Assumes position n is stored at index n - 1, which is how ParseLimits builds the
            // list.
            var i = SelectedCube.Item1 - 1;
            var dupeObj = new Tuple<int, string>(SelectedCube.Item1, SelectedCube.Item2);
            var newDesc = SelectedCubeType.Description();
            // Tuples are immutable, so the entry is replaced with the new description while its
            // third value is kept.
            AvailableCubeList[i] = new Tuple<int, string, double>(SelectedCube.Item1, SelectedCubeType.Description(), SelectedCube.Item3);
            // If the position is already configured, its entry is updated, or removed when the new
            // type is None. Otherwise a new entry is added with a third value of 0, unless the
            // type is None.
            if(ConfiguredCubeList.Any(x => x.Item1 == dupeObj.Item1))
            {
                var indexOf = ConfiguredCubeList.IndexOf(ConfiguredCubeList.FirstOrDefault(x => x.Item1 == dupeObj.Item1));
                if (newDesc == CubeType.None.Description()) 
                { 
                    ConfiguredCubeList.RemoveAt(indexOf); 
                }
                else { ConfiguredCubeList[indexOf] = new Tuple<int, string, double>(dupeObj.Item1, newDesc, ConfiguredCubeList[indexOf].Item3); }
            }
            else if (newDesc != CubeType.None.Description()) 
            { 
                ConfiguredCubeList.Add(new Tuple<int, string, double>(dupeObj.Item1, newDesc, 0)); 
            }
            // Points SelectedCube at the replacement tuple, because the old tuple still holds the
            // previous description.
            SelectedCube = AvailableCubeList[i];
            // Only ConfiguredCubeList raises a change notification here.
            OnPropertyChanged(nameof(ConfiguredCubeList));
        }

        public override bool ParseInfoMessage(string message, string axis)
        {
            // Only "Max Lim" info lines for the matching axis are passed on for limit parsing.
            if (message.Contains("Max Lim") && ASIMicroscopeTG1000.VerifyAxisFromInfo(message, axis))
            {
                return ParseLimits(message, axis);
            }
            return false;
        }

        public override bool ParseSetupMessage(string message)
        {
            // Cleared first, so every early return leaves setup marked incomplete.
            IsSetupComplete = false;
            if (!message.Contains("Slider")) { return false; } 
            var sliderMsg = message.Split('\r').FirstOrDefault(l => l.Contains("Slider"));
            // Takes the first line containing "Slider", cuts it at the first ':' and uses the last
            // space-separated word. For example, "Addr 5: Slider" gives address 5.
            var adrs = sliderMsg?.Split(':').FirstOrDefault()?.Split(' ').LastOrDefault();
            if (int.TryParse(adrs, out int i)) { MotorAddress = i; }
            else { return false; }
            // The connection check runs, but its result does not change the return value.
            IsSetupComplete = true; VerifyConnection();
            return IsSetupComplete;
        }

        private bool ParseLimits(string message, string axis)
        {
            var limits = MicroscopeBase.ParseOutIntAxisLimits(message, "Min Lim", "Max Lim");
            // Limits are applied only for axis "S". The first value is the minimum and the second
            // the maximum.
            if (limits != null && axis == "S")
            {
                MinSliderValue = limits.Item1;
                MaxSliderValue = limits.Item2;
                // The list is built only when empty, so later limit messages do not wipe positions
                // that have already been configured.
                if(!AvailableCubeList.Any())
                {
                    // Positions are numbered from 1 up to the maximum, whatever the minimum is. A
                    // maximum of 4 gives positions 1 to 4, each set to None.
                    for (int i = 1; i <= MaxSliderValue; ++i)
                    {
                        AvailableCubeList.Add(new Tuple<int, string, double>(i, CubeType.None.Description(), 0));
                    }
                }
                return true;
            }
            return false;
        }

        public override bool ParseValuesFromMessage(string query, string response)
        {
            // Returns false when the query has no "S" or the response has no number at that index.
            if (!TryFindIndexInQuery("S", query, out int idx)) { return false; }
            if (TryGetValueFromIndex(idx, response, out double val))
            { 
                // The value is truncated to an int, so 3.9 becomes 3.
                CurrentCubePosition = (int)val;
                try
                {
                    if(ConfiguredCubeList.Any(x => x.Item1 == CurrentCubePosition))
                    {
                        var cube = ConfiguredCubeList.FirstOrDefault(x => x.Item1 == CurrentCubePosition);
                        // An unconfigured position, or a description that does not parse, leaves
                        // CurrentCubeType as None. The method still returns true.
                        CurrentCubeType = EnumHelper.FromDescription<CubeType>(cube!.Item2);
                    }
                    else
                    {
                        CurrentCubeType = CubeType.None;
                    }
                }
                catch
                {
                    CurrentCubeType = CubeType.None;
                }
            }
            else 
            { 
                return false; 
            }
            return true;
        }

        public override void UpdateCurrentPosition()
        {
            var position = ParentMicroscope.SendCommand("W S");
            if (!ASIMicroscopeTG1000.IsSuccessfulResponse(position)) { return; }
            // The position is the second space-separated word of the "W S" reply. If there are
            // fewer than two words, or the word is not a number, the position is left unchanged
            // and nothing is logged.
            var posSplit = position.Split(' ');
            if (posSplit.Length < 2) { return; }
            if (double.TryParse(posSplit[1], out var doub)) { CurrentCubePosition = (int)doub; }
        }

        public override bool VerifyConnection()
        {
            // The check time is recorded before sending, so it is updated even when the slider
            // does not answer.
            LastConnectionCheck = HALib.UnixTime();
            var response = ParentMicroscope.SendCommand("W S");
            IsConnected = ASIMicroscopeTG1000.IsSuccessfulResponse(response);
            return IsConnected;
        }

        /// <summary>
        /// Reads the speed before and after setting it, only to write both replies to the debug
        /// log.
        /// </summary>
        public override void SetToMaxSpeed()
        {
            var response = ParentMicroscope.SendCommand("S S?");
            AuditLogger.Debug("Current Slider speed response: " + response);
            // On success the speed is logged and the method returns; on failure an error is shown
            // and the speed is not read back.
            if (ASIMicroscopeTG1000.IsSuccessfulResponse(ParentMicroscope.SendCommand("S S=100000000")))
            {
                response = ParentMicroscope.SendCommand("S S?");
                AuditLogger.Debug($"Slider speed set to max : " + response);
                return;
            }
            ErrorLogger.Error($"Failed to set Slider speed to max", category: "MICROSCOPE", showMsgBox: true);
        }           
    }
}
