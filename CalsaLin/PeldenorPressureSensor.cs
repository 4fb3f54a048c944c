/*
 * Connects to Peldenor USB pressure transducers of two device families, PX409Usbh and PX51Usbh,
 * chosen by serial number, and exposes them as a pressure sensor for logging and alerts. Reading
 * ConnectedOmegas fills static device lists, which the serial-number lookup then searches. A
 * static list of claimed serial numbers lets AvailableOmegas hide sensors another instance already
 * holds. Each SDK device is wrapped in an IPeldenor adapter, so one code path handles
 * initialization, sample-rate setup, streaming and shutdown. Streamed readings arrive through the
 * adapter's ReadingsReceived event, are marshalled onto a dispatcher to update RawPressure, and
 * then start an alert check on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using GeneralServices;

using Peldenor.Products.Usb;

namespace CalsaLin
{
    /// <summary>
    /// Common surface over the two SDK device classes, so PeldenorPressureSensor holds one Sensor
    /// reference whichever family was found.
    /// </summary>
    public interface IPeldenor
    {
        public string Model { get; }
        public string Units { get; }
        public string Range { get; }
        public string FirmwareVersion { get; }
        public string FirmwareName { get; }
        public int BoxcarFilter { get; set; }
        public int IirFilter { get; set; }
        public PeldenorRate SampleRate { get; set; }
        public bool IsStreaming { get; }
        public bool IsInitialized { get; }
        public int MovingAverageFilter { get; set; }
        public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;
        public void Initialize();
        public void Dispose();
        public void Close();
        public double ReadPressure();
        public float ReadPressureFullPrecision();
        public void StartStreaming();
        public void StopStreaming();
    }

    /// <summary>
    /// The wrappers cast this enum to and from UsbhSampleRate by underlying value, so members must
    /// stay in the SDK enum's order; Sps5 is 0 and Sps320 is 6.
    /// </summary>
    public enum PeldenorRate
    {
        Sps5,
        Sps10,
        Sps20,
        Sps40,
        Sps80,
        Sps160,
        Sps320,
        Sps640,
        Sps1000
    }

    [ConfigurableDevice(DeviceConnectType.SerialNumber)]
    public class PeldenorPressureSensor : PressureSensorBase, IPressureSensor
    {
        /// <summary>
        /// Serial numbers claimed by live instances, shared by all of them. The constructor adds an
        /// entry only when a device was found, and Dispose removes it.
        /// </summary>
        public static List<string> InstantiatedOmegas = new();
        private IPeldenor Sensor;
        /// <summary>
        /// Filled only when ConnectedOmegas is read; GetPressureSensorBySerialNumber searches these
        /// lists and finds nothing until that has happened at least once.
        /// </summary>
        private static List<PX409Usbh> PX409Devices = new();
        private static List<PX51Usbh> PX51Devices = new();
        /// <summary>
        /// Set to false by StopStreaming and read before switching devices so the old sensor's
        /// stream is stopped first.
        /// </summary>
        public bool IsStreaming;
        public string serialNumber;
        public override bool NeedsCalibration => false;

        public static string Status { get; set; }

        public override string Type { get; protected set; } = "Peldenor";
        public bool HaveSensor { get; set; }

        /// <summary>
        /// A null serial number throws. An unknown one throws nothing: Sensor stays null and
        /// SerialNumber, Model and Name are left unset.
        /// </summary>
        public PeldenorPressureSensor(string NewSerialNumber)
        {
            BrandName = "Peldenor";
            Nickname = BrandName;

            if (NewSerialNumber == null)
            {
                throw new Exception("Serial Number not Selected");
            }

            GetPressureSensorBySerialNumber(NewSerialNumber);
            if (Sensor != null)
            {
                SerialNumber = NewSerialNumber;
                InstantiatedOmegas.Add(SerialNumber);
                Model = Sensor.Model;
                Name = Model + "-" + Sensor.Range;
                GeneralServices.AuditLogger.Info("Connected " + Sensor.Model + " with serial number " + SerialNumber, "GENERAL");
                StartNewLog();
            }
        }

        /// <summary>
        /// Only Pressure is flagged as a particular instrument source; all three entries are active
        /// by default, in PSI, with no display name.
        /// </summary>
        public override Dictionary<string, (bool DefaultActive, Units.Type Units, string? DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new()
            {
                ["Pressure"] = (true, Units.Type.PSI, null, true),
                ["RawPressure"] = (true, Units.Type.PSI, null, false),
                ["Tare"] = (true, Units.Type.PSI, null, false)
            };
        }

        /// <summary>
        /// Only RawPressure is answered here; Pressure, Tare and any other key go to the base
        /// class.
        /// </summary>
        public override double GetLogMeasurement(string key)
        {
            return key switch
            {
                "RawPressure" => RawPressure,
                _ => base.GetLogMeasurement(key)
            };
        }

        public override string GetLogTitle()
        {
            return LogTitle();
        }

        internal string LogTitle()
        {
            return HALib.MakeValidFileName($"PeldenorPX409-SerialNumber-{SerialNumber}-{Nickname}");
        }

        public string NamePressure => $"{Nickname}      {Pressure} {Units}";

        /// <summary>
        /// Each get runs device detection again and replaces the static device lists. If a driver
        /// DLL is missing, the error is logged and that family's previous list is kept, so the
        /// result may still contain its older serial numbers.
        /// </summary>
        public static List<string> ConnectedOmegas
        {
            get
            {
                GeneralServices.AuditLogger.Info("Generating list of omegas", "GENERAL");
                var result = new List<string>();
                try
                {
                    PX409Devices = PX409Usbh.DetectDevices().ToList();
                }
                catch (DllNotFoundException ex)
                {
                    ErrorLogger.Critical("The Peldenor driver for PX409Usbh was not found!!", ex, "TEMPERATURE", true);
                }
                try
                {
                    PX51Devices = PX51Usbh.DetectDevices().ToList();
                }
                catch (DllNotFoundException ex)
                {
                    ErrorLogger.Critical("The Peldenor driver for PX51Usbh was not found!!", ex, "TEMPERATURE", true);
                }

                foreach (var sensor in PX409Devices)
                {
                    result.Add(sensor.SerialNumber);
                }

                foreach (var sensor in PX51Devices)
                {
                    result.Add(sensor.SerialNumber);
                }

                return result;
            }
        }

        /// <summary>
        /// ConnectedOmegas returns a new list on each get, so removing entries here leaves shared
        /// state untouched. List.Remove drops only the first match, so a serial number reported
        /// twice still appears once after removal.
        /// </summary>
        public static List<string> AvailableOmegas
        {
            get
            {
                var result = ConnectedOmegas;
                foreach (var om in InstantiatedOmegas)
                {
                    result.Remove(om);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns at once when sn matches the current serialNumber. Otherwise PX409 devices are
        /// searched before PX51 ones, and the first match is wrapped and initialized. If neither
        /// list matches, ConnectedOmegas is read to re-detect devices; if sn then appears, the
        /// search runs once more with retry set so it cannot recurse again.
        /// </summary>
        public void GetPressureSensorBySerialNumber(string sn, bool retry = false)
        {
            if (serialNumber == sn)
            {
                return;
            }
            // Stops any running stream on the current sensor before Sensor is replaced by a new
            // wrapper.
            if (HaveSensor)
            {
                if (IsStreaming)
                {
                    StopStreaming();
                }
            }

            foreach (var device in PX409Devices)
            {
                if (device.SerialNumber == sn)
                {
                    Sensor = new PX409Wrapper(device);
                    serialNumber = device.SerialNumber;
                    if (Sensor != null)
                    {
                        InitSensor();
                        return;
                    }
                }
            }

            foreach (var device in PX51Devices)
            {
                if (device.SerialNumber == sn)
                {
                    Sensor = new PX51Wrapper(device);
                    serialNumber = device.SerialNumber;
                    if (Sensor != null)
                    {
                        InitSensor();
                        return;
                    }
                }
            }

            if (ConnectedOmegas.Contains(sn) && !retry)
            {
                GetPressureSensorBySerialNumber(sn, true);
            }
        }

        /// <summary>
        /// An exception from Initialize is not rethrown; its text goes to the static Status. If the
        /// device still reports not initialized, a critical error is logged and HaveSensor stays
        /// false.
        /// </summary>
        private void InitSensor()
        {
            if (Sensor != null)
            {
                if (!Sensor.IsInitialized)
                {
                    try
                    {
                        Sensor.Initialize();
                    }
                    catch (Exception ex)
                    {
                        Status = string.Format("Exception: {0}", ex.ToString());
                    }

                    if (!Sensor.IsInitialized)
                    {
                        ErrorLogger.Critical($"{LogTitle()}: Could not initialize sensor", null, "TEMPERATURE", true);
                        return;
                    }
                }
                if (Sensor.IsInitialized)
                {
                    // Defaults applied on every successful init: 320 samples per second and a
                    // moving average over 32 samples.
                    Sensor.SampleRate = PeldenorRate.Sps320;
                    Sensor.MovingAverageFilter = 32;
                    HaveSensor = true;
                }
            }
        }

        public void StopStreaming()
        {
            Sensor.StopStreaming();
            IsStreaming = false;
        }

        public delegate void UpdatePressureCallback(double pressure);

        /// <summary>
        /// Target of the dispatcher invoke, so RawPressure is written on the dispatcher's thread.
        /// </summary>
        private void UpdatePressure(double pressure)
        {
            RawPressure = pressure;
        }

        /// <summary>
        /// Passes the reading through ConvertTokPa and then sets RawPressure through the
        /// dispatcher. With no UI dispatcher it waits 500 ms and invokes on the current thread's
        /// dispatcher instead. The alert check then runs on the thread pool, so it does not hold up
        /// the event thread.
        /// </summary>
        private void DealWithReadingskPa(double reading)
        {
            double ReadingInPSI = ConvertTokPa(reading);
            if (_uidispatcher != null)
            {
                _uidispatcher.Invoke(new UpdatePressureCallback(UpdatePressure), ReadingInPSI);
            }
            else
            {
                GeneralServices.AuditLogger.Info("No Ui dispatcher? Sleep 0.500s", "GENERAL");
                Thread.Sleep(500);
                Dispatcher.CurrentDispatcher.Invoke(new UpdatePressureCallback(UpdatePressure), ReadingInPSI);
            }
            Task.Run(() => { CheckAlerts(); });
        }

        /// <summary>
        /// Synchronous single read from the device, with no streaming needed. It throws if Sensor
        /// is null.
        /// </summary>
        public double GetPressureInPSIG()
        {
            return Sensor.ReadPressure();
        }

        public double GetPressureInBar()
        {
            return ConvertToBar(GetPressureInPSIG());
        }
        public double GetPressureInkPa()
        {
            return ConvertTokPa(GetPressureInPSIG());
        }
        public double GetPressureInMPa()
        {
            return ConvertToMPa(GetPressureInPSIG());
        }

        /// <summary>
        /// For example, 14.5038 psi gives 1 bar.
        /// </summary>
        public static double ConvertToBar(double PSIG)
        {
            return PSIG / 14.5038;
        }
        /// <summary>
        /// For example, 145.038 psi gives 1 MPa.
        /// </summary>
        public static double ConvertToMPa(double PSIG)
        {
            return PSIG / 145.038;
        }
        /// <summary>
        /// For example, 14.5038 psi divided by 0.145038 gives 100 kPa.
        /// </summary>
        public static double ConvertTokPa(double PSIG)
        {
            return PSIG / 0.145038;
        }

        /// <summary>
        /// Subscribes to the adapter's event and takes only the last value of each batch. An empty
        /// batch yields 0 through LastOrDefault. The device stream is then started through a
        /// synchronous Invoke on the calling thread's dispatcher.
        /// </summary>
        public void StartStreaming()
        {
            if (Sensor == null)
            {
                GeneralServices.ErrorLogger.Error("Sensor not found!!", null, "TEMPERATURE", true);
                return;
            }
            Sensor.ReadingsReceived += (s, e) => DealWithReadingskPa(e.Readings.LastOrDefault());
            GeneralServices.AuditLogger.Info("Dispatching the Peldenor", "GENERAL");
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Normal, new Action(ActualStart));
        }

        private void ActualStart()
        {
            GeneralServices.AuditLogger.Debug($"{GetLogTitle()}: Starting Actual Start", "GENERAL");
            Sensor.StartStreaming();
        }

        public override void SetType(string type)
        {
            base.SetType(type);
            InitNickname();
        }

        internal void InitNickname()
        {
            // Sensor may be null here, which leaves an empty pair of parentheses in the nickname.
            var range = Sensor?.Range;
            Nickname = $"{Type} SN:{serialNumber} ({range})";
        }

        #region Dispose
        /// <summary>
        /// Makes every Dispose call after the first a no-op, so the device is not closed twice.
        /// </summary>
        private bool disposed;
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Sensor.StopStreaming();
                    Sensor.Close();
                    InstantiatedOmegas.Remove(serialNumber);
                    // Tells bindings on the static AvailableOmegas property that the serial number
                    // just released can be listed again.
                    NotifiableBase.NotifyStaticPropertyChanged("AvailableOmegas");
                    base.Dispose(true);
                }
                disposed = true;
            }
        }
        #endregion Dispose
    }

    /// <summary>
    /// Adapts the PX409 SDK object to IPeldenor so PeldenorPressureSensor can treat both device families
    /// the same way.
    /// </summary>
    class PX409Wrapper : IPeldenor
    {
        /// <summary>
        /// SDK object that every member forwards to; only Model is fixed by the wrapper.
        /// </summary>
        private readonly PX409Usbh Sensor;

        public PX409Wrapper(PX409Usbh sensor)
        {
            Sensor = sensor;
            // Re-raises each SDK reading event as this wrapper's event, keeping the original
            // sender, so subscribers never touch the SDK type.
            Sensor.ReadingsReceived += (s, e) => ReadingsReceived?.Invoke(s, e);
        }

        public string Model => "PX409Usbh";

        public string Units => Sensor.Units;

        public string Range => Sensor.Range;

        public string FirmwareVersion => Sensor.FirmwareVersion;

        public string FirmwareName => Sensor.FirmwareName;

        public int BoxcarFilter
        {
            get => Sensor.BoxcarFilter;
            set => Sensor.BoxcarFilter = value;
        }

        public int IirFilter
        {
            get => Sensor.IirFilter;
            set => Sensor.IirFilter = value;
        }

        public PeldenorRate SampleRate
        {
            get => (PeldenorRate)Sensor.SampleRate;
            // Works only while PeldenorRate and UsbhSampleRate share numeric values member for
            // member.
            set => Sensor.SampleRate = (UsbhSampleRate)value;
        }

        public bool IsStreaming => Sensor.IsStreaming;

        public bool IsInitialized => Sensor.IsInitialized;

        public int MovingAverageFilter
        {
            get => Sensor.MovingAverageFilter;
            set => Sensor.MovingAverageFilter = value;
        }

        public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

        public void Initialize()
        {
            Sensor.Initialize();
        }
        public void Dispose()
        {
            Sensor.Dispose();
        }
        public void Close()
        {
            Sensor.Close();
        }

        public double ReadPressure()
        {
            return Sensor.ReadPressure();
        }

        public float ReadPressureFullPrecision()
        {
            return Sensor.ReadPressureFullPrecision();
        }

        public void StartStreaming()
        {
            Sensor.StartStreaming();
        }

        public void StopStreaming()
        {
            Sensor.StopStreaming();
        }

    }

    /// <summary>
    /// Adapts the PX51 SDK object to IPeldenor, mirroring PX409Wrapper.
    /// </summary>
    class PX51Wrapper : IPeldenor
    {
        /// <summary>
        /// SDK object that every member forwards to, as in PX409Wrapper.
        /// </summary>
        private readonly PX51Usbh Sensor;

        public PX51Wrapper(PX51Usbh sensor)
        {
            Sensor = sensor;
            // Forwards SDK reading events with the original sender, as in PX409Wrapper.
            Sensor.ReadingsReceived += (s, e) => ReadingsReceived?.Invoke(s, e);
        }

        public string Model => "PX51Usbh";

        public string Units => Sensor.Units;

        public string Range => Sensor.Range;

        public string FirmwareVersion => Sensor.FirmwareVersion;

        public string FirmwareName => Sensor.FirmwareName;

        public int BoxcarFilter
        {
            get => Sensor.BoxcarFilter;
            set => Sensor.BoxcarFilter = value;
        }

        public int IirFilter
        {
            get => Sensor.IirFilter;
            set => Sensor.IirFilter = value;
        }

        public PeldenorRate SampleRate
        {
            get => (PeldenorRate)Sensor.SampleRate;
            // Same value cast as the PX409 adapter, so it depends on the same enum ordering.
            set => Sensor.SampleRate = (UsbhSampleRate)value;
        }

        public bool IsStreaming => Sensor.IsStreaming;

        public bool IsInitialized => Sensor.IsInitialized;

        public int MovingAverageFilter
        {
            get => Sensor.MovingAverageFilter;
            set => Sensor.MovingAverageFilter = value;
        }

        public event EventHandler<ReadingsReceivedEventArgs> ReadingsReceived;

        public void Initialize()
        {
            Sensor.Initialize();
        }
        public void Dispose()
        {
            Sensor.Dispose();
        }
        public void Close()
        {
            Sensor.Close();
        }

        public double ReadPressure()
        {
            return Sensor.ReadPressure();
        }

        public float ReadPressureFullPrecision()
        {
            return Sensor.ReadPressureFullPrecision();
        }

        public void StartStreaming()
        {
            Sensor.StartStreaming();
        }

        public void StopStreaming()
        {
            Sensor.StopStreaming();
        }

    }

}
