/*
 * Holds an autostage setup: the camera and microscope device ids, an optional chip design id,
 * creation and last-used times, the creating user's id, and an ordered collection of steps. Each
 * step carries a key, a display text and a pair of numbers for each of XY location, cube light and
 * Z objective. Every property setter goes through SetAndNotify so bound views can follow changes.
 * A step's last image and selection flag are skipped by both the Newtonsoft and System.Text.Json
 * serializers, so only its keys, texts and pairs take part in JSON.
 */
using GeneralServices;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace CalsaLin
{
    public class AutostageSetup : NotifiableBase
    {
        private string _name;
        private DateTimeOffset _dateTimeCreated;
        private DateTimeOffset _lastUsedDate;
        private long _createdByUserId;
        private int _cameraDeviceId;
        private int _microscopeDeviceId;
        private int? _chipDesignId;
        private bool _isSelected;
        private ObservableCollection<AutoStagingStep> _autostageSteps;

        public string Name { get => _name; set => SetAndNotify(ref _name, value); }
        public DateTimeOffset DateTimeCreated { get => _dateTimeCreated; set => SetAndNotify(ref _dateTimeCreated, value); }
        public DateTimeOffset LastUsedDate { get => _lastUsedDate; set => SetAndNotify(ref _lastUsedDate, value); }
        public long CreatedByUserId { get => _createdByUserId; set => SetAndNotify(ref _createdByUserId, value); }
        public int CameraDeviceId { get => _cameraDeviceId; set => SetAndNotify(ref _cameraDeviceId, value); }
        public int MicroscopeDeviceId { get => _microscopeDeviceId; set => SetAndNotify(ref _microscopeDeviceId, value); }
        public int? ChipDesignId { get => _chipDesignId; set => SetAndNotify(ref _chipDesignId, value); }
        public bool IsSelected { get => _isSelected; set => SetAndNotify(ref _isSelected, value); }
        public ObservableCollection<AutoStagingStep> AutostageSteps { get => _autostageSteps; set => SetAndNotify(ref _autostageSteps, value); }
        /// <summary>
        /// This counter is shared by every instance and read only by the constructor, which uses
        /// the current value and then increments it. The first setup built in a process is named
        /// "New Autostage Setup 1" and the next "New Autostage Setup 2". Being static, it starts
        /// again at 1 in each new process.
        /// </summary>
        private static int nameCounter = 1;

        public AutostageSetup()
        {
            // The fields are set directly here, so construction raises no change notification. A
            // Name assigned later replaces the generated one, but the counter stays advanced.
            _name = $"New Autostage Setup {nameCounter++}";
            _autostageSteps = new ObservableCollection<AutoStagingStep>();
        }
    }

    /// <summary>
    /// Represents the data and presentation for an auto staging step. Text is the display used to present these tuples
    /// </summary>
    public class AutoStagingStep : NotifiableBase
    {
        private string _xyLocationKey;
        private string _xyLocationText;
        /// <summary>
        /// Tuple items are read-only, so changing either number means assigning a new pair, and
        /// that assignment is what raises the notification.
        /// </summary>
        private Tuple<double, double> _xyLocationValue;
        private string _cubeLightKey;
        private string _cubeLightText;
        private Tuple<double, double> _cubeLightValue;
        private string _zObjectiveKey;
        private string _zObjectiveText;
        private Tuple<double, double> _zObjectiveValue;
        private ImageSource _lastImage;
        private bool _isSelected;

        public string XYLocationKey { get => _xyLocationKey; set => SetAndNotify(ref _xyLocationKey, value); }
        public string XYLocationText { get => _xyLocationText; set => SetAndNotify(ref _xyLocationText, value); }
        public Tuple<double, double> XyLocationValue { get => _xyLocationValue; set => SetAndNotify(ref _xyLocationValue, value); }

        public string CubeLightKey { get => _cubeLightKey; set => SetAndNotify(ref _cubeLightKey, value); }
        public string CubeLightText { get => _cubeLightText; set => SetAndNotify(ref _cubeLightText, value); }
        public Tuple<double, double> CubeLightValue { get => _cubeLightValue; set => SetAndNotify(ref _cubeLightValue, value); }
        
        public string ZObjectiveKey { get => _zObjectiveKey; set => SetAndNotify(ref _zObjectiveKey, value); }
        public string ZObjectiveText { get => _zObjectiveText; set => SetAndNotify(ref _zObjectiveText, value); }
        public Tuple<double, double> ZObjectiveValue { get => _zObjectiveValue; set => SetAndNotify(ref _zObjectiveValue, value); }
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ImageSource LastImage { get => _lastImage; set => SetAndNotify(ref _lastImage, value); }
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSelected { get => _isSelected; set => SetAndNotify(ref _isSelected, value); }
    }
}
