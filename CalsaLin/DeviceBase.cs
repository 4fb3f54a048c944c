using GeneralServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalsaLin
{
    //i.e. *Pump
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class DeviceBase : NotifiableBase, IDeviceBase, IAlertedObject
    {
        /// <summary>
        /// The class uses MemberSerialization.OptIn, so only members marked [JsonProperty] go to
        /// JSON. Profiler, GridPosition, ComTimeMax/Min, DeviceFailure and the connection flags are
        /// never written.
        /// </summary>
        public DeviceProfiler Profiler { get; set; } = new DeviceProfiler();

        public const string DEFAULT_DEVICE_NICKNAME = "New Device";

        // Device brand names
        public const string ISCO_BRAND = "ISCO";
        public const string CETONI_BRAND = "Cetoni";
        public const string HARVARD_BRAND = "Harvard";
        public const string CHEMYX_BRAND = "Chemyx";
        public const string JULABO_BRAND = "Julabo";
        public const string KEYTO_BRAND = "Keyto";
        #region Abstract Members

        /// <summary>
        /// This is the main type describing DEVICE AND SUBDEVICE TYPES which could be:
        /// Device Types - Pump, Pressure, Valve, Bubble, Camera, TempController, Programmable, Heater
        /// Pump SubTypes - SyringePump, FlowControl (cetonis)
        /// Heater SubTypes - StirPlate, (Julabo) HeaterCirculator
        /// Camera SubType -BRUKER_CP10 (beta)
        /// </summary>
        [JsonProperty]
        public abstract HardwareDeviceType HardwareDeviceType { get; }
        public abstract string Type { get; protected set; }

        #endregion

        /// <summary>
        /// Created with capacity 30. CalculateComStats averages whatever this queue holds, while
        /// ComTimeMax/Min cover every sample since construction.
        /// </summary>
        public virtual FixedSizeConcurrentQueue<double> LastComTimes { get; } = new FixedSizeConcurrentQueue<double>(30);
        /// <summary>
        /// Starts at the extreme opposite value, so the first sample always replaces it. Until a
        /// sample arrives it reads as double.MinValue.
        /// </summary>
        public double ComTimeMax { get; set; } = double.MinValue;
        /// <summary>
        /// Same idea as ComTimeMax: double.MaxValue until the first sample.
        /// </summary>
        public double ComTimeMin { get; set; } = double.MaxValue;
        /// <summary>
        /// This is the display units for a given Device Type (Pump, Valve, Pressure)/Subtype (FlowControl, SyringePump, ...)
        /// </summary>
        /// 
        [JsonProperty]
        public abstract string DisplayUnits { get; }

        private string nickname = DEFAULT_DEVICE_NICKNAME;
        private string serialNumber = string.Empty;
        private string name = string.Empty;
        private string subDeviceIdentifier = string.Empty;
        private int _gridPosition=-1;
        private string assetNumber = string.Empty;
        private string model = string.Empty;
        private string brandName = string.Empty;
        private string deviceType = string.Empty;

        #region Constructor
        public DeviceBase()
        {
            // Calls the abstract HardwareDeviceType from the base constructor, before the derived
            // constructor body runs. Overrides must not depend on fields that the derived
            // constructor sets.
            DeviceType = EnumHelper.Description(HardwareDeviceType);
            units.PropertyChanged += UnitsChanged;
        }
        #endregion

        [JsonProperty]
        [ConfigurableProperty]
        public string DeviceEnumType { get; set; }

        [JsonProperty]
        [ConfigurableProperty]
        public string? Nickname { get => nickname; set => SetAndNotify(ref nickname, value); }

        /// <summary>
        /// updates the value without firing the Nickname changed notification. Used on DeviceManager.Edit Device to prevent it from updating until you actually hit SAVE!  Does not change the DeviceEditViewModel object or raise INotify Events.
        /// </summary>
        /// <param name="value"></param>
        public void QuietSetNickname(string value)
        {
            // Writes the backing field directly, so no PropertyChanged fires. Bound views keep
            // showing the old nickname until a notifying set happens.
            this.nickname = value;
        }

        /// <summary>
        /// Unique Live ID of this Device from the DB.  Can only be used when a device is persisted by the database and used in the current database collection until recalled again.  Used as a quick result for DeviceKey
        /// 
        /// </summary>
        [JsonProperty]
        [ConfigurableProperty]
        public int? DeviceId { get => deviceId; set => SetAndNotify(ref deviceId, value); }

        [JsonProperty]
        [ConfigurableProperty]
        public int BrandId { get => brandId; set => SetAndNotify(ref brandId, value); }

        [JsonProperty]
        [ConfigurableProperty]
        public string? SerialNumber { get => serialNumber; set => SetAndNotify(ref serialNumber, value); }

        [JsonProperty]
        [ConfigurableProperty]
        public string Name { get => name; set => SetAndNotify(ref name, value); }

        /// <summary>
        /// Used by complex hardware devices like Keyto that have many parts derived from a main device. This is the index into that array of devices.
        /// </summary>
        [JsonProperty]
        [ConfigurableProperty]
        public string SubDeviceIdentifier { get => subDeviceIdentifier; set => SetAndNotify(ref subDeviceIdentifier, value); }

        [ConfigurableProperty]
        public int GridPosition { get => _gridPosition; set => SetAndNotify(ref _gridPosition, value); }


        /// <summary>
        /// Used by complex hardware devices like Keyto that have many parts derived from a main device. This is the index into that array of devices.
        /// </summary>
        public uint DeviceNumber { get; set; }

        [JsonProperty]
        public int DeviceTypeId { get => deviceTypeId; set => SetAndNotify(ref deviceTypeId, value); }

        [JsonProperty]
        public int? ControllerId { get => controllerId; set => SetAndNotify(ref controllerId, value); }

        [JsonProperty]
        public int? BenchId { get => benchId; set => SetAndNotify(ref benchId, value); }

        public string AssetNumber { get => assetNumber; set => SetAndNotify(ref assetNumber, value); }

        public string Model { get => model; set => SetAndNotify(ref model, value); }

        public bool IsSmart { get => isSmart; set => SetAndNotify(ref isSmart, value); }
        public bool IsController { get => isController; set => SetAndNotify(ref isController, value); }

        /// <summary>
        /// Ideally this would come from a DB lookup. If the SQL database device brand list is out of sync with the actual device. ex Device = 4 but BrandName = 3, then the org would get the wrong value.
        /// This way I can ensure the Database and other services are set correctly so that when you pull a database value the device brand name is accurate
        /// </summary>
        [JsonProperty]
        public string BrandName { get => brandName; set => SetAndNotify(ref brandName, value); }
        [JsonProperty]
        public string DeviceType { get => deviceType; set => SetAndNotify(ref deviceType, value); }


        /// <summary>
        /// True if the device stopped communicating during runtime. If true then the device is <seealso cref="IsSuccessfullyConnected"/> FALSE.
        /// Initially set false even for false devices so that any UI update can reflect a device that hasn't had its communication status confirmed yet
        /// </summary>
        public bool DeviceFailure { get => deviceFailure; set => SetAndNotify(ref deviceFailure, value); }
        private bool deviceFailure;

        /// <summary>
        /// Used to know if the device successfully communicated during its initialization process. Also confirms successful polling
        /// </summary>
        public bool IsSuccessfullyConnected { get; set; } = false;

        /// <summary>
        /// Settable property in the XML file or from the User as when to update values.  Does not determine whether
        /// data gets logged in the LogSetting. Specifies a desired number of log entries. Must be an integer above 0
        /// </summary>
        virtual public int DataLogDesiredPointCount
        {
            get
            {
                return _dataLogDesiredPointCount;
            }
            set
            {
                SetAndNotify(ref this._dataLogDesiredPointCount, value);
            }
        }

        /// <summary>
        /// Default of 1000 requested log points. It is read and written through
        /// DataLogDesiredPointCount.
        /// </summary>
        internal int _dataLogDesiredPointCount = 1000;

        /// <summary>
        /// Units in which the data is currently displayed. The actual value data is stored in base units (SI units). For example mm and s rather than nl and min
        /// </summary>
        public Units Units
        {
            // Subscribes UnitsChanged for Units assigned through this setter. The initial
            // Units from the field initializer is subscribed in the constructor. Assigning null stores
            // null and then throws on the subscription.
            get => units; set
            {
                this.units = value;
                units.PropertyChanged += UnitsChanged;
            }
        }

        protected virtual void UnitsChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        #region Logging

        public event EventHandler TriggerNewLog;

        private ICommand _newLog;
        public ICommand NewLog
        {
            get
            {
                if (_newLog == null)
                {
                    // Created lazily once per instance and reused after that. CanStartNewLog
                    // always returns true, so this command is always executable.
                    _newLog = new RelayCommand(param => StartNewLog(),
                                               param => CanStartNewLog(), nameof(NewLog));
                }
                return _newLog;
            }
        }

        public void StartNewLog()
        {
            TriggerNewLog?.Invoke(this, EventArgs.Empty);
        }

        private ICommand _clearGraph;
        [Loggable(Message = nameof(DeviceBase) + " : Clear Device graph", Severity = LoggingSeverity.Medium)]
        public ICommand ClearGraphCommand
        {
            get
            {
                if (_clearGraph == null)
                {
                    _clearGraph = new RelayCommand(param => ClearHistoricValues(),
                                                   nameof(ClearGraphCommand));
                }
                return _clearGraph;
            }
        }

        public virtual void ClearHistoricValues()
        {
        }

        private static bool CanStartNewLog()
        {
            return true;
        }
        public virtual List<string> GetLogPropertiesList()
        {
            List<string> list = new List<string>();
            var detailedPropertiesList = GetDetailedPropertiesList();
            foreach (var dictionaryItem in detailedPropertiesList)
            {
                // Example: key "Pressure" with DisplayName "Inlet" gives "Pressure.Inlet"; a null
                // DisplayName gives "Pressure". Only null is tested, so an empty DisplayName gives
                // "Pressure.".
                list.Add(dictionaryItem.Key + (dictionaryItem.Value.DisplayName == null ? "" : ".") + dictionaryItem.Value.DisplayName);
            }

            return list;
        }
        /// <summary>
        /// The base returns an empty map, so devices that don't override it log nothing.
        /// </summary>
        public virtual Dictionary<string, (bool DefaultActive, Units.Type Units, string ?DisplayName, bool ParticularInstrumentSource)> GetDetailedPropertiesList()
        {
            return new();
        }

        /// <summary>
        /// Get is_max value for given controllable setting eg pressure or flow 
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        /// 
        public virtual double GetLogMeasurement(string key)
        {
            // NaN means "no measurement"; GetLogMeasurements drops NaN values.
            return double.NaN;
        }

        public Dictionary<string, (double Value, Units.Type Units)> GetLogMeasurements()
        {
            Dictionary<string, (double Value, Units.Type Units)> retVal = new();

            var detailedPropertiesList = GetDetailedPropertiesList();
            foreach (var dictionaryItem in detailedPropertiesList)
            {
                var key = dictionaryItem.Key;
                // Only entries marked DefaultActive are sampled. The keys come from a dictionary,
                // so Add cannot hit a duplicate.
                if (dictionaryItem.Value.DefaultActive)
                {
                    double measurementValue = GetLogMeasurement(key);
                    if (!double.IsNaN(measurementValue))
                    {

                        retVal.Add(key, (measurementValue, dictionaryItem.Value.Units));

                    }
                }
            }

            return retVal;
        }



        /// <summary>
        /// only needed for pressure based devices.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="value"></param>
        public virtual void AddLog(string property, double value)
        {
        }

        /// <summary>
        /// STUB METHOD
        /// Performs all necessary steps to unique configure propertyNames in each Device Type
        /// </summary>
        /// <param name="propertyValues">device configuration values</param>
        public virtual void ConfigureProperties(Dictionary<string, string> propertyValues)
        {
            // A null map is ignored rather than throwing.
            if (propertyValues == null)
                return;
            foreach (KeyValuePair<string, string> configurableProperty in propertyValues)
            {
            }
        }

        public virtual string ?GetSaveableValue(string propertyName)
        {


            return null;
        }

        public virtual Units.Type GetPropertyUnits(string propertyName)
        {
            return Units.Type.None;
        }

        #endregion
        [JsonProperty]
        public double ComTimeAverage { get; set; } = 0;
        public double ComTimeStdDev { get; set; } = 0;

        /// <summary>
        /// Adds a stopwatch time to the collection of device polling events and checks whether
        /// the value is an overall (polled) average maximum or minimum
        /// </summary>
        public virtual void UpdateLastComTime(double difTime)
        {
            LastComTimes.Enqueue(difTime);

            // Max and Min cover every sample since construction and are never reset here.
            if (difTime > ComTimeMax) { ComTimeMax = difTime; }
            if (difTime < ComTimeMin) { ComTimeMin = difTime; }
        }   

        /// <summary>
        /// Calculates and returns the Average (Mean) and its standard deviation of the last polling cycle for this device and saves it to the Device (Complex) Properties
        /// </summary>
        /// <returns>The average and standard deviation of the DevicePolls: AveTime and StdDevTime</returns>
        public virtual async Task CalculateComStats()
        {
            // With fewer than 3 samples the previous average and standard deviation are kept, and
            // they start at 0.
            if (this.LastComTimes.Count < 3)
            {
                return;
            }
            // Runs on the thread pool. Both properties are plain auto-properties, so no change
            // notification fires when they update.
            await Task.Run(() =>
            {
                ComTimeAverage = LastComTimes.Average();
                ComTimeStdDev = LastComTimes.StdDev();
            });
        }

        public virtual void PopulateUSBInfo()
        {
        }  //Cetoni, ISCO and Bioassist pumps, sort of a init/pre-construct step

        public event RaisedAlertEventHandler AlertRaised;
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Unsubscribes from the Units, and the disposed flag makes
                    // repeated calls no-ops. The base dispose runs only when disposing is true.
                    units.PropertyChanged -= this.UnitsChanged;

                    if (this.DeviceAlerts != null)
                    {
                        DeviceAlerts.CollectionChanged -= this.DeviceAlerts_CollectionChanged;
                    }
                    // The Units are the ones HardwareAbstraction shares with every registered
                    // device, so they are left to it.
                    base.Dispose(true);
                }
                disposed = true;
            }
        }


        ObservableCollection<ISystemAlert> _deviceAlerts;
        public ObservableCollection<ISystemAlert> DeviceAlerts
        {
            get { return _deviceAlerts; }
            set { SetAndNotify(ref _deviceAlerts, value); OnPropertyChanged(nameof(HasAlerts)); }
        }

        [JsonProperty]
        public bool HasAlerts => DeviceAlerts?.Any() ?? false;

        public virtual ObservableCollection<AlertedProperty> AlertableProperties => new ObservableCollection<AlertedProperty>();
        public virtual void CheckAlerts()
        {
            if (DeviceAlerts == null || !DeviceAlerts.Any())
            {
                return;
            }
            // Only ISystemAlert<double> alerts are evaluated; alerts of any other type are
            // skipped.
            var doubleAlerts = DeviceAlerts.OfType<ISystemAlert<double>>();
            foreach (var item in doubleAlerts)
            {
                // Reads the compared property by reflection. A property that is not a double gives
                // null, and null or NaN values never raise an alert.
                var value = item.CompareProperty.Property.GetValue(this) as double?;
                if (value != null && !double.IsNaN(value.Value) && item.AlertCondition(value.Value))
                {
                    this.OnAlertRaised(new RaisedAlertEventArgs(item));
                }
            }
        }

        public void AddAlert(ISystemAlert alarm)
        {
            // The collection and its CollectionChanged handler are created on the first add. A
            // collection assigned through the setter gets no handler.
            if (DeviceAlerts == null)
            {
                DeviceAlerts = new ObservableCollection<ISystemAlert>();
                DeviceAlerts.CollectionChanged += DeviceAlerts_CollectionChanged;
            }
            DeviceAlerts.Add(alarm);
        }

        private void DeviceAlerts_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasAlerts));
        }

        public bool RemoveAlert(ISystemAlert alarm)
        {
           // Returns false when no alert has ever been added.
           return DeviceAlerts?.Remove(alarm) ?? false;
        }

        public void ClearAlerts()
        {
            DeviceAlerts?.Clear();
        }

        public virtual void SetType(string type)
        {
            Type = type;
            // Keeps Type and DeviceEnumType holding the same string.
            DeviceEnumType = type;
        }

        protected virtual void OnAlertRaised(RaisedAlertEventArgs e)
        {
            AlertRaised?.Invoke(this, e);
        }

        public virtual string GetLogTitle()
        {
            // Example: BrandName "ISCO", SerialNumber "123", Nickname "Pump A" gives
            // "ISCO-SN123-Pump A". With an empty serial the result is "ISCO-Pump A".
            return string.Format("{0}{1}-{2}", BrandName, String.IsNullOrEmpty(SerialNumber) ? null : string.Format("-SN{0}", SerialNumber), Nickname);
        }

        /// <summary>
        /// Static, so one dispatcher is shared by every device.
        /// </summary>
        protected static Dispatcher _uidispatcher = null;
        private int? deviceId;
        private int brandId;
        private int deviceTypeId;
        private int? controllerId;
        private int? benchId;
        private bool isSmart;
        private Units units = new Units();

        private bool disposed;

        private bool isController;

        public void SetUidispatcher(Dispatcher UIDispatcher)
        {
            // The first non-null dispatcher wins and later calls are ignored. A null argument
            // leaves the slot open for the next call.
            if (_uidispatcher == null)
                _uidispatcher = UIDispatcher;
        }

        public virtual void SetFromConfig(JArray configProperties)
        {
            foreach (JObject propertyPair in configProperties)
            {
                // Reads only the first property of each object. First() throws on an object with
                // no properties.
                var propertyName = propertyPair.Properties().First().Name;
                var propertyValue = propertyPair.GetValue(propertyName);
            }
        }

        public virtual bool AreEventHandlersAttached(Delegate prospectDelegate = null)
        {
            return false;
        }

    }

    public record QueuedComRequest(bool IsRead, int delay, Action action);
}
