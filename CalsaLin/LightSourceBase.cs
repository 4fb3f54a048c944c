/*
 * Holds the observable state of a light source: intensity, lamp and shutter flags, shutter timings
 * and diagnostic readings, all raising change notifications through SetAndNotify. The lamp and
 * shutter setters also refresh their On/Off and Open/Closed text. Hardware operations are virtual
 * and here either do nothing or return false. Logging takes its keys from
 * GetDetailedPropertiesList and its values from GetLogMeasurement.
 */
using GeneralServices;
using System;
using System.Collections.Generic;

namespace CalsaLin
{
    public abstract class LightSourceBase : DeviceBase
    {
        double intensity;
        bool running;
        string status = "Unknown";
        double _softwareVersion;
        double _manufactureDate;
        int _lampHours;
        double _led1Temperature;
        double _led2Temperature;
        bool _uvMode;
        public double Intensity { get => intensity; set => SetAndNotify(ref intensity, value); }
        /// <summary>
        /// These public fields back the shutter timing properties; writing them directly bypasses
        /// change notification.
        /// </summary>
        public TimeSpan lastCloseShutterTime = new TimeSpan(0);
        public TimeSpan lastOpenShutterTime = new TimeSpan(0);
        public TimeSpan openShutterTime = new TimeSpan(0);
        public bool Running { get => running; set => SetAndNotify(ref running, value); }
        public string Status { get => status; set => SetAndNotify(ref status, value); }
        public double SoftwareVersion { get => _softwareVersion; set { SetAndNotify(ref _softwareVersion, value); } }
        public double ManufactureDate { get => _manufactureDate; set { SetAndNotify(ref _manufactureDate, value); } }
        public int LampHours { get => _lampHours; set { SetAndNotify(ref _lampHours, value); } }
        public double LED1Temperature { get => _led1Temperature; set { SetAndNotify(ref _led1Temperature, value); } }
        public double LED2Temperature { get => _led2Temperature; set { SetAndNotify(ref _led2Temperature, value); } }
        public bool UVMode { get => _uvMode; set { SetAndNotify(ref _uvMode, value); } }
        bool lamp;
        bool shutter;


        /// <summary>
        /// Setting Lamp also raises LampStatus, because that text is computed from Lamp and has no
        /// setter of its own to notify.
        /// </summary>
        public bool Lamp { get => lamp; set { SetAndNotify(ref lamp, value); OnPropertyChanged(nameof(LampStatus)); } }

        public string LampStatus { get => (Lamp ? "On" : "Off"); }

        public bool Shutter
        {
            get => shutter;
            set
            {
                SetAndNotify(ref shutter, value);
                OnPropertyChanged(nameof(ShutterStatus));
            }
        }

        public string ShutterStatus
        {
            get => (Shutter ? "Open" : "Closed");
        }

        public TimeSpan LastCloseShutterTime
        {
            get
            {
                return lastCloseShutterTime;
            }
            set
            {
                SetAndNotify(ref lastCloseShutterTime, value);
            }
        }

        public TimeSpan LastOpenShutterTime
        {
            get
            {
                return lastOpenShutterTime;
            }
            set
            {
                SetAndNotify(ref lastOpenShutterTime, value);
            }
        }
        public TimeSpan OpenShutterTime
        {
            get
            {
                return openShutterTime;
            }
            set
            {
                SetAndNotify(ref openShutterTime, value);
            }
        }
        public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.LightSource;

        public override string DisplayUnits => "%";


        /// <summary>
        /// The base shutter and lamp operations do nothing, and the lamp methods return false.
        /// LampToggleEnabled is false unless overridden.
        /// </summary>
        public virtual void OpenShutter()
        {
        }

        public virtual void CloseShutter()
        {
        }
        public virtual bool TurnLampOn()
        {
            return false;
        }
        public virtual bool TurnLampOff()
        {
            return false;
        }

        public virtual bool LampToggleEnabled => false;
        /// <summary>
        /// No alerts are evaluated at this level, even for properties the detailed list flags with
        /// an alert.
        /// </summary>
        public override void CheckAlerts()
        {
        }

        /// <summary>
        /// The tuple names here differ from the return type's, but conversion is positional. Only
        /// Intensity and the two LED temperatures have the fourth flag set. Running and
        /// ManufactureDate are the only entries with the first flag false.
        /// </summary>
        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new Dictionary<string, (bool loggable, Units.Type type, string linkedAlertableProperty, bool hasAlert)>
            {
                {nameof(Running), (false, Units.Type.None, null,false) },
                {nameof(Intensity), (true, Units.Type.None, null,true) },
                {nameof(LampHours), (true, Units.Type.None, null,false) },
                {nameof(SoftwareVersion), (true, Units.Type.None, null,false) },
                {nameof(ManufactureDate), (false, Units.Type.None, null,false) },
                {nameof(LED1Temperature), (true, Units.Type.Temperature, null,true) },
                {nameof(LED2Temperature), (true, Units.Type.Temperature, null,true) }
            };
        }

        /// <summary>
        /// Running is logged as 1 or 0 so it fits a numeric log. Every other key, including listed
        /// ones such as LampHours and the LED temperatures, goes to the base implementation.
        /// </summary>
        public override double GetLogMeasurement(string key)
        {
            return key switch
            {
                nameof(Running) => Running ? 1 : 0,
                nameof(Intensity) => Intensity,
                _ => base.GetLogMeasurement(key)
            };
        }
    }

}
