/*
 * Gives typed read and write access to the property values of one recipe step, where every value
 * is kept as text in entries keyed by a numeric property id. Each property getter searches the
 * step's entry collection for its id on every call, parses the text into an int, double, bool,
 * string or list of doubles, and returns null (or 0 for a few properties) when the entry is
 * missing or does not parse. Each setter finds the same entry and overwrites its text. It never
 * adds an entry, so an entry must already exist for that id. Building an instance reads several
 * properties straight away and writes a one-line summary to the audit log.
 */
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin {
    /// <summary>
    /// Wraps a single RecipeStep. Changes made through the setters go into the step's own entries,
    /// so anything else holding that step sees them; this class stores no values of its own.
    /// </summary>
    public class StepParameters {
        #region Property ID constants
        /// <summary>
        /// Each constant is matched against RecipeStepPropertyValue.PropertyId. Changing a number
        /// changes which stored entry the matching property reads and writes.
        /// </summary>
        public const int messagePropertyId = 64;
        public const int variableNamePropertyId = 1196;
        public const int pumpControlModePropertyId = 1200;
        public const int untilSequenceDoneForVariablePropertyId = 1218;
        public const int repetitionsPropertyId = 342;
        public const int compositeFrameLoopCountPropertyId = 1194;
        public const int stagedLoopWaitTimePropertyId = 1197;
        public const int phaseNumberPropertyId = 1195;
        public const int numberOfPointsPropertyId = 1211;
        public const int pressurePropertyId = 1;
        public const int startingPressurePropertyId = 5;
        public const int finalPressurePropertyId = 8;
        public const int pressureAdjustmentPropertyId = 29;
        public const int pressureTolerancePropertyId = 1185;
        public const int temperaturePropertyId = 3;
        public const int temperatureAdjustmentPropertyId = 1176;
        public const int startingTemperaturePropertyId = 1183;
        public const int finalTemperaturePropertyId = 1184;
        public const int temperatureTolerancePropertyId= 1186;
        public const int pressureRampRateId = 11;
        public const int timeLimitPropertyId = 14;
        public const int holdDurationPropertyId = 58;
        public const int timePropertyId = 1188;
        public const int timeAdjustmentId = 1210;
        public const int flowRatePropertyId = 32;
        public const int flowRateTolerancePropertyId = 1187;
        public const int frameRatePropertyId = 1151;
        public const int temperatureRampRatePropertyId = 1182;
        public const int volumePropertyId = 317;
        public const int volumeTolerancePropertyId = 1201;
        public const int cubePositionPropertyId = 1133;
        public const int cubeTypePropertyId = 1134;
        public const int lightIntensityPropertyId = 380;
        /// <summary>
        /// These three ids hold lists of numbers rather than a single value, and the last three
        /// properties of the class parse them.
        /// </summary>
        public const int pressureVariableSequencePropertyId = 1217;
        public const int temperatureVariableSequencePropertyId = 1219;
        public const int timeVariableSequencePropertyId = 1220;

        /// <summary>
        /// Groups the three list-valued ids so callers can test or loop over them together instead
        /// of naming each constant.
        /// </summary>
        public static readonly int[] SequencePropertyIds = new int[] {
            pressureVariableSequencePropertyId,
            temperatureVariableSequencePropertyId,
            timeVariableSequencePropertyId
        };

        /// <summary>
        /// Returns true for exactly four ids: message, cube type, variable name and
        /// until-sequence-done. Their stored text is used as a string, not parsed as a number.
        /// Every other id, including the sequence ids, returns false.
        /// </summary>
        public static bool IsNonNumericProperty(int propertyId) {
            return propertyId == messagePropertyId ||
                   propertyId == cubeTypePropertyId ||
                   propertyId == variableNamePropertyId ||
                   propertyId == untilSequenceDoneForVariablePropertyId;
        }

        #endregion

        /// <summary>
        /// The step whose entries every property reads and writes. It is set once in the
        /// constructor.
        /// </summary>
        private readonly RecipeStep Step;
        /// <summary>
        /// Captured once at construction, so replacing RecipeDeviceType on the step afterwards does
        /// not change what this instance reports.
        /// </summary>
        private readonly RecipeDeviceType recipeDeviceType;

        /// <summary>
        /// The step must not be null, because its RecipeDeviceType and entries are read here at
        /// once. Construction also logs a summary, so each new instance adds one Debug line to the
        /// audit log.
        /// </summary>
        public StepParameters(RecipeStep recipeStep) {
            Step = recipeStep;
            this.recipeDeviceType = recipeStep.RecipeDeviceType;
            // The step label is padded to 64 characters so the values line up across log lines.
            // Each WithSymbol returns null when a value is absent, and string concatenation turns
            // null into nothing. For example, a step named Fill with pressure 2.5 and hold
            // duration 10 and nothing else gives "Step Fill: " padded to 64 characters, then "P:
            // 2.5 t: 10 ".
            var summary = ("Step " + Step.Name + ": ").PadRight(64) + WithSymbol(this.PressureAdjustment, "ΔP") + WithSymbol(this.Message, "wait") + WithSymbol(this.Pressure, "P") + WithSymbol(this.FlowRate, "Q") + WithSymbol(this.HoldDuration, "t") + WithSymbol(this.TimeLimit, "w");
            // The summary goes out at Debug level under the "GENERAL" category, the same category
            // the sequence getters use for their parse notices.
            GeneralServices.AuditLogger.Debug(summary, "GENERAL");
        }

        /// <summary>
        /// The "{ } number" pattern matches only a non-null value and unwraps it. For example, 2.5
        /// with "P" gives "P: 2.5 " with a trailing space, so several results can be joined
        /// directly.
        /// </summary>
        static string? WithSymbol(double? value, string symbol) => (value is { } number) ? symbol + ": " + number + " " : null;

        /// <summary>
        /// Same as the numeric overload but for text. An empty string is not null, so it still
        /// produces the symbol, as in "wait:  ".
        /// </summary>
        static string? WithSymbol(string? value, string symbol) => (value is { } text) ? symbol + ": " + text + " " : null;

        public RecipeDeviceType RecipeDeviceType => this.recipeDeviceType;

        /// <summary>
        /// Each property below follows the same pattern: a field holding the last entry found and a
        /// property that searches Step.RecipeStepPropertyValue again on every get and set. The
        /// result therefore always reflects the collection's current contents.
        /// </summary>
        RecipeStepPropertyValue? message = null;
        public string? Message {
            get {
                // FirstOrDefault picks the first entry in collection order with this id. If the id
                // appears twice, later entries are never read.
                message = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == messagePropertyId).FirstOrDefault();
                return message is not null ? message.Value : null;
            }
            set {
                // The setter only updates an existing entry. The null-forgiving operator means a
                // step without a message entry throws a NullReferenceException here rather than
                // gaining a new entry.
                message = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == messagePropertyId).FirstOrDefault();
                message!.Value = value;
            }
        }

        RecipeStepPropertyValue? variableName = null;
        /// <summary>
        /// Returns the raw text of the variable-name entry, or null when the step has none. The
        /// text is not trimmed or checked.
        /// </summary>
        public string? VariableName {
            get {
                variableName = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == variableNamePropertyId).FirstOrDefault();
                return variableName is not null ? variableName.Value : null;
            }
            set {
                variableName = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == variableNamePropertyId).FirstOrDefault();
                variableName!.Value = value;
            }
        }

        RecipeStepPropertyValue? pumpControlMode = null;
        /// <summary>
        /// A tri-state value: null means no entry, or text that bool.TryParse rejects.
        /// </summary>
        public bool? PumpControlMode {
            get
            {
                pumpControlMode = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pumpControlModePropertyId).FirstOrDefault();
                // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
                // whitespace. Text such as "1" or "yes" yields null, not false.
                return pumpControlMode is not null && bool.TryParse(pumpControlMode.Value, out bool parsedValue) ? parsedValue : null;
            }
            set
            {
                pumpControlMode = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pumpControlModePropertyId).FirstOrDefault();
                // The nullable's ToString writes "True" or "False", or an empty string when the
                // value is null. An empty string reads back as null, so null round-trips.
                pumpControlMode!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? untilSequenceDoneForVariable = null;
        /// <summary>
        /// Raw text of the until-sequence-done entry. It is one of the four ids
        /// IsNonNumericProperty reports, so it is used unparsed.
        /// </summary>
        public string? UntilSequenceDoneForVariable {
            get {
                untilSequenceDoneForVariable = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == untilSequenceDoneForVariablePropertyId).FirstOrDefault();
                return untilSequenceDoneForVariable is not null ? untilSequenceDoneForVariable.Value : null;
            }
            set {
                untilSequenceDoneForVariable = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == untilSequenceDoneForVariablePropertyId).FirstOrDefault();
                untilSequenceDoneForVariable!.Value = value;
            }
        }

        RecipeStepPropertyValue? repetitions = null;
        /// <summary>
        /// An int parse: "5" gives 5, but "5.0", "" or "3000000000" (beyond int range) all give
        /// null.
        /// </summary>
        public int? Repetitions {
            get {
                repetitions = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == repetitionsPropertyId).FirstOrDefault();
                return repetitions is not null && int.TryParse(repetitions.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                repetitions = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == repetitionsPropertyId).FirstOrDefault();
                // Writing null stores an empty string, which the getter then reads back as null.
                repetitions!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? compositeFrameLoopCount = null;
        /// <summary>
        /// Parsed like Repetitions, from the composite-frame-loop-count entry, so fractional or
        /// out-of-range text yields null.
        /// </summary>
        public int? CompositeFrameLoopCount {
            get {
                compositeFrameLoopCount = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == compositeFrameLoopCountPropertyId).FirstOrDefault();
                return compositeFrameLoopCount is not null && int.TryParse(compositeFrameLoopCount.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                compositeFrameLoopCount = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == compositeFrameLoopCountPropertyId).FirstOrDefault();
                compositeFrameLoopCount!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? stagedLoopWaitTime = null;
        /// <summary>
        /// Parsed as a double with double.TryParse under the current culture. Text that does not
        /// parse yields null rather than 0.
        /// </summary>
        public double? StagedLoopWaitTime {
            get {
                stagedLoopWaitTime = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == stagedLoopWaitTimePropertyId).FirstOrDefault();
                return stagedLoopWaitTime is not null && double.TryParse(stagedLoopWaitTime.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                stagedLoopWaitTime = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == stagedLoopWaitTimePropertyId).FirstOrDefault();
                stagedLoopWaitTime!.Value = value.ToString();
            }
        }


        RecipeStepPropertyValue? phaseNumber = null;
        /// <summary>
        /// Whole-number phase index. Non-integer text gives null.
        /// </summary>
        public int? PhaseNumber {
            get {
                phaseNumber = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == phaseNumberPropertyId).FirstOrDefault();
                return phaseNumber is not null && int.TryParse(phaseNumber.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                phaseNumber = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == phaseNumberPropertyId).FirstOrDefault();
                phaseNumber!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? numberOfPoints = null;
        /// <summary>
        /// Whole-number count. "10" gives 10 and "10.5" gives null.
        /// </summary>
        public int? NumberOfPoints {
            get {
                numberOfPoints = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == numberOfPointsPropertyId).FirstOrDefault();
                return numberOfPoints is not null && int.TryParse(numberOfPoints.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                numberOfPoints = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == numberOfPointsPropertyId).FirstOrDefault();
                numberOfPoints!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? pressure = null;
        /// <summary>
        /// Read by the constructor's log summary as "P". A missing or unparsable entry simply
        /// leaves that part out of the log line.
        /// </summary>
        public double? Pressure {
            get {
                pressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressurePropertyId).FirstOrDefault();
                // The setter writes with value.ToString() and this getter parses under the same
                // current culture, so a value written here parses back here.
                return pressure is not null && double.TryParse(pressure.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                pressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressurePropertyId).FirstOrDefault();
                pressure!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? startingPressure = null;
        /// <summary>
        /// Double read of the starting-pressure entry, with null for absent or unparsable text.
        /// </summary>
        public double? StartingPressure {
            get {
                startingPressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == startingPressurePropertyId).FirstOrDefault();
                return startingPressure is not null && double.TryParse(startingPressure.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                startingPressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == startingPressurePropertyId).FirstOrDefault();
                startingPressure!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? finalPressure = null;
        /// <summary>
        /// Double read of the final-pressure entry, with null for absent or unparsable text.
        /// </summary>
        public double? FinalPressure {
            get {
                finalPressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == finalPressurePropertyId).FirstOrDefault();
                return finalPressure is not null && double.TryParse(finalPressure.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                finalPressure = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == finalPressurePropertyId).FirstOrDefault();
                finalPressure!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? pressureAdjustment = null;
        /// <summary>
        /// Logged first in the constructor summary as "ΔP".
        /// </summary>
        public double? PressureAdjustment {
            get {
                pressureAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureAdjustmentPropertyId).FirstOrDefault();
                return pressureAdjustment is not null && double.TryParse(pressureAdjustment.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                pressureAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureAdjustmentPropertyId).FirstOrDefault();
                pressureAdjustment!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? pressureTolerance = null;
        /// <summary>
        /// Unlike most properties this one is not nullable. A missing or unparsable entry reads as
        /// 0, so callers cannot tell a zero tolerance from no tolerance.
        /// </summary>
        public double PressureTolerance {
            get { 
                pressureTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureTolerancePropertyId).FirstOrDefault();
                // The fallback 0 replaces the null that the nullable properties return.
                return pressureTolerance is not null && double.TryParse(pressureTolerance.Value, out double parsedValue) ? parsedValue : 0;
            }
            set {
                pressureTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureTolerancePropertyId).FirstOrDefault();
                pressureTolerance!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? temperature = null;
        /// <summary>
        /// Double read of the temperature entry, with null when the entry is absent or unparsable.
        /// </summary>
        public double? Temperature {
            get {
                temperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperaturePropertyId).FirstOrDefault();
                return temperature is not null && double.TryParse(temperature.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                temperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperaturePropertyId).FirstOrDefault();
                temperature!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? startingTemperature = null;
        /// <summary>
        /// Double read of the starting-temperature entry, with null for absent or unparsable text.
        /// </summary>
        public double? StartingTemperature {
            get {
                startingTemperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == startingTemperaturePropertyId).FirstOrDefault();
                return startingTemperature is not null && double.TryParse(startingTemperature.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                startingTemperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == startingTemperaturePropertyId).FirstOrDefault();
                startingTemperature!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? finalTemperature = null;
        /// <summary>
        /// Double read of the final-temperature entry, with null for absent or unparsable text.
        /// </summary>
        public double? FinalTemperature {
            get {
                finalTemperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == finalTemperaturePropertyId).FirstOrDefault();
                return finalTemperature is not null && double.TryParse(finalTemperature.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                finalTemperature = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == finalTemperaturePropertyId).FirstOrDefault();
                finalTemperature!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? temperatureAdjustment = null;
        /// <summary>
        /// Double read of the temperature-adjustment entry, with null when absent or unparsable.
        /// </summary>
        public double? TemperatureAdjustment {
            get {
                temperatureAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureAdjustmentPropertyId).FirstOrDefault();
                return temperatureAdjustment is not null && double.TryParse(temperatureAdjustment.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                temperatureAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureAdjustmentPropertyId).FirstOrDefault();
                temperatureAdjustment!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? temperatureTolerance = null;
        /// <summary>
        /// Non-nullable like PressureTolerance: absent or bad text reads as 0.
        /// </summary>
        public double TemperatureTolerance {
            get {
                temperatureTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureTolerancePropertyId).FirstOrDefault();
                return temperatureTolerance is not null && double.TryParse(temperatureTolerance.Value, out double parsedValue) ? parsedValue : 0;
            }
            set {
                temperatureTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureTolerancePropertyId).FirstOrDefault();
                temperatureTolerance!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? pressureRampRate = null;
        /// <summary>
        /// Keyed by pressureRampRateId, whose constant name lacks the PropertyId suffix the others
        /// use.
        /// </summary>
        public double? PressureRampRate {
            get {
                pressureRampRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureRampRateId).FirstOrDefault();
                return pressureRampRate is not null && double.TryParse(pressureRampRate.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                pressureRampRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureRampRateId).FirstOrDefault();
                pressureRampRate!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? timeLimit = null;
        /// <summary>
        /// Logged in the constructor summary as "w". The static GetTimeLimit and SetTimeLimit below
        /// use the same id and parsing.
        /// </summary>
        public double? TimeLimit {
            get {
                timeLimit = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeLimitPropertyId).FirstOrDefault();
                return timeLimit is not null && double.TryParse(timeLimit.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                timeLimit = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeLimitPropertyId).FirstOrDefault();
                timeLimit!.Value = value.ToString();
            }
        }
        /// <summary>
        /// Gives the same result as the TimeLimit getter, but works on a bare RecipeStep without
        /// building an instance, so no summary is logged.
        /// </summary>
        public static double? GetTimeLimit(RecipeStep recipeStep) {
            RecipeStepPropertyValue? timeLimitProperty = recipeStep.RecipeStepPropertyValue
                .Where(rspv => rspv.PropertyId == timeLimitPropertyId)
                .FirstOrDefault();

            // Null when the step has no time-limit entry or its text is not a double.
            return timeLimitProperty is not null && double.TryParse(timeLimitProperty.Value, out double parsedValue)
                ? parsedValue
                : null;
        }

        /// <summary>
        /// Accepts only a non-null double, so unlike the instance setter it never writes an empty
        /// string.
        /// </summary>
        public static void SetTimeLimit(RecipeStep recipeStep, double value) {
            RecipeStepPropertyValue? timeLimitProperty = recipeStep.RecipeStepPropertyValue
                .Where(rspv => rspv.PropertyId == timeLimitPropertyId)
                .FirstOrDefault();

            // Throws a NullReferenceException when the step has no time-limit entry, because no
            // entry is created.
            timeLimitProperty!.Value = value.ToString();
        }

        RecipeStepPropertyValue? holdDuration = null;
        /// <summary>
        /// Logged in the constructor summary as "t".
        /// </summary>
        public double? HoldDuration {
            get {
                holdDuration = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == holdDurationPropertyId).FirstOrDefault();
                return holdDuration is not null && double.TryParse(holdDuration.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                holdDuration = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == holdDurationPropertyId).FirstOrDefault();
                holdDuration!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? time = null;
        /// <summary>
        /// Non-nullable: absent or unparsable text reads as 0, not null.
        /// </summary>
        public double Time {
            get {
                time = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timePropertyId).FirstOrDefault();
                return time is not null && double.TryParse(time.Value, out double parsedValue) ? parsedValue : 0;
            }
            set {
                time = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timePropertyId).FirstOrDefault();
                time!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? flowRate = null;
        /// <summary>
        /// Logged in the constructor summary as "Q".
        /// </summary>
        public double? FlowRate {
            get {
                flowRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == flowRatePropertyId).FirstOrDefault();
                // The empty-string check gives the same null result that double.TryParse would
                // give for null or empty text.
                return flowRate is not null && !string.IsNullOrEmpty(flowRate.Value) && double.TryParse(flowRate.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                flowRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == flowRatePropertyId).FirstOrDefault();
                flowRate!.Value = value.ToString();
            }
        }



        RecipeStepPropertyValue? flowRateTolerance = null;
        /// <summary>
        /// Non-nullable: absent or bad text reads as 0, like the pressure and temperature
        /// tolerances.
        /// </summary>
        public double FlowRateTolerance {
            get {
                flowRateTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == flowRateTolerancePropertyId).FirstOrDefault();
                return flowRateTolerance is not null && double.TryParse(flowRateTolerance.Value, out double parsedValue) ? parsedValue : 0;
            }
            set {
                flowRateTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == flowRateTolerancePropertyId).FirstOrDefault();
                flowRateTolerance!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? frameRate = null;
        /// <summary>
        /// An int parse, so "30" gives 30 while "29.97" gives null.
        /// </summary>
        public int? FrameRate {
            get {
                frameRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == frameRatePropertyId).FirstOrDefault();
                return frameRate is not null && int.TryParse(frameRate.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                frameRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == frameRatePropertyId).FirstOrDefault();
                frameRate!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? temperatureRampRate = null;
        /// <summary>
        /// Double read of the temperature-ramp-rate entry, with null for absent or unparsable text.
        /// </summary>
        public double? TemperatureRampRate {
            get {
                temperatureRampRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureRampRatePropertyId).FirstOrDefault();
                return temperatureRampRate is not null && double.TryParse(temperatureRampRate.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                temperatureRampRate = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureRampRatePropertyId).FirstOrDefault();
                temperatureRampRate!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? syringeVolumeThreshold = null;
        /// <summary>
        /// Reads and writes the entry stored under volumePropertyId.
        /// </summary>
        public double? SyringeVolumeThreshold {
            get {
                syringeVolumeThreshold = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == volumePropertyId).FirstOrDefault();
                return syringeVolumeThreshold is not null && double.TryParse(syringeVolumeThreshold.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                syringeVolumeThreshold = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == volumePropertyId).FirstOrDefault();
                syringeVolumeThreshold!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? syringeVolumeTolerance = null;
        /// <summary>
        /// Reads and writes the entry stored under volumeTolerancePropertyId. Unlike the other
        /// tolerances it stays nullable, so absence reads as null rather than 0.
        /// </summary>
        public double? SyringeVolumeTolerance {
            get {
                syringeVolumeTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == volumeTolerancePropertyId).FirstOrDefault();
                return syringeVolumeTolerance is not null && double.TryParse(syringeVolumeTolerance.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                syringeVolumeTolerance = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == volumeTolerancePropertyId).FirstOrDefault();
                syringeVolumeTolerance!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? timeAdjustment = null;
        /// <summary>
        /// Keyed by timeAdjustmentId. Absent or unparsable text yields null.
        /// </summary>
        public double? TimeAdjustment {
            get {
                timeAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeAdjustmentId).FirstOrDefault();
                return timeAdjustment is not null && double.TryParse(timeAdjustment.Value, out double parsedValue) ? parsedValue : null;
            }
            set {
                timeAdjustment = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeAdjustmentId).FirstOrDefault();
                timeAdjustment!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? cubePosition = null;
        /// <summary>
        /// An int parse of the cube-position entry. Non-integer text gives null.
        /// </summary>
        public int? CubePosition {
            get {
                cubePosition = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == cubePositionPropertyId).FirstOrDefault();
                return cubePosition is not null && int.TryParse(cubePosition.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                cubePosition = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == cubePositionPropertyId).FirstOrDefault();
                cubePosition!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? cubeType = null;
        /// <summary>
        /// Raw text, like Message. It is one of the ids IsNonNumericProperty reports.
        /// </summary>
        public string? CubeType {
            get {
                cubeType = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == cubeTypePropertyId).FirstOrDefault();
                // The null-conditional gives null when no entry exists, otherwise the stored text
                // as is.
                return cubeType?.Value;
            }
            set {
                cubeType = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == cubeTypePropertyId).FirstOrDefault();
                cubeType!.Value = value;
            }
        }

        RecipeStepPropertyValue? lightIntensity = null;
        /// <summary>
        /// An int parse, so fractional intensities such as "50.5" read as null.
        /// </summary>
        public int? LightIntensity {
            get {
                lightIntensity = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == lightIntensityPropertyId).FirstOrDefault();
                return lightIntensity is not null && int.TryParse(lightIntensity.Value, out int parsedValue) ? parsedValue : null;
            }
            set {
                lightIntensity = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == lightIntensityPropertyId).FirstOrDefault();
                lightIntensity!.Value = value.ToString();
            }
        }

        RecipeStepPropertyValue? pressureVariableSequenceVariable = null;
        /// <summary>
        /// Read-only. It returns the entry's Variable member, not its Value, from the same entry
        /// PressureVariableSequence parses. It is null only when the entry is absent.
        /// </summary>
        public string? PressureVariableSequenceVariable {
            get {
                pressureVariableSequenceVariable = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureVariableSequencePropertyId).FirstOrDefault();
                return pressureVariableSequenceVariable is not null ? pressureVariableSequenceVariable.Variable : null;
            }
        }

        RecipeStepPropertyValue? pressureVariableSequence = null;
        /// <summary>
        /// Returns null only when no entry exists. An entry with no items returns an empty array.
        /// </summary>
        public double[]? PressureVariableSequence {
            get {
                pressureVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureVariableSequencePropertyId).FirstOrDefault();
                if (pressureVariableSequence is not null) {
                    // Splits on the separators RecipeStepPropertyValue.SequenceSeperators defines
                    // and drops empty pieces, so doubled or trailing separators add no items.
                    string[] items = pressureVariableSequence.Value.Split(RecipeStepPropertyValue.SequenceSeperators, StringSplitOptions.RemoveEmptyEntries);
                    List<double> values = new List<double>();
                    foreach (string item in items) {
                        // Each piece is trimmed before parsing. A piece that fails is logged and
                        // skipped, so the array can be shorter than the piece count. For example,
                        // if comma is a separator, "1.5, x,2" gives [1.5, 2] and one Notice for
                        // "x".
                        if (double.TryParse(item.Trim(), out double parsedValue)) {
                            values.Add(parsedValue);
                        } else {
                            GeneralServices.AuditLogger.Notice("Failed to parse Pressure Variable Sequence value: " + item, "GENERAL");
                        }
                    }
                    // Values keep their stored order. Pieces that failed to parse leave no gap.
                    return values.ToArray();
                }
                return null;
            }
            set {
                pressureVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == pressureVariableSequencePropertyId).FirstOrDefault();

                // Non-empty arrays are stored comma-joined, for example [1.5, 2] becomes "1.5,2".
                if (value is not null && value.Length > 0) {
                    pressureVariableSequence!.Value = string.Join(",", value);
                } else {
                    // Null and an empty array both store an empty string. That reads back as an
                    // empty array, so a written null does not come back as null.
                    pressureVariableSequence!.Value = string.Empty;
                }
            }
        }

        RecipeStepPropertyValue? temperatureVariableSequenceVariable = null;
        /// <summary>
        /// Read-only. Returns the Variable member of the temperature-sequence entry, or null when
        /// the step has none.
        /// </summary>
        public string? TemperatureVariableSequenceVariable {
            get {
                temperatureVariableSequenceVariable = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureVariableSequencePropertyId).FirstOrDefault();
                return temperatureVariableSequenceVariable is not null ? temperatureVariableSequenceVariable.Variable : null;
            }
        }

        RecipeStepPropertyValue? temperatureVariableSequence = null;
        /// <summary>
        /// Parsed like PressureVariableSequence: null only when no entry exists, and unparsable
        /// pieces are logged and dropped.
        /// </summary>
        public double[]? TemperatureVariableSequence {
            get {
                temperatureVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureVariableSequencePropertyId).FirstOrDefault();
                if (temperatureVariableSequence is not null) {
                    string[] items = temperatureVariableSequence.Value.Split(RecipeStepPropertyValue.SequenceSeperators, StringSplitOptions.RemoveEmptyEntries);
                    List<double> values = new List<double>();
                    foreach (string item in items) {
                        if (double.TryParse(item.Trim(), out double parsedValue)) {
                            values.Add(parsedValue);
                        } else {
                            GeneralServices.AuditLogger.Notice("Failed to parse Temperature Variable Sequence value: " + item, "GENERAL");
                        }
                    }
                    return values.ToArray();
                }
                return null;
            }
            set {
                temperatureVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == temperatureVariableSequencePropertyId).FirstOrDefault();

                // Comma-joins a non-empty array. Null or empty stores an empty string, which reads
                // back as an empty array.
                if (value is not null && value.Length > 0) {
                    temperatureVariableSequence!.Value = string.Join(",", value);
                } else {
                    temperatureVariableSequence!.Value = string.Empty;
                }
            }
        }
        RecipeStepPropertyValue? timeVariableSequenceVariable = null;
        /// <summary>
        /// Read-only. Returns the Variable member of the time-sequence entry, or null when the step
        /// has none.
        /// </summary>
        public string? TimeVariableSequenceVariable {
            get {
                timeVariableSequenceVariable = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeVariableSequencePropertyId).FirstOrDefault();
                return timeVariableSequenceVariable is not null ? timeVariableSequenceVariable.Variable : null;
            }
        }

        RecipeStepPropertyValue? timeVariableSequence = null;
        /// <summary>
        /// Same split, trim, parse and log steps as the other two sequences, using the
        /// time-sequence id and its own log text.
        /// </summary>
        public double[]? TimeVariableSequence {
            get {
                timeVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeVariableSequencePropertyId).FirstOrDefault();
                if (timeVariableSequence is not null) {
                    string[] items = timeVariableSequence.Value.Split(RecipeStepPropertyValue.SequenceSeperators, StringSplitOptions.RemoveEmptyEntries);
                    List<double> values = new List<double>();
                    foreach (string item in items) {
                        if (double.TryParse(item.Trim(), out double parsedValue)) {
                            values.Add(parsedValue);
                        } else {
                            GeneralServices.AuditLogger.Notice("Failed to parse Time Variable Sequence value: " + item, "GENERAL");
                        }
                    }
                    return values.ToArray();
                }
                return null;
            }
            set {
                timeVariableSequence = Step.RecipeStepPropertyValue.Where(rspv => rspv.PropertyId == timeVariableSequencePropertyId).FirstOrDefault();

                // Null or empty input clears the stored text to an empty string. Otherwise the
                // values are comma-joined in order.
                if (value is not null && value.Length > 0) {
                    timeVariableSequence!.Value = string.Join(",", value);
                } else {
                    timeVariableSequence!.Value = string.Empty;
                }
            }
        }
    }
}
