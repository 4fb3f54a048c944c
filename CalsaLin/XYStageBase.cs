/*
 * Abstract base for a microscope XY stage controller. Subclasses implement the absolute and
 * relative moves, saved-position management, origin handling and reset, and this class wraps most
 * of them in lazily created RelayCommands for binding. The current position and axis limits are
 * plain notifying properties. The limits can only be set by subclasses, while the current position
 * and the selection can be set from outside. Saved positions are (name, x, y) tuples held in
 * ConfiguredXYList, and SelectedXYPosition holds one of them.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using GeneralServices;

namespace CalsaLin;

public abstract class XYStageBase : MicroscopeComponentBase
{
    /// <summary>
    /// Parameters are untyped objects taken straight from the command parameter, so each
    /// implementation must interpret them. The bool result is discarded by the commands.
    /// </summary>
    public abstract bool SetAbsXPosition(object x);
    public abstract bool MoveXPosition(object x);
    public abstract bool SetAbsYPosition(object y);
    public abstract bool MoveYPosition(object y);
    public abstract bool ChangeXYPosition(object xy);
    public abstract bool SaveXYPosition(object xy);
    public abstract bool DeleteXYPosition(object xy);
    public abstract bool GotoOrigin();
    public abstract bool ResetOrigin(object r);
    public abstract void ResetController();
    public abstract void TriggerUpdate();

    /// <summary>
    /// Passes the microscope to the component base and fixes the device type label.
    /// </summary>
    public XYStageBase(IMicroscope microscope) : base(microscope)
    {
        DeviceType = "XY Stage Controller";
    }

    #region NotifyPreamble

    private double _currentXPosition;
    public double CurrentXPosition
    {
        get => _currentXPosition;
        set
        {
            SetAndNotify(ref _currentXPosition, value);
        }
    }

    private double _currentYPosition;
    public double CurrentYPosition
    {
        get => _currentYPosition;
        set
        {
            SetAndNotify(ref _currentYPosition, value);
        }
    }

    /// <summary>
    /// The axis limits have protected setters, so only the stage implementation can report them.
    /// </summary>
    private double _minX;
    public double MinX
    {
        get => _minX;
        protected set
        {
            SetAndNotify(ref _minX, value);
        }
    }

    private double _maxX;
    public double MaxX
    {
        get => _maxX;
        protected set
        {
            SetAndNotify(ref _maxX, value);
        }
    }

    private double _minY;
    public double MinY
    {
        get => _minY;
        protected set
        {
            SetAndNotify(ref _minY, value);
        }
    }

    private double _maxY;
    public double MaxY
    {
        get => _maxY;
        protected set
        {
            SetAndNotify(ref _maxY, value);
        }
    }

    /// <summary>
    /// Tuple items are the position name, then X, then Y.
    /// </summary>
    private Tuple<string, double, double> _selectedXYPosition;
    public Tuple<string, double, double> SelectedXYPosition
    {
        get => _selectedXYPosition;
        set
        {
            SetAndNotify(ref _selectedXYPosition, value);
        }
    }

    /// <summary>
    /// The whole collection can be replaced through the setter, which raises a change notification
    /// for the property itself.
    /// </summary>
    private ObservableCollection<Tuple<string, double, double>> _configuredXYList;
    public ObservableCollection<Tuple<string, double, double>> ConfiguredXYList
    {
        get => _configuredXYList;
        set
        {
            SetAndNotify(ref _configuredXYList, value);
        }
    }

    #endregion


    /// <summary>
    /// Each command forwards its binding parameter unchanged to the matching abstract method.
    /// GotoOrigin and TriggerUpdate have no command here.
    /// </summary>
    private ICommand? _setAbsXCommand;
    [Loggable(Message = "XYStageBase : Command X position to absolute position", Severity = LoggingSeverity.Medium)] 
    public ICommand SetAbsXCommand => _setAbsXCommand ??=
        new RelayCommand((param) => SetAbsXPosition(param));

    private ICommand? _setAbsYCommand;
    [Loggable(Message = "XYStageBase : Command Y position to absolute position", Severity = LoggingSeverity.Medium)] 
    public ICommand SetAbsYCommand => _setAbsYCommand ??=
        new RelayCommand((param) => SetAbsYPosition(param));

    private ICommand? _moveXCommand;
    [Loggable(Message = "XYStageBase : Command X to move relative position", Severity = LoggingSeverity.Medium)] 
    public ICommand MoveXCommand => _moveXCommand ??=
        new RelayCommand((param) => MoveXPosition(param));

    private ICommand? _moveYCommand;
    [Loggable(Message = "XYStageBase : Command Y to move relative position", Severity = LoggingSeverity.Medium)] 
    public ICommand MoveYCommand => _moveYCommand ??=
        new RelayCommand((param) => MoveYPosition(param));

    private ICommand? _changeXYPositionCommand;
    [Loggable(Message = "XYStageBase : Change XY position", Severity = LoggingSeverity.Medium)] 
    public ICommand ChangeXYPositionCommand => _changeXYPositionCommand ??=
        new RelayCommand((param) => ChangeXYPosition(param));


    private ICommand? _saveXYPositionCommand;
    [Loggable(Message = "XYStageBase : Save XY position", Severity = LoggingSeverity.Medium)] 
    public ICommand SaveXYPositionCommand => _saveXYPositionCommand ??=
        new RelayCommand((param) => SaveXYPosition(param));


    private ICommand? _deleteXYPositionCommand;
    [Loggable(Message = "XYStageBase : Delete XY position", Severity = LoggingSeverity.Medium)] 
    public ICommand DeleteXYPositionCommand => _deleteXYPositionCommand ??=
        new RelayCommand((param) => DeleteXYPosition(param));

    private ICommand? _resetOriginCommand;
    [Loggable(Message = "XYStageBase : Reset XY origin internal position", Severity = LoggingSeverity.Medium)] 
    public ICommand ResetOriginCommand => _resetOriginCommand ??=
        new RelayCommand((param) => ResetOrigin(param));

    /// <summary>
    /// This command ignores its parameter, since ResetController takes none.
    /// </summary>
    private ICommand? _resetControllerCommand;
    [Loggable(Message = "XYStageBase : Software Reset XY controller", Severity = LoggingSeverity.Medium)] 
    public ICommand ResetControllerCommand => _resetControllerCommand ??=
        new RelayCommand(_ => ResetController());
}
