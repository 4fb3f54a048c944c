/*
 * Drives a TG1000 controller over one serial port, with every command and reply passing through
 * one locked send-and-read routine. The four components (XY stage, Z stage, cube slider, objective
 * turret) are built from the controller's identity reply and its per-axis info replies. After a 5
 * s delay, a timer polls all their positions with one combined query every 250 ms. Saved settings
 * arrive as dotted keys whose last segment names a slot, with values in a two-item tuple's "(a,
 * b)" text. They fill three slot dictionaries and the matching component lists, and saving writes
 * that same text back. Component list changes are folded back into the dictionaries, and a staging
 * step becomes one combined move command.
 */
using GeneralServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace CalsaLin
{
    /// <summary>
    /// Callers and poll ticks both end in SendSerial, so they share the port one exchange at a
    /// time. The slot dictionaries XYStageLocations, ZStageObjectivePositions and
    /// FilterCubeLightPositions are kept in step with the components' configured lists in both
    /// directions: loading fills the lists, and list changes update the dictionaries.
    /// </summary>
    [ConfigurableDevice(DeviceConnectType.USB)]
    public class ASIMicroscopeTG1000 : MicroscopeBase, ISerialDevice
    {
        /// <summary>
        /// Reply markers. SendSerial stops reading once the text so far contains the success marker
        /// or the general error marker. Because the error-21 marker begins with the general error
        /// marker, an error-21 reply also ends the read.
        /// </summary>
        public const string ASI_SUCCESS_RESPONSE = ":A";
        public const string ASI_ERROR_RESPONSE = ":N-";
        public const string ASI_ERROR_21_RESPONSE = ":N-21";
        public const string ASI_MOTOR_MOVING_RESPONSE = "B";
        public const string ASI_NO_MOTOR_RESPONSE = "N";
        /// <summary>
        /// Identity query. Its one reply is handed to every component's setup parser, and
        /// VerifyConnection takes a reply starting with ASI_WHO_START_TEXT as a live controller.
        /// </summary>
        public const string ASI_WHO_CHECK = "who";
        public const string ASI_STATUS_CHECK = "/";

        public const string ASI_WHO_START_TEXT = "At ";
        public const char ASI_MESSAGE_SPLIT = ' ';
        public const string ASI_XY_MOTOR_TEXT = "XYMotor";
        public const string ASI_Z_MOTOR_TEXT = "ZMotor";
        public const string ASI_SLIDER_MOTOR_TEXT = "Slider";
        public const string ASI_OBJECTIVE_MOTOR_TEXT = "Tur";
        /// <summary>
        /// Labels searched for within one '\r'-separated line of an axis info reply by
        /// VerifyAxisFromInfo and ParseOutDoubleAxisLimits. Both labels of a pair must sit on the
        /// same line.
        /// </summary>
        public const string ASI_MAX_LIMIT_TEXT = "Max Lim";
        public const string ASI_MIN_LIMIT_TEXT = "Min Lim";
        public const string ASI_AXIS_NAME_TEXT = "Axis Name";
        public const string ASI_LIMIT_STATUS_TEXT = "Limits Status";


        /// <summary>
        /// Position queries. GenerateQueryString reuses the first token of ASI_GET_ALL_POSITION as
        /// the command word, then appends the axis letters in motor-address order.
        /// </summary>
        public const string ASI_GET_X_Y_POSITION = "W X Y";
        public const string ASI_GET_Z_POSITION = "W Z";
        public const string ASI_GET_O_POSITION = "W O";
        public const string ASI_GET_S_POSITION = "W S";
        public const string ASI_GET_ALL_POSITION = "W Z O S Y X";

        /// <summary>
        /// Prefixes that end in '=' expect the number to be appended directly, with no space.
        /// </summary>
        public const string ASI_SET_POSITION = "M ";

        public const string ASI_SET_X_POSITION = "M X=";
        public const string ASI_SET_Y_POSITION = "M Y=";

        public const string ASI_MOVE_X_POSITION = "R X=";
        public const string ASI_MOVE_Y_POSITION = "R Y=";

        public const string ASI_SET_Z_POSITION = "M Z=";
        public const string ASI_MOVE_Z_POSITION = "R Z=";
        public const string ASI_SET_O_POSITION = "M O=";

        public const string ASI_MOVE_O_POSITION = "R O=";
        public const string ASI_SET_S_POSITION = "M S=";
        public const string ASI_MOVE_S_POSITION = "R S=";
        public const string ASI_SET_ORIGIN = "Z";

        public const string ASI_MOVE_TO_XY_HOME = "M X Y";

        public const string ASI_BUILD_CONFIG = "BU X";

        public const string ASI_X_AXIS_INFO = "I X";
        public const string ASI_Y_AXIS_INFO = "I Y";
        public const string ASI_Z_AXIS_INFO = "I Z";
        public const string ASI_O_AXIS_INFO = "I O";
        public const string ASI_S_AXIS_INFO = "I S";
        public const string ASI_L_AXIS_INFO = "I L";

        public const string ASI_RESET_XY = "~ X";
        public const string ASI_RESET_Z = "~ Z";

        public const string ASI_S_SPEED_INFO = "S S?";
        public const string ASI_SET_S_MAX_SPEED = "S S=100000000";

        public const string ASI_OBJECTIVE_LONG_PATH_CMD = "CCA Z=14";

        public const string ASI_SAVE_TO_FLASH = "SS Z";

        /// <summary>
        /// Created at the end of InitializeComponents with UpdateEverything as its callback, and
        /// disposed in Dispose.
        /// </summary>
        private System.Threading.Timer UpdateTimer;

        /// <summary>
        /// The read loop in SendSerial ends as soon as the accumulated reply contains any of these.
        /// </summary>
        private readonly List<string> PossibleTerminators = [ASI_SUCCESS_RESPONSE, ASI_ERROR_RESPONSE];
        /// <summary>
        /// Holds the port settings and the underlying SerialPort, which is exposed as Sport.
        /// </summary>
        protected SerialDevice Serial;

        /// <summary>
        /// Opens the port and sets up the four components from the controller's replies, which
        /// also starts the position polling; it counts as connected when all four answered.
        /// </summary>
        public ASIMicroscopeTG1000(string comPort, int baud)
        {
            BrandName = "ASI";
            Model = "TG1000";
            Nickname = Name = "ASI TG1000";
            Serial = new SerialDevice();
            // The port must be set up first, because InitializeComponents sends the identity query
            // as its first command.
            Serial.SetupSerial(comPort, baud);

            InitializeComponents();
            // Copied once at construction. Nothing in this class writes IsSuccessfullyConnected
            // again, while VerifyConnection later updates only AreAllComponentsConnected.
            IsSuccessfullyConnected = AreAllComponentsConnected;
        }

        /// <summary>
        /// Runs in a fixed order. One identity query is shared by all four components, and then an
        /// info query runs per axis, only for components whose setup parse succeeded. Next come a
        /// position read on each component and a speed setting on the slider, then event
        /// subscriptions, and last the poll timer. The ??= keeps existing component objects if this
        /// runs again.
        /// </summary>
        public override void InitializeComponents()
        {
            string who_reply = SendSerial(ASI_WHO_CHECK);
            XYStage ??= new TG1000XYStage(this);
            ZStage ??= new TG1000ZStage(this);
            CubeSlider ??= new TG1000CubeSlider(this);
            ObjectiveTurret ??= new TG1000ObjectiveTurret(this);

            bool xySetupSuccess = XYStage.ParseSetupMessage(who_reply);
            bool zSetupSuccess = ZStage.ParseSetupMessage(who_reply);
            bool objSetupSuccess = ObjectiveTurret.ParseSetupMessage(who_reply);
            bool cubeSetupSuccess = CubeSlider.ParseSetupMessage(who_reply);

            // The XY stage needs both its X and Y info replies to pass. For bool, &= does not
            // short-circuit, so the Y query is still sent after an X failure.
            if (xySetupSuccess)
            {
                xySetupSuccess &= XYStage.ParseInfoMessage(SendCommand(ASI_X_AXIS_INFO), "X");
                xySetupSuccess &= XYStage.ParseInfoMessage(SendCommand(ASI_Y_AXIS_INFO), "Y");
            }
            if (zSetupSuccess)
            {
                zSetupSuccess &= ZStage.ParseInfoMessage(SendCommand(ASI_Z_AXIS_INFO), "Z");
            }
            if (cubeSetupSuccess)
            {
                cubeSetupSuccess &= CubeSlider.ParseInfoMessage(SendCommand(ASI_S_AXIS_INFO), "S");
            }
            if (objSetupSuccess)
            {
                objSetupSuccess &= ObjectiveTurret.ParseInfoMessage(SendCommand(ASI_O_AXIS_INFO), "O");
            }
            // Positions are read for all four components whether or not their setup succeeded.
            CubeSlider.UpdateCurrentPosition();
            ObjectiveTurret.UpdateCurrentPosition();
            ZStage.UpdateCurrentPosition();
            XYStage.UpdateCurrentPosition();
            CubeSlider.SetToMaxSpeed();

            // Only components that set up fully are subscribed, so a component that failed setup
            // never reaches Component_PropertyChanged through here.
            if (XYStage is not null && xySetupSuccess)
            {
                XYStage.PropertyChanged += Component_PropertyChanged;
            }
            if (ZStage is not null && zSetupSuccess)
            {
                ZStage.PropertyChanged += Component_PropertyChanged;
            }
            if (CubeSlider is not null && cubeSetupSuccess)
            {
                CubeSlider.PropertyChanged += Component_PropertyChanged;
            }
            if (ObjectiveTurret is not null && objSetupSuccess)
            {
                ObjectiveTurret.PropertyChanged += Component_PropertyChanged;
            }
            // Example: if only the turret's info reply fails, objSetupSuccess is false and the
            // turret stays unsubscribed. This flag is then false, and the constructor copies it
            // into IsSuccessfullyConnected.
            AreAllComponentsConnected = xySetupSuccess && zSetupSuccess && objSetupSuccess && cubeSetupSuccess;

            // The first tick comes after 5000 ms, then one every 250 ms. Ticks run on thread-pool
            // threads and reach the port through the same lock as callers.
            UpdateTimer = new System.Threading.Timer(UpdateEverything, null, 5000, 250);
        }

        /// <summary>
        /// Reconciles one dictionary with the list that a component just changed. Entries are first
        /// added or updated from the list. Then slots missing from the list are blanked, and slots
        /// whose two values are both NaN are dropped. Each add, update or blank raises a
        /// notification named "{DeviceType}.{dictionary}.{key}", and every call ends with a
        /// whole-device notification, whatever property changed.
        /// </summary>
        private void Component_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TG1000ObjectiveTurret.ConfiguredObjectiveList) && sender is TG1000ObjectiveTurret turret)
            {
                foreach (var objInfo in turret.ConfiguredObjectiveList)
                {
                    // Turret positions become letter keys through HALib after subtracting one. The
                    // second loop maps keys back with IntFromExcelColumnName and compares the
                    // result with the positions directly.
                    string letter = HALib.ExcelColumnNameFromInt(objInfo.Item1 - 1);

                    var existingValue = ZStageObjectivePositions.FirstOrDefault(x => x.Key == letter);

                    ObjectiveType objInfoType;

                    try
                    {
                        // An entry whose description matches no ObjectiveType is skipped, so its
                        // slot keeps whatever value it already had.
                        objInfoType = objInfo.Item2.FromDescription<ObjectiveType>();
                    }
                    catch
                    {
                        continue;
                    }

                    // Stored as (z height, objective type as a number). The cube dictionary puts
                    // its type first instead.
                    var updatedData = new Tuple<double, double>(objInfo.Item3, (double)objInfoType);

                    var index = existingValue.Key ?? letter;

                    if (existingValue.Key is null)
                    {
                        ZStageObjectivePositions.Add(index, updatedData);
                        OnPropertyChanged($"{DeviceType}.{nameof(ZStageObjectivePositions)}.{index}");
                    }
                    else if (ZStageObjectivePositions[index].Item1 != updatedData.Item1 || ZStageObjectivePositions[index].Item2 != updatedData.Item2)
                    {
                        ZStageObjectivePositions[index] = updatedData;
                        OnPropertyChanged($"{DeviceType}.{nameof(ZStageObjectivePositions)}.{index}");
                    }
                }

                // Iterates a copy, because entries may be removed inside the loop.
                foreach (var pair in ZStageObjectivePositions.ToList())
                {
                    var index = HALib.IntFromExcelColumnName(pair.Key);

                    if (!turret.ConfiguredObjectiveList.Any(x => x.Item1 == index))
                    {
                        // A slot whose position has left the list becomes (0, 0). Neither value is
                        // NaN, so the check below keeps it.
                        ZStageObjectivePositions[pair.Key] = new(0, 0);
                        OnPropertyChanged($"{DeviceType}.{nameof(ZStageObjectivePositions)}.{pair.Key}");
                    }

                    if (double.IsNaN(ZStageObjectivePositions[pair.Key].Item1) && double.IsNaN(ZStageObjectivePositions[pair.Key].Item2))
                    {
                        ZStageObjectivePositions.Remove(pair.Key);
                    }
                }
            }
            else if (e.PropertyName == nameof(TG1000CubeSlider.ConfiguredCubeList) && sender is TG1000CubeSlider slider)
            {
                foreach (var cube in slider.ConfiguredCubeList)
                {
                    string letter = HALib.ExcelColumnNameFromInt(cube.Item1 - 1);

                    var existingValue = FilterCubeLightPositions.FirstOrDefault(x => x.Key == letter);

                    CubeType cubeInfoType;

                    try
                    {
                        cubeInfoType = cube.Item2.FromDescription<CubeType>();
                    }
                    catch
                    {
                        continue;
                    }

                    // Stored as (cube type as a number, position from Item3), the order that
                    // SetCubePositionProperty parses back.
                    var updatedData = new Tuple<double, double>((double)cubeInfoType, cube.Item3);

                    var index = existingValue.Key ?? letter;

                    if (existingValue.Key is null)
                    {
                        FilterCubeLightPositions.Add(index, updatedData);
                        OnPropertyChanged($"{DeviceType}.{nameof(FilterCubeLightPositions)}.{index}");
                    }
                    else if (FilterCubeLightPositions[index].Item1 != updatedData.Item1 || FilterCubeLightPositions[index].Item2 != updatedData.Item2)
                    {
                        FilterCubeLightPositions[index] = updatedData;
                        OnPropertyChanged($"{DeviceType}.{nameof(FilterCubeLightPositions)}.{index}");
                    }
                }

                foreach (var pair in FilterCubeLightPositions.ToList())
                {
                    var index = HALib.IntFromExcelColumnName(pair.Key);

                    if (!slider.ConfiguredCubeList.Any(x => x.Item1 == index))
                    {
                        // Blanked to (0, NaN). Only Item2 is NaN, so the both-NaN check below
                        // keeps the slot.
                        FilterCubeLightPositions[pair.Key] = new(0, double.NaN);
                        OnPropertyChanged($"{DeviceType}.{nameof(FilterCubeLightPositions)}.{pair.Key}");
                    }

                    if (double.IsNaN(FilterCubeLightPositions[pair.Key].Item1) && double.IsNaN(FilterCubeLightPositions[pair.Key].Item2))
                    {
                        FilterCubeLightPositions.Remove(pair.Key);
                    }
                }
            }
            else if (e.PropertyName == nameof(TG1000XYStage.ConfiguredXYList) && sender is TG1000XYStage stage)
            {
                foreach (var cube in stage.ConfiguredXYList)
                {
                    // XY entries carry their string key directly, with no number-to-letter
                    // conversion.
                    string letter = cube.Item1;

                    var existingValue = XYStageLocations.FirstOrDefault(x => x.Key == letter);

                    var index = existingValue.Key ?? letter;

                    var updatedData = new Tuple<double, double>(cube.Item2, cube.Item3);

                    if (existingValue.Key is null)
                    {
                        XYStageLocations.Add(index, updatedData);
                        OnPropertyChanged($"{DeviceType}.{nameof(XYStageLocations)}.{index}");
                    }
                    else if (XYStageLocations[index] != updatedData)
                    {
                        XYStageLocations[index] = updatedData;
                        OnPropertyChanged($"{DeviceType}.{nameof(XYStageLocations)}.{index}");
                    }
                }

                foreach (var xyLoc in XYStageLocations.ToList())
                {
                    var index = HALib.IntFromExcelColumnName(xyLoc.Key);

                    if (!stage.ConfiguredXYList.Any(x => x.Item1 == xyLoc.Key))
                    {
                        // A key missing from the stage list becomes (NaN, NaN) and raises its
                        // notification. The check right below then removes it in the same pass.
                        XYStageLocations[xyLoc.Key] = new(double.NaN, double.NaN);
                        OnPropertyChanged($"{DeviceType}.{nameof(XYStageLocations)}.{xyLoc.Key}");
                    }

                    if (double.IsNaN(XYStageLocations[xyLoc.Key].Item1) && double.IsNaN(XYStageLocations[xyLoc.Key].Item2))
                    {
                        XYStageLocations.Remove(xyLoc.Key);
                    }
                }
            }
            // Raised for every property change from a subscribed component, including ones none of
            // the branches above handle.
            OnPropertyChanged(nameof(ASIMicroscopeTG1000));
        }
        /// <summary>
        /// Goes through SendSerial, so it returns "" when the port cannot be opened, the lock is
        /// not obtained in time, or an exception occurs.
        /// </summary>
        public override string SendCommand(string command)
        {
            return SendSerial(command);
        }

        public override string DisplayUnits => "um";

        public override string Type { get; protected set; }
        /// <summary>
        /// Applies the type to the device first, then to each component that exists.
        /// </summary>
        public override void SetType(string type)
        {
            base.SetType(type);
            XYStage?.SetType(type);
            ZStage?.SetType(type);
            ObjectiveTurret?.SetType(type);
            CubeSlider?.SetType(type);
        }

        /// <summary>
        /// Only alerts over double values are checked. A property whose value is null or not a
        /// double reads as NaN, and NaN never raises an alert.
        /// </summary>
        public override void CheckAlerts()
        {
            if (DeviceAlerts == null || !DeviceAlerts.Any())
                return;

            foreach (ISystemAlert<double> alert in DeviceAlerts.OfType<ISystemAlert<double>>())
            {
                var value = alert.CompareProperty.Property.GetValue(this) as double? ?? double.NaN;
                if (!double.IsNaN(value) && alert.AlertCondition(value))
                {
                    OnAlertRaised(new RaisedAlertEventArgs(alert));
                }
            }
        }
        public override void EmergencyStop()
        {
            // The stop command is one backslash character; the C# literal escapes it.
            var result = SendSerial("\\");
            // A reply containing the success marker counts as success before the error-21 check is
            // reached. An error-21 reply is logged at debug level. Anything else, including the ""
            // that SendSerial returns on failure, is logged as an error.
            if (result.Contains(ASI_SUCCESS_RESPONSE))
            {
                AuditLogger.Debug($"Emergency Stop sent to {Nickname} successfully", "GENERAL");
                return;
            }
            if (result.Contains(ASI_ERROR_21_RESPONSE))
            {
                AuditLogger.Debug($"Device was commanded to stop moving " + Nickname + " during motion. may need position reset", "GENERAL");
                return;
            }
            ErrorLogger.Error($"Failed to send Emergency Stop to {Nickname}", null, "MICROSCOPE");
        }

        /// <summary>
        /// A reply starting with ASI_MOTOR_MOVING_RESPONSE means busy, and an error reply or ""
        /// throws. Every other reply, ASI_NO_MOTOR_RESPONSE included, means idle. Because
        /// SendSerial returns "" when its lock wait times out, a long-held port can make this
        /// throw.
        /// </summary>
        public override bool IsAnythingBusy()
        {
            var result = SendSerial(ASI_STATUS_CHECK);
            if (result.StartsWith(ASI_MOTOR_MOVING_RESPONSE))
            {
                return true;
            }
            if (result.StartsWith(ASI_ERROR_RESPONSE) || result.Equals(""))
            {
                throw new Exception($"Failed to communicate with ASI Controller, received error response: {result}");
            }
            return false;
        }

        /// <summary>
        /// The flag is cleared first, so a failed identity check leaves it false. Once the identity
        /// check passes, each component runs its own check. Since &amp;= does not short-circuit,
        /// all four are checked even after one fails, and the flag ends true only if all pass.
        /// </summary>
        public override bool VerifyConnection()
        {
            LastConnectionCheck = HALib.UnixTime();
            AreAllComponentsConnected = false;

            var result = SendSerial(ASI_WHO_CHECK);

            if (!result.StartsWith(ASI_WHO_START_TEXT))
            return AreAllComponentsConnected;

            AreAllComponentsConnected = true;

            AreAllComponentsConnected &= XYStage.VerifyConnection();
            AreAllComponentsConnected &= ZStage.VerifyConnection();
            AreAllComponentsConnected &= CubeSlider.VerifyConnection();
            AreAllComponentsConnected &= ObjectiveTurret.VerifyConnection();

            return AreAllComponentsConnected;
        }

        /// <summary>
        /// Timer callback; the state object is not used. One query covers every axis. A reply that
        /// does not start with the success marker is dropped without logging, and the components
        /// keep their last values. Each component is given both the query string and the reply to
        /// parse its values from.
        /// </summary>
        public override void UpdateEverything(object obj)
        {
            var qryString = GenerateQueryString();
            var message = SendCommand(qryString);

            if (!IsSuccessfulResponse(message))
            {
                return;
            }

            XYStage.ParseValuesFromMessage(qryString, message);
            ZStage.ParseValuesFromMessage(qryString, message);
            CubeSlider.ParseValuesFromMessage(qryString, message);
            ObjectiveTurret.ParseValuesFromMessage(qryString, message);

            // Raised with null event args once all four components have parsed.
            ComponentsUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// The reply must begin with the success marker; a marker further into the text does not
        /// count.
        /// </summary>
        public static bool IsSuccessfulResponse(string message)
        {
            return message.Length > 0 && message.StartsWith(ASI_SUCCESS_RESPONSE);
        }

        /// <summary>
        /// Finds the one '\r'-separated line that holds both the axis-name and limits-status
        /// labels. It takes the text after that line's first ':' and compares its first non-space
        /// character with expectedAxis, ignoring case. For "Axis Name: X  Limits Status: ...", the
        /// second section " X  Limits Status" trims to "X  Limits Status", which gives "X".
        /// </summary>
        public static bool VerifyAxisFromInfo(string message, string expectedAxis)
        {
            if (!message.Contains(ASI_AXIS_NAME_TEXT))
            {
                return false;
            }

            var sections = message.Split('\r').FirstOrDefault(l => l.Contains(ASI_AXIS_NAME_TEXT) && l.Contains(ASI_LIMIT_STATUS_TEXT))?.Split(':');
            if (sections is not { Length: > 1 })
            {
                return false;
            }
            var value = sections[1].Trim()?.Substring(0, 1);
            if (value is null)
            {
                return false;
            }
            if (value.Equals(expectedAxis, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the line holding both limit labels and splits it on ':' into at least three
        /// sections. The first word of section one is the maximum, and the first word of section
        /// two is the minimum. Example: "Max Lim: 110 Min Lim: -110" with scaleFactor 1000 gives "
        /// 110 Min Lim" and " -110", so the result is (-110000, 110000), minimum first. Returns
        /// null when a label is missing or either number fails to parse.
        /// </summary>
        public static Tuple<double, double> ParseOutDoubleAxisLimits(string message, double scaleFactor = 1)
        {
            if (!message.Contains(ASI_MAX_LIMIT_TEXT))
            {
                return null;
            }
            var sections = message.Split('\r').FirstOrDefault(l => l.Contains(ASI_MAX_LIMIT_TEXT) && l.Contains(ASI_MIN_LIMIT_TEXT))?.Split(':');
            if (sections is not { Length: > 2 })
            {
                return null;
            }
            var max = sections[1].Trim()?.Split(' ')?.FirstOrDefault();
            var min = sections[2].Trim()?.Split(' ')?.FirstOrDefault();
            if (double.TryParse(max, out double maxVal) && double.TryParse(min, out double minVal))
            {
                return Tuple.Create(minVal * scaleFactor, maxVal * scaleFactor);
            }
            return null;
        }
        /// <summary>
        /// With no argument, returns true when any handler is attached. With a delegate, it returns
        /// true only when an equal delegate is in the invocation list. No handlers at all gives
        /// false.
        /// </summary>
        public override bool AreEventHandlersAttached(Delegate prospectDelegate = null)
        {
            return ComponentsUpdated?.GetInvocationList()?.Any(d => prospectDelegate == null || d == prospectDelegate) ?? false;
        }

        /// <summary>
        /// Builds the poll query: the command word, then each component's letter in MotorAddress
        /// order, each added at most once. The presence test is a substring search over the text
        /// built so far. Whenever the slider's letter is added, it follows the Z letter. If the
        /// slider comes first, both are appended together, and the Z stage's later turn adds
        /// nothing. The result keeps a trailing space.
        /// </summary>
        private string GenerateQueryString()
        {
            IMicroscopeComponent[] components = [XYStage, ZStage, CubeSlider, ObjectiveTurret];

            var builder = $"{ASI_GET_ALL_POSITION.Split(' ')[0]} ";
            
            foreach (var component in components.OrderBy(c => c.MotorAddress))
            {
                if (!builder.Contains(component.SerialQueryLetter))
                {
                    if (builder.Contains(ZStage.SerialQueryLetter) && component.SerialQueryLetter == CubeSlider.SerialQueryLetter)
                    {
                        builder += $"{component.SerialQueryLetter} ";
                    }
                    else if (!builder.Contains(ZStage.SerialQueryLetter) && component.SerialQueryLetter == CubeSlider.SerialQueryLetter)
                    {
                        builder += $"{ZStage.SerialQueryLetter} {component.SerialQueryLetter} ";
                    }
                    else
                    {
                        builder += $"{component.SerialQueryLetter} ";
                    }
                }
            }
            return builder;
        }

        /// <summary>
        /// Loads one saved XY slot. The value has the tuple text form written by GetSaveableValue,
        /// and the key's last dotted segment names the slot. Example: a key ending ".A" with value
        /// "(1500, -200)" stores (1500, -200) under "A". A value that does not split into two
        /// numbers, or that holds NaN, is ignored.
        /// </summary>
        private void SetXYStagePositionProperty(string key, string propValue)
        {
            var sections = propValue.Trim('(').Trim(')').Split(',');
            var indexKey = key.Split('.').LastOrDefault();

            if (sections.Length != 2 || indexKey is null)
                return;

            if (double.TryParse(sections[0], out double x) && double.TryParse(sections[1], out double y))
            {
                if (double.IsNaN(x) || double.IsNaN(y))
                    return;

                var tupleVal = new Tuple<double, double>(x, y);
                // TryAdd followed by indexer assignment gives insert-or-overwrite.
                if (!XYStageLocations.TryAdd(indexKey, tupleVal))
                {
                    XYStageLocations[indexKey] = tupleVal;
                }
            }
            else
            {
                return;
            }

            var numIndex = HALib.IntFromExcelColumnName(indexKey);

            Tuple<string, double, double> updatedData = new(indexKey, x, y);

            // The index is -1 when no list entry has this key. It is found on the calling thread,
            // but the list itself is changed through the UI dispatcher.
            var ind = XYStage.ConfiguredXYList.IndexOf(XYStage.ConfiguredXYList.FirstOrDefault(o => o.Item1 == indexKey));

            _uidispatcher.Invoke(() => 
            {
                if (ind < 0)
                {
                    XYStage.ConfiguredXYList.Add(updatedData);
                }
                else
                {
                    XYStage.ConfiguredXYList[ind] = updatedData;
                }
            });
        }

        /// <summary>
        /// Loads one saved objective slot from "(z, type)". The type may be an ObjectiveType name
        /// or its number, and a number is what the text of a stored (z, (double)type) pair
        /// contains. The dictionary is updated even when there is no turret; in that case the
        /// turret lists are left alone.
        /// </summary>
        private void SetZStageObjectivePositionProperty(string key, string propValue)
        {
            var sections = propValue.Trim('(').Trim(')').Split(',');
            var indexKey = key.Split('.').LastOrDefault();

            if (sections.Length != 2 || indexKey is null)
                return;
            
            if (double.TryParse(sections[0], out double z) && Enum.TryParse(sections[1], out ObjectiveType objType))
            {
                var tupleVal = new Tuple<double, double>(z, (double)objType);
                if (!ZStageObjectivePositions.TryAdd(indexKey, tupleVal))
                {
                    ZStageObjectivePositions[indexKey] = tupleVal;
                }
            }
            else
            {
                return;
            }

            var numIndex = HALib.IntFromExcelColumnName(indexKey);

            Tuple<int, string, double> updatedData = new(numIndex, objType.Description(), z);

            if (ObjectiveTurret is null)
                return;

            // AvailableObjectiveList receives every slot, None included, and is changed on the
            // calling thread. ConfiguredObjectiveList is changed on the UI dispatcher and only for
            // types other than None: a new slot is added, an existing one is replaced, and a None
            // slot leaves it untouched.
            if (ObjectiveTurret.AvailableObjectiveList.Any(o => o.Item1 == numIndex))
            {
                var ind = ObjectiveTurret.AvailableObjectiveList.IndexOf(ObjectiveTurret.AvailableObjectiveList.FirstOrDefault(o => o.Item1 == numIndex));
                ObjectiveTurret.AvailableObjectiveList[ind] = updatedData;
            }
            else
            {
                ObjectiveTurret.AvailableObjectiveList.Add(updatedData);
            }

            var so = ObjectiveTurret.ConfiguredObjectiveList.IndexOf(ObjectiveTurret.ConfiguredObjectiveList.FirstOrDefault(o => o.Item1 == numIndex));

            _uidispatcher.Invoke(() =>
            {
                if (so < 0 && updatedData.Item2 != ObjectiveType.None.Description())
                {
                    ObjectiveTurret.ConfiguredObjectiveList.Add(updatedData);
                }
                else
                {
                    if (updatedData.Item2 != ObjectiveType.None.Description())
                        ObjectiveTurret.ConfiguredObjectiveList[so] = updatedData;

                }
            });
        }

        /// <summary>
        /// Same flow as the objective loader, but the saved pair is (cube type, position). So the
        /// type comes from the first section and the position from the second.
        /// </summary>
        private void SetCubePositionProperty(string key, string propValue)
        {
            var sections = propValue.Trim('(').Trim(')').Split(',');
            var indexKey = key.Split('.').LastOrDefault();

            if (sections.Length != 2 || indexKey is null)
                return;

            if (double.TryParse(sections[1], out double z) && Enum.TryParse(sections[0], out CubeType cubeType))
            {
                var tupleVal = new Tuple<double, double>((double)cubeType, z);
                if (!FilterCubeLightPositions.TryAdd(indexKey, tupleVal))
                {
                    FilterCubeLightPositions[indexKey] = tupleVal;
                }
            }
            else
            {
                return;
            }
            var numIndex = HALib.IntFromExcelColumnName(indexKey);

            Tuple<int, string, double> updatedData = new(numIndex, cubeType.Description(), z);

            // By this point the dictionary has already been updated, even when there is no slider.
            if (CubeSlider is null) 
                return;
            if (CubeSlider.AvailableCubeList.Any(o => o.Item1 == numIndex))
            {
                var ind = CubeSlider.AvailableCubeList.IndexOf(CubeSlider.AvailableCubeList.FirstOrDefault(o => o.Item1 == numIndex));
                CubeSlider.AvailableCubeList[ind] = updatedData;
            }
            else
            {
                CubeSlider.AvailableCubeList.Add(updatedData);
            }

            var so = CubeSlider.ConfiguredCubeList.IndexOf(CubeSlider.ConfiguredCubeList.FirstOrDefault(o => o.Item1 == numIndex));

            _uidispatcher.Invoke(() =>
            {
                if (so < 0 && updatedData.Item2 != CubeType.None.Description())
                {
                    CubeSlider.ConfiguredCubeList.Add(updatedData);
                }
                else
                {
                    if (updatedData.Item2 != ObjectiveType.None.Description())
                        CubeSlider.ConfiguredCubeList[so] = updatedData;
                }
            });
        }

        /// <summary>
        /// Routes each entry by substring. Keys naming one of the three dictionaries go to their
        /// loaders, ComPort and BaudRate are applied here, and anything else is skipped. The whole
        /// dictionary is then passed to the base. An exception is logged, and it stops the
        /// remaining entries and the base call.
        /// </summary>
        public override void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            if (propertyValues is null) return;
            try
            {
                foreach (var propPair in propertyValues)
                {
                    if (propPair.Key.Contains(nameof(XYStageLocations)))
                    {
                        SetXYStagePositionProperty(propPair.Key, propPair.Value);
                    }
                    else if (propPair.Key.Contains(nameof(ZStageObjectivePositions)))
                    {
                        SetZStageObjectivePositionProperty(propPair.Key, propPair.Value);
                    }
                    else if (propPair.Key.Contains(nameof(FilterCubeLightPositions)))
                    {
                        SetCubePositionProperty(propPair.Key, propPair.Value);
                    }
                    else
                    {
                        switch (propPair.Key)
                        {
                            
                            case nameof(ComPort):
                                // A null value keeps the current port.
                                ComPort = propPair.Value ?? ComPort;
                                break;
                            case nameof(BaudRate):
                                // A non-numeric baud rate is ignored.
                                if (int.TryParse(propPair.Value, out int result))
                                    BaudRate = result;
                                break;
                            default: continue;
                        }
                    }
                }
                base.ConfigureProperties(propertyValues);
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Error configuring properties for {Nickname}", ex, "MICROSCOPE");
            }
        }

        /// <summary>
        /// Looks up each of the step's keys in its dictionary and builds one move. Example: X 1500
        /// and Y -200, cube slot number 2, and Z 300 at objective 1 give "M X=1500 Y=-200 S=2 Z=300
        /// O=1". A key that is absent, or a null step, adds nothing, so with no matches the command
        /// is just "M". The step is kept as SelectedStagingStep only when the reply contains the
        /// success marker; otherwise that property is cleared.
        /// </summary>
        public override bool MoveComponents(AutoStagingStep targetStagingStep)
        {
            KeyValuePair<string, Tuple<double, double>>? XYLoc = null;
            KeyValuePair<string,Tuple<double, double>>? CubeLight = null;
            KeyValuePair<string, Tuple<double, double>>? ZPosition = null;
            if (XYStageLocations.Count != 0)
            {
                // FirstOrDefault yields a pair with a null Key when nothing matches, so the checks
                // below test Key rather than HasValue.
                XYLoc = XYStageLocations.FirstOrDefault(k => k.Key == targetStagingStep?.XYLocationKey);
            }
            if (FilterCubeLightPositions.Count != 0)
            {
                CubeLight = FilterCubeLightPositions.FirstOrDefault(k => k.Key == targetStagingStep?.CubeLightKey);
            }
            if (ZStageObjectivePositions.Count != 0)
            {
                ZPosition = ZStageObjectivePositions.FirstOrDefault(k => k.Key == targetStagingStep?.ZObjectiveKey);
            }
            var xyCommandPart = XYLoc?.Key is  null ? "" : $" X={XYLoc.Value.Value.Item1} Y={XYLoc.Value.Value.Item2}";
            var cubeId = HALib.IntFromExcelColumnName(CubeLight?.Key);
            var cubeCommandPart = CubeLight?.Key is null ? "" : $" S={cubeId}";
            var zId = HALib.IntFromExcelColumnName(ZPosition?.Key);
            var zCommandPart = ZPosition?.Key is null ? "" : $" Z={ZPosition.Value.Value.Item1} O={zId}";
            // HasValue is true whenever the dictionary was non-empty. If the turret already sits
            // at the slot number, both the Z and O parts are left out, so the Z height is not sent
            // either. A null part interpolates as empty.
            if (ZPosition.HasValue)
            {
                if (ObjectiveTurret?.CurrentObjectivePosition == zId)
                {
                    zCommandPart = null;
                }
            }
            if (SendCommand($"M{xyCommandPart}{cubeCommandPart}{zCommandPart}").Contains(ASI_SUCCESS_RESPONSE))
            {
                SelectedStagingStep = targetStagingStep;
                return true;
            }
            SelectedStagingStep = null;
            return false;
        }

        /// <summary>
        /// The dictionaries and the port settings carry no unit; every other property falls back to
        /// the base.
        /// </summary>
        public override Units.Type GetPropertyUnits(string propertyName)
        {
            if (propertyName == nameof(XYStageLocations) ||
                propertyName == nameof(ZStageObjectivePositions) ||
                propertyName == nameof(FilterCubeLightPositions) ||
                propertyName == nameof(ComPort) ||
                propertyName == nameof(BaudRate))
            {
                return Units.Type.None;
            }
            return base.GetPropertyUnits(propertyName);
        }
        /// <summary>
        /// Uses the last dotted segment as the key and returns the stored value's ToString. For a
        /// two-item tuple that is "(a, b)", the form the loaders parse back. Returns null when the
        /// key is absent.
        /// </summary>
        private static string GetDictionaryProperty(IDictionary dictionary, string propertyName)
        {
            string[] parts = propertyName.Split('.');
            if (parts.Length < 1)
            {
                return null;
            }
            var propName = parts.Last();
            if (dictionary.Contains(propName))
            {
                return dictionary[propName].ToString();
            }
            return null;
        }
        /// <summary>
        /// Names tied to a dictionary are matched by substring, before the exact-name cases for the
        /// port settings.
        /// </summary>
        public override string GetSaveableValue(string propertyName)
        {
            if (propertyName.Contains(nameof(XYStageLocations)))
            {
                return GetDictionaryProperty(XYStageLocations, propertyName);
            }
            if (propertyName.Contains(nameof(ZStageObjectivePositions)))
            {
                return GetDictionaryProperty(ZStageObjectivePositions, propertyName);
            }
            if (propertyName.Contains(nameof(FilterCubeLightPositions)))
            {
                return GetDictionaryProperty(FilterCubeLightPositions, propertyName);
            }

            return propertyName switch
            {
                nameof(ComPort) => ComPort,
                nameof(BaudRate) => BaudRate.ToString(),
                _ => base.GetSaveableValue(propertyName),
            };
        }

        /// <summary>
        /// Each component property notifies when it is replaced. InitializeComponents fills one
        /// only while it is null.
        /// </summary>
        private XYStageBase _currentXYStage;
        public override XYStageBase XYStage
        {
            get => _currentXYStage;
            set => SetAndNotify(ref _currentXYStage, value);
        }

        private ZStageBase _currentZStage;
        public override ZStageBase ZStage
        {
            get => _currentZStage;
            set => SetAndNotify(ref _currentZStage, value);
        }

        private ObjectiveTurretBase _currentObjectiveTurret;
        public override ObjectiveTurretBase ObjectiveTurret
        {
            get => _currentObjectiveTurret;
            set => SetAndNotify(ref _currentObjectiveTurret, value);
        }

        private CubeSliderBase _currentCubeSlider;
        public override CubeSliderBase CubeSlider
        {
            get => _currentCubeSlider;
            set => SetAndNotify(ref _currentCubeSlider, value);
        }
        /// <summary>
        /// Raises a CubeSlider change notification whatever the sender or property.
        /// </summary>
        public void ComponentChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CubeSlider));
        }

        /// <summary>
        /// Trims the reply first. "e" logs a warning, waits 50 ms and fails. A blank reply passes
        /// only when expectBlank is set, and every other reply fails.
        /// </summary>
        private async Task<bool> CheckResponse(string response, bool expectBlank = false)
        {
            response = response.Trim();
            if (response == "e")
            {
                AuditLogger.Warning("Error communicating with " + Nickname, "LIGHT");
                await Task.Delay(50);
                return false;
            }
            if (expectBlank && response == "")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the command followed by one line ending. It then reads until the reply contains a
        /// marker from PossibleTerminators or the pass limit runs out. A reply with neither marker,
        /// such as a bare status letter, ends only at that limit, holding the lock the whole time.
        /// A port that fails to open, an exception or a lock timeout all return "".
        /// </summary>
        private string SendSerial(string CommandMessage = null)
        {
            // All serial traffic goes through this lock. The wait of 2000 ms outlasts a poll tick's
            // read (1000 passes of about 1 ms), so a command waits for the tick instead of being
            // dropped; a caller that still can't get the port returns "" without sending anything.
            if(System.Threading.Monitor.TryEnter(serial_lock, 2000))
            {
                try
                {
                    string terminator = Environment.NewLine;
                    // A port that cannot be opened returns "" after a 50 ms pause, and the finally
                    // block still releases the lock.
                    if (!Serial.VerifyOpen())
                    {
                        AuditLogger.Warning($"Failed to open serial port {ComPort} for Microscope {Nickname}", "GENERAL");
                        Task.Delay(50).Wait();
                        return "";
                    }

                    if (Sport.IsOpen)
                    {
                        // Each command goes out with one line ending.
                        Sport.Write(CommandMessage + terminator);
                    }

                    var resultMessage = string.Empty;
                    var thisMessage = string.Empty;
                    // Checked before each pass against all the text so far, so a marker split
                    // across two reads is still found.
                    for (int i = 0, maxIter = 1000; !PossibleTerminators.Any(s => resultMessage.Contains(s)) && i < maxIter; i++)
                    {
                        var numMessage = Sport.BytesToRead;
                        thisMessage = Sport.ReadExisting().ToString();
                        if (thisMessage != string.Empty)
                        {
                            resultMessage += thisMessage;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                    }
                    return resultMessage;
                }
                catch (Exception ex)
                {
                    // Any exception is logged and yields "", and the lock is released in finally
                    // either way.
                    ErrorLogger.Error($"Error communicating with serial Microscope {Nickname}", ex, "LIGHT");
                    return "";
                }
                finally
                {
                    Monitor.Exit(serial_lock);
                }
            }
            else
            {
                ErrorLogger.Error($"Error communicating with serial Microscope {Nickname}", null, "LIGHT");
                return "";
            }
        }

        /// <summary>
        /// The port name and baud rate are stored on Serial; these properties read and write
        /// straight through to it.
        /// </summary>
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
        /// <summary>
        /// SendSerial writes to and reads from this port only while holding serial_lock.
        /// </summary>
        protected System.IO.Ports.SerialPort Sport => Serial.sport;

        public override event EventHandler ComponentsUpdated;

        private bool disposed = false;
        /// <summary>
        /// Guards each exchange in SendSerial, so one thread's command and reply are never
        /// interleaved with another's.
        /// </summary>
        private object serial_lock = new object();
        /// <summary>
        /// Unsubscribes from all four components; removing a handler that was never added has no
        /// effect. It then disposes the poll timer before closing the port, so no further ticks are
        /// queued against it, and closes, disposes and clears Serial. The disposed flag makes any
        /// later call do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    ZStage.PropertyChanged -= Component_PropertyChanged;
                    XYStage.PropertyChanged -= Component_PropertyChanged;
                    CubeSlider.PropertyChanged -= Component_PropertyChanged;
                    ObjectiveTurret.PropertyChanged -= Component_PropertyChanged;

                    UpdateTimer?.Dispose();

                    Serial?.CloseSerial();
                    Serial?.Dispose();
                    Serial = null;

                    base.Dispose(true);
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Adds no entries: it joins the base list with an empty dictionary and copies the result
        /// into a new dictionary.
        /// </summary>
        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return base.GetDetailedPropertiesList().Concat(new Dictionary<string, (bool ReadOnly, Units.Type units, string Category, bool IsLongDescription)>()).ToDictionary(x => x.Key, x => x.Value);
        }
    }
}
