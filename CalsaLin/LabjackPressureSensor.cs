/*
 * A pressure sensor read from one analog input of a LabJack, either single-ended or as a
 * differential pair. Each constructor resolves a LabJackHost and then calls Initialize, which sets
 * a linear calibration, configures the host channel, subscribes to the host's PropertyChanged and
 * adds this sensor to the host's AttachedDevices. Readings arrive in two ways: GetPressureOnce
 * requests and executes a single read, or LabJackUpdated takes the channel value whenever the host
 * reports new RequestedAnalogResults. Both store the voltage in PressureVoltage and convert it
 * through VoltsToPressure, which also sets RawPressure. Dispose removes the channel from the host
 * and unsubscribes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json;
using LabJack.LabJackUD;

namespace CalsaLin
{
    [ConfigurableDevice(DeviceConnectType.LabJack)]
    public class LabjackPressureSensor : PressureSensorBase, IPressureSensor, IDeviceBase, INotifyPropertyChanged, ILabJackAnalogSubDevice, ILabJackSubDevice, IHostedDevice
    {
        public override string Type { get; protected set; } = "LabjackPressureSensor";

        protected LabJackHost LabJackHost;

        public IHostDevice Host => LabJackHost;

        [ConfigurableProperty]
        public int LabJackAnalogPortReference { get; private set; } = -1;
        /// <summary>
        /// Holds the enum for the range last accepted by the host; VoltageRange turns its name into
        /// display text through the host's VoltageRanges dictionary.
        /// </summary>
        public LJUD.RANGES _voltageRange = LJUD.RANGES.BIP5V;

        public LabjackPressureSensor(LabJackHost labjack, int labJackAnalogPort = 0) 
        { 
            LabJackHost = labjack;
            Initialize(labJackAnalogPort);
            SerialNumber = LabJackHost.SerialNumber;
        }

        public LabjackPressureSensor(string labjackSerial, string labJackAnalogPort = "AIN0")
        {
            // Finds the host by exact serial match among the connected LabJacks; with no match the
            // constructor throws before anything is set up.
            int index = LabJackConnector.ConnectedLabJacks.FindIndex(x => x.SerialNumber == labjackSerial);
            if (index < 0) 
            {
                throw new Exception("LabJack not found");
            }
            LabJackHost = LabJackConnector.ConnectedLabJacks[index];

            // Enum.Parse turns a name such as "AIN0" into its AnalogIn number; a name that is not
            // in the enum throws ArgumentException.
            Initialize((int)Enum.Parse(typeof(AnalogIn), labJackAnalogPort));
            SerialNumber = LabJackHost.SerialNumber;
            SubDeviceIdentifier = labJackAnalogPort;
        }
        public LabjackPressureSensor(string labjackSerial, Tuple<string, string> labJackAnalogPair)
        {
            int index = LabJackConnector.ConnectedLabJacks.FindIndex(x => x.SerialNumber == labjackSerial);
            if (index < 0)
            {
                throw new Exception("LabJack not found");
            }
            LabJackHost = LabJackConnector.ConnectedLabJacks[index];

            // Item1 is the measured input and Item2 the reference, so the pair selects
            // differential mode in Initialize unless both names resolve to the same input.
            Initialize((int)Enum.Parse(typeof(AnalogIn), labJackAnalogPair.Item1), (int)Enum.Parse(typeof(AnalogIn), labJackAnalogPair.Item2));
            SerialNumber = LabJackHost.SerialNumber;
            // For the pair ("AIN0", "AIN1") the identifier becomes "AIN0-AIN1".
            SubDeviceIdentifier = labJackAnalogPair.Item1 + "-" + labJackAnalogPair.Item2;
        }

        private void Initialize(int labJackAnalogPort = 0, int labJackAnalogReference = -1) 
        { 
            // setup conversions
            CalibrationOffset = 0.5;
            // With offset 0.5 and slope 0.0099, an input of 1.49 V gives (1.49 − 0.5) / 0.0099 =
            // 100 in VoltsToPressure.
            CalibrationSlope = 0.0099;
            LabJackAnalogPort = labJackAnalogPort;
            LabJackAnalogPortReference = labJackAnalogReference;
            // Must follow the port assignment above, because the nickname embeds
            // LabJackAnalogPort.
            InitNickname();
            Name = Nickname;

            GeneralServices.AuditLogger.Debug($"Connected DJLabJack on {(AnalogIn)labJackAnalogPort} on SN: {LabJackHost.SerialNumber}", "GENERAL");

            BrandName = "LabJack";
            LabJackHost.SetupAnalogPort(LabJackAnalogPort, LabJackAnalogPortReference);
            // A reference of -1 (the default), or one equal to the port, selects single-ended
            // continuous reading; any other non-negative reference selects differential reading
            // against that input.
            if (LabJackAnalogPortReference >= 0 && LabJackAnalogPortReference != LabJackAnalogPort)
            {
                LabJackHost.SetAnalogPortContinuousDifferential(LabJackAnalogPort, LabJackAnalogPortReference);
            }
            else
            {
                LabJackHost.SetAnalogPortContinuous(LabJackAnalogPort);
            }
            // After this subscription, every RequestedAnalogResults change on the host updates
            // this sensor through LabJackUpdated until Dispose unsubscribes.
            LabJackHost.PropertyChanged += LabJackUpdated;
            LabJackHost.AttachedDevices.Add(this);
            StartNewLog(); 
        }


        public override String GetLogTitle()
        {
            return LogTitle();
        }

        internal string LogTitle()
        {
            // The title combines the port number and the nickname, for example
            // "LabJackDJInstruments-AIN2-" followed by the nickname, passed through
            // MakeValidFileName.
            return HALib.MakeValidFileName("LabJackDJInstruments-AIN" + LabJackAnalogPort.ToString() + "-" + Nickname);
        }

        public double GetPressureOnce()
        {
            // Queues a read of this channel, runs the queued requests on the host, then takes the
            // result for this port.
            LabJackHost.SetAnalogPort(LabJackAnalogPort);
            LabJackHost.ExecuteRequests();
            PressureVoltage = LabJackHost.GetAnalogPortValue(LabJackAnalogPort);
            // Passing NaN makes VoltsToPressure use the PressureVoltage stored just above and also
            // update RawPressure.
            return VoltsToPressure(double.NaN);
        }

        /// <summary>
        /// Converts a voltage to a pressure
        /// </summary>
        /// <param name="pressureVolts"></param>
        /// <returns></returns>
        public double VoltsToPressure(double pressureVolts = double.NaN)
        {
            double inputVolts;
            if(double.IsNaN(pressureVolts))
            {
                inputVolts = PressureVoltage;
            }
            else
            {
                inputVolts = pressureVolts;
            }
            // A slope of zero would make this division return an infinity or NaN rather than
            // throw.
            double pressure = (inputVolts - CalibrationOffset) / CalibrationSlope;
            // RawPressure is only written when converting the stored voltage; converting an
            // explicit voltage is a pure calculation with no side effect.
            if(double.IsNaN(pressureVolts))
            {
                RawPressure = pressure;
            }
            return pressure;
        }

        public double GetPressure()
        {
            return GetPressureOnce();
        }

        public void StartStreaming()
        {
            // Starts the host's continuous checking with the argument 200; this sensor changes
            // only when the host then raises RequestedAnalogResults.
            LabJackHost.ContinuousCheckForValues(200);  
        }

        public override void SetType(string type)
        {
            base.SetType(type);
            // The nickname is rebuilt because it includes Type, which the base call may have
            // changed.
            InitNickname();
        }

        internal void InitNickname()
        {
            // Produces text of the form "LabjackPressureSensor SN:<serial>, AIN:3".
            Nickname = Type+" SN:" + LabJackHost.SerialNumber + ", AIN:" + LabJackAnalogPort.ToString();
        }

        #region Properties

        private double pressureVoltage = 0;

        public override bool UsesLabjack => true;
        public override double PressureVoltage
        {
            get { return pressureVoltage; }
            // Notifies on every set, even when the value is unchanged, so each new reading raises
            // a change.
            set { pressureVoltage = value; OnPropertyChanged(); }
        }

        public string NamePressure
        {
            // Casting Units to object before the null-conditional call leaves the units part empty
            // when Units is null.
            get { return Nickname + "      " + Pressure.ToString() + " " + ((object)Units)?.ToString(); }
        }

        public override bool NeedsCalibration { get => true; }

        [ConfigurableProperty]
        public int LabJackAnalogPort { get; private set; }
        /// <summary>
        /// Keys are LJUD.RANGES member names and values are display text; the VoltageRange getter
        /// and setter rely on this shape to map between the two.
        /// </summary>
        public override Dictionary<string, string> VoltageRanges => LabJackHost.VoltageRanges();

        public override string VoltageRange
        {
            get { return LabJackHost.VoltageRanges()[_voltageRange.ToString()]; }
            set {
                // Looks up the range whose display text equals the given value and parses its key
                // back into the enum.
                LJUD.RANGES range = (LJUD.RANGES)Enum.Parse(typeof(LJUD.RANGES),LabJackHost.VoltageRanges().Where(x => x.Value == value).FirstOrDefault().Key);
                // The stored range only changes if the host accepts it; the notification below is
                // raised either way so bindings re-read the actual range.
                if (LabJackHost.SetVoltageRange(LabJackAnalogPort, range ))
                {
                    _voltageRange = range;
                }
                OnPropertyChanged();
            }
        }

        [ConfigurableProperty]
        public override double CalibrationOffset { get => calibrationOffset; set { SetAndNotify(ref calibrationOffset, value); } }
        [ConfigurableProperty]
        public override double CalibrationSlope { get => calibrationSlope; set { SetAndNotify(ref calibrationSlope, value); OnPropertyChanged(nameof(DisplayCalibrationSlope)); } }

        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new Dictionary<string, (bool, Units.Type, string?, bool)>
            {
                // Pressure is the only entry flagged as coming from this particular instrument;
                // the other entries are flagged false.
                ["Pressure"] = (true, Units.Type.Pressure,null,true),
                ["RawPressure"] = (true, Units.Type.Pressure, null, false),
                ["Tare"] = (true, Units.Type.Pressure,null,false),
                ["PressureVoltage"] = (true, Units.Type.None,null,false),
                ["CalibrationOffset"] = (true, Units.Type.None,null,false),
                ["CalibrationSlope"] = (true, Units.Type.None,null,false),
            };
        }

        public override void ConfigureProperties(Dictionary<string, string>? propertyValues)
        {
            // A null dictionary changes nothing and also skips the base configuration.
            if(propertyValues != null)
            {
                foreach(var prop in propertyValues)
                {
                    switch(prop.Key)
                    {
                        case nameof(CalibrationOffset):
                            // Double.Parse uses the current culture and throws FormatException on
                            // text it cannot read, which matches the culture-dependent ToString in
                            // GetSaveableValue.
                            CalibrationOffset = Double.Parse(prop.Value);
                            break;
                        case nameof(CalibrationSlope):
                            CalibrationSlope= Double.Parse(prop.Value);
                            break;
                    }
                }
                base.ConfigureProperties(propertyValues);
            }
        }

        public override string GetSaveableValue(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(CalibrationOffset):
                    return CalibrationOffset.ToString();
                case nameof(CalibrationSlope):
                    return CalibrationSlope.ToString();
                default:
                    return base.GetSaveableValue(propertyName);
            }
        }

        public override Units.Type GetPropertyUnits(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(CalibrationOffset):
                    return Units.Type.Voltage;
                case nameof(CalibrationSlope):
                    // The offset and the slope are both reported in voltage units.
                    return Units.Type.Voltage;
                default:
                    return base.GetPropertyUnits(propertyName);
            }
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops; with disposing false, only the flag is
            // set and neither the host nor the base is touched.
            if (!disposed)
            {
                if (disposing)
                {
                    // Releases this channel on the host before unsubscribing, so no further
                    // readings are taken for this port.
                    LabJackHost.RemoveAnalogPort(LabJackAnalogPort);
                    LabJackHost.PropertyChanged -= LabJackUpdated;
                    
                    
                    base.Dispose(true);
                }
                disposed = true;
            }
        }

        #endregion

        #region Events
        private bool disposed = false;
        /// <summary>
        /// Takes this channel's value when the host has a new set of readings and recomputes
        /// RawPressure; other host changes leave the reading alone.
        /// </summary>
        private void LabJackUpdated(object Sender, PropertyChangedEventArgs args)
        {
            // Ignores every other host property change, so only a completed set of analog results
            // updates the reading.
            if (args.PropertyName != nameof(LabJackHost.RequestedAnalogResults)) return;
            var number = LabJackHost.GetAnalogPortValue(LabJackAnalogPort);
            PressureVoltage = number;
            VoltsToPressure(double.NaN);
        }
        #endregion

        #region Interface Implementations
        /// <summary>
        /// Returns the same host object as Host, typed as IDeviceBase instead of IHostDevice.
        /// </summary>
        public IDeviceBase GetHost() => LabJackHost;
        /// <summary>
        /// These explicit implementations forward each IPressureSensor and IHostedDevice member to
        /// the same-named member inherited from the base class.
        /// </summary>
        double IPressureSensor.Pressure { get => Pressure; set => Pressure = value; }
        double IPressureSensor.DisplayPressure { get => DisplayPressure; set => DisplayPressure = value; }
        double IPressureSensor.SystemMaxPressure { get => SystemMaxPressure; set => SystemMaxPressure = value; }
        bool IPressureSensor.SystemOverPressure => SystemOverPressure;
        bool IPressureSensor.IsVirtual => IsVirtual;

        double IPressureSensor.RecipePressureSetPoint { get => RecipePressureSetPoint; set => RecipePressureSetPoint = value; }
        decimal IPressureSensor.DisplayPressureSetPoint { get => DisplayPressureSetPoint; set => DisplayPressureSetPoint = value; }
        decimal IPressureSensor.DisplayTolerancePositive { get => DisplayTolerancePositive; }
        decimal IPressureSensor.DisplayToleranceNegative { get => DisplayToleranceNegative; }
        double IPressureSensor.RecipeTolerance { get => RecipeTolerance; set => RecipeTolerance = value; }
        bool IPressureSensor.IsWithinTolerance { get => IsWithinTolerance; set => IsWithinTolerance = value; }
        bool IPressureSensor.IsRecipeToWait { get => IsRecipeToWait; set => IsRecipeToWait = value; }
        string IHostedDevice.SubDeviceIdentifier { get => SubDeviceIdentifier; set => SubDeviceIdentifier = value; }
        #endregion
    }
}
