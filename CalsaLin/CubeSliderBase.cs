using GeneralServices;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace CalsaLin
{
    /// <summary>
    /// Base for filter-cube sliders. It tracks available and configured cubes and derives the cube
    /// type from each tuple's Item2 description string.
    /// </summary>
    public abstract class CubeSliderBase : MicroscopeComponentBase
    {
        private int _minSliderValue;
        private int _maxSliderValue;
        private int _currentCubePosition;
        ObservableCollection<Tuple<int, string, double>> _availableCubeList;
        ObservableCollection<Tuple<int, string, double>> _configuredCubeList;
        Tuple<int, string, double> _selectedCube;
        private CubeType _currentCubeType;
        private CubeType _selectedCubeType;

        private ICommand _moveFilterCubeCommand;

        [Loggable(Message = "CubeSliderBase : Command filter cube position", Severity = LoggingSeverity.Low)]
        public ICommand MoveFilterCubeCommand => _moveFilterCubeCommand ?? (_moveFilterCubeCommand = new RelayCommand(param => this.MoveFilterCube(param), "MoveFilterCubeCommand"));

        private ICommand _configureFilterCubeCommand;

        [Loggable(Message = "CubeSliderBase : Command Filter Cube configuration change", Severity = LoggingSeverity.Low)]
        public ICommand ConfigureFilterCubeCommand => _configureFilterCubeCommand ?? (_configureFilterCubeCommand = new RelayCommand(param => this.ConfigureFilterCube(), (_) => SelectedCube != null, "ConfigureFilterCubeCommand"));

        public CubeSliderBase(IMicroscope microscope) : base(microscope)
        {
            DeviceType = "Cube Slider";
            // Both lists start empty rather than null.
            AvailableCubeList = new ObservableCollection<Tuple<int, string, double>>();
            ConfiguredCubeList = new ObservableCollection<Tuple<int, string, double>>();
        }

        /// <summary>
        /// Moves the filter cube to the selected position if available
        /// </summary>
        /// <returns>Returns true if successful, otherwise return false</returns>
        public abstract bool MoveFilterCube(object pos);

        /// <summary>
        /// Add or remove filter cubes
        /// </summary>
        /// <returns></returns>
        public abstract void ConfigureFilterCube();

        /// <summary>
        /// Gets or sets the minimum possible slider value for the camera filter.
        /// </summary>
        /// <value>
        /// Minimum possible slider value for the camera filter.
        /// </value>
        public int MinSliderValue { get => _minSliderValue; protected set => SetAndNotify(ref _minSliderValue, value); }

        /// <summary>
        /// Gets or sets the maximum possible slider value for the camera filter.
        /// </summary>
        /// <value>
        /// Maximum possible slider value for the camera filter.
        /// </value>
        public int MaxSliderValue { get => _maxSliderValue; protected set => SetAndNotify(ref _maxSliderValue, value); }

        /// <summary>
        /// Gets or sets the selected filter position.
        /// </summary>
        public int CurrentCubePosition { get => _currentCubePosition; set => SetAndNotify(ref _currentCubePosition, value); }

        public ObservableCollection<Tuple<int, string, double>> AvailableCubeList { get => _availableCubeList; set => SetAndNotify(ref _availableCubeList, value); }

        public ObservableCollection<Tuple<int, string, double>> ConfiguredCubeList { get => _configuredCubeList; set => SetAndNotify(ref _configuredCubeList, value); }

        public Tuple<int, string, double> SelectedCube
        {
            get => _selectedCube;
            set
            {
                // The field must be stored before the next line, because it reads SelectedCube
                // back.
                SetAndNotify(ref _selectedCube, value);
                try
                {
                    // A null cube or empty description maps to CubeType.Empty. A description that
                    // does not parse also ends as Empty through the catch.
                    SelectedCubeType = string.IsNullOrEmpty(SelectedCube?.Item2) ? CubeType.Empty : EnumHelper.FromDescription<CubeType>(SelectedCube.Item2);
                }
                catch { SelectedCubeType = CubeType.Empty; }
            }
        }
        public CubeType CurrentCubeType { get => _currentCubeType; set => SetAndNotify(ref _currentCubeType, value); }

        public string CurrentCubeTypeString => EnumHelper.Description(CurrentCubeType);

        public CubeType SelectedCubeType { get => _selectedCubeType; set => SetAndNotify(ref _selectedCubeType, value); }

        /// <summary>
        /// CurrentCubePosition is used as a list index here, not matched against Item1. A null list
        /// or an out-of-range position gives null.
        /// </summary>
        public string CubeStringType => AvailableCubeList?.ElementAtOrDefault(CurrentCubePosition)?.Item2;

    }
}
