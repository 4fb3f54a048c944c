using GeneralServices;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using static GeneralServices.EnumHelper;

namespace CalsaLin;
/// <summary>
/// Objective turret component. It tracks the current and selected objective and the turret index
/// range, and exposes move and configure commands.
/// </summary>
public abstract class ObjectiveTurretBase : MicroscopeComponentBase
{
    #region Fields
    private int _minTurretValue = 0;
    private int _maxTurretValue = 0; 
    private int _currentObjectivePosition = 0;
    /// <summary>
    /// Each entry is (position, objective description, value). Item2 must match an ObjectiveType
    /// description to resolve to a type.
    /// </summary>
    private ObservableCollection<Tuple<int, string, double>> _availableObjectiveList = null;
    private ObservableCollection<Tuple<int, string, double>> _configuredObjectiveList = null;
    private Tuple<int, string, double> _selectedAvailableTurret = null;
    private ObjectiveType _currentObjectiveType = ObjectiveType.Empty;
    private ObjectiveType _selectedObjectiveType = ObjectiveType.Empty;
    #endregion

    #region Constructor
    public ObjectiveTurretBase(IMicroscope microscope) : base(microscope)
    {
        DeviceType = "Objective Turret";
    }
    #endregion

    #region Public Properties
    /// <summary>
    /// Minimum Index value of the objective turret.
    /// </summary>
    public int MinTurretValue
    {
        get => _minTurretValue;
        protected set => SetAndNotify(ref _minTurretValue, value);
    }
    /// <summary>
    /// Maximum Index value of the objective turret
    /// </summary>
    public int MaxTurretValue
    {
        get => _maxTurretValue;
        protected set => SetAndNotify(ref _maxTurretValue, value);
    }
    /// <summary>
    /// Current position of the objective slider.
    /// </summary>
    public int CurrentObjectivePosition
    {
        get => _currentObjectivePosition;
        set => SetAndNotify(ref _currentObjectivePosition, value);
    }
    /// <summary>
    /// List of objectives currently mounted on the turret
    /// </summary>
    public ObservableCollection<Tuple<int, string, double>> AvailableObjectiveList
    {
        get => _availableObjectiveList;
        set => SetAndNotify(ref _availableObjectiveList, value);
    }
    /// <summary>
    /// List of objectives configured in the program.
    /// </summary>
    public ObservableCollection<Tuple<int, string, double>> ConfiguredObjectiveList
    {
        get => _configuredObjectiveList;
        set => SetAndNotify(ref _configuredObjectiveList, value);
    }
    /// <summary>
    /// When trying to change objective, this is the objective for the currently selected position.
    /// </summary>
    public Tuple<int, string, double> SelectedAvailableTurret
    {
        get => _selectedAvailableTurret;
        set
        {
            // The selected objective type is derived from the description in the chosen entry.
            // Null, empty or unrecognized text gives Empty, because the catch absorbs a failed
            // lookup.
            SetAndNotify(ref _selectedAvailableTurret, value);
            try
            {
                SelectedObjectiveType = string.IsNullOrEmpty(SelectedAvailableTurret?.Item2)
                    ? ObjectiveType.Empty
                    : EnumHelper.FromDescription<ObjectiveType>(SelectedAvailableTurret.Item2);
            }
            catch
            {
                SelectedObjectiveType = ObjectiveType.Empty;
            }
        }
    }
    /// <summary>
    /// Currently mounted objective type.
    /// </summary>
    public ObjectiveType CurrentObjectiveType
    {
        get => _currentObjectiveType;
        set => SetAndNotify(ref _currentObjectiveType, value);
    }

    public string CurrentObjectiveTypeString => CurrentObjectiveType.Description();
    /// <summary>
    /// The Objective the user wants to be mounted on the microscope.
    /// </summary>
    public ObjectiveType SelectedObjectiveType
    {
        get => _selectedObjectiveType;
        set => SetAndNotify(ref _selectedObjectiveType, value);
    }


    /// <summary>
    /// CurrentObjectivePosition is used as a zero-based list index. If positions are numbered from
    /// 1, this returns the next entry. Null is returned when out of range.
    /// </summary>
    public string ObjectiveTypeString => AvailableObjectiveList?.ElementAtOrDefault(CurrentObjectivePosition)?.Item2;
    #endregion
    #region Commands
    [Loggable(Message = "ObjectiveTurretBase : Command objective position", Severity = LoggingSeverity.Verbose)]
    public ICommand MoveObjectiveCommand
    {
        get
        {
            // Created lazily and cached, so bindings always receive the same command instance.
            _moveObjectiveCommand ??= new RelayCommand(param => MoveObjective(param), nameof(MoveObjectiveCommand));
            return _moveObjectiveCommand;
        }
    }
    [Loggable(Message = "ObjectiveTurretBase : Command objective configuration change", Severity = LoggingSeverity.Verbose)]
    public ICommand ConfigureObjectiveCommand
    {
        get
        {
            // Can execute only while an available turret entry is selected.
            _configureObjectiveCommand ??= new RelayCommand(p => ConfigureObjectiveTurret(),
                p => SelectedAvailableTurret != null, nameof(ConfigureObjectiveCommand));
            return _configureObjectiveCommand;
        }
    }

    public abstract bool MoveObjective(object pos);
    public abstract void ConfigureObjectiveTurret();
    #endregion
    /// <summary>
    /// Used internally to store command.
    /// </summary>
    private ICommand _moveObjectiveCommand;
    /// <summary>
    /// Used internally to store command.
    /// </summary>
    private ICommand _configureObjectiveCommand;
}
