/*
 * Holds a valve's state as notifying properties and turns UI commands into calls on its open,
 * close and step hooks. The four commands are each built on first read and run Open, Close,
 * StepOpen or StepClose. Those hooks do nothing here, so a subclass overrides them to drive the
 * hardware and writes the results back through CurrentPercentage, Status, IsOperating and IsAbort.
 * Only StepSizePercentage checks its input; every other setter stores what it is given.
 */
using GeneralServices;

namespace CalsaLin;

public abstract class ValveBase : DeviceBase, IAnalogValve
{
    #region notifiers

    /// <summary>
    /// The step size must stay within [0.5, 100] percent. Out-of-range values are rejected, and the
    /// notify makes the bound view show the kept value again.
    /// </summary>
    private decimal stepSizePercentage = 2.0m;

    public decimal StepSizePercentage
    {
        get => stepSizePercentage;
        // The limits themselves are accepted, since only values strictly below 0.5 or above 100
        // are refused. For example, setting 0.25 keeps 2.0, and setting 100 stores 100.
        set
        {
            if (value < 0.5m || value > 100)
            {
                OnPropertyChanged(nameof(StepSizePercentage));
            }
            else
                SetAndNotify(ref stepSizePercentage, value);
        }
    }

    /// <summary>
    /// Null can be assigned and is stored as given, with no range check against 0 to 100.
    /// </summary>
    private decimal? currentPercentage = 0;

    public decimal? CurrentPercentage
    {
        get => currentPercentage;
        set => SetAndNotify(ref currentPercentage, value);
    }

    private string status = "Uninitialized";

    public string Status
    {
        get => status;
        set => SetAndNotify(ref status, value);
    }

    /// <summary>
    /// Both torques start at 0 and take any int or null unchecked, so limits must be enforced by
    /// the subclass that sends them to the device.
    /// </summary>
    private int? closeTorque = 0;

    public int? CloseTorque
    {
        get => closeTorque;
        set => SetAndNotify(ref closeTorque, value);
    }

    private int? openTorque = 0;

    public int? OpenTorque
    {
        get => openTorque;
        set => SetAndNotify(ref openTorque, value);
    }

    private bool isEnabled = true;

    public bool IsEnabled
    {
        get => isEnabled;
        set
        {
            SetAndNotify(ref isEnabled, value);
        }
    }

    private bool _isOperating;

    public bool IsOperating
    {
        get => _isOperating;
        set
        {
            SetAndNotify(ref _isOperating, value);
        }
    }

    /// <summary>
    /// The abort flag is stored as text that starts as "hidden", which suggests it is bound to a
    /// visibility.
    /// </summary>
    private string isAbort = "hidden";

    public string IsAbort
    {
        get => isAbort;
        set
        {
            SetAndNotify(ref isAbort, value);
        }
    }

    #endregion

    #region unregistered notifiers

    public override HardwareDeviceType HardwareDeviceType => HardwareDeviceType.Valve;

    public override string DisplayUnits => "%";

    #endregion

    #region abstract methods

    /// <summary>
    /// A subclass that does not override these hooks leaves the matching command with no effect.
    /// </summary>
    public virtual void Open()
    {
    }

    public virtual void Close()
    {
    }

    public virtual void StepOpen()
    {
    }

    public virtual void StepClose()
    {
    }

    #endregion

    #region actuallyvirtual methods

    /// <summary>
    /// This is not virtual, so subclasses cannot override the IValve initialization through the
    /// base, and it completes at once.
    /// </summary>
    public Task InitializeValve()
    {
        return Task.CompletedTask;
    }

    #endregion

    #region commands

    [Loggable(Message = "ValveBase : Close Valve", Severity = LoggingSeverity.Medium)]
    public RelayCommand CloseCommand => _closeCommand ??= new RelayCommand(_ => Close());

    [Loggable(Message = "ValveBase : Open Valve", Severity = LoggingSeverity.Medium)]
    public RelayCommand OpenCommand => _openCommand ??= new RelayCommand(_ => Open());

    [Loggable(Message = "ValveBase : Step Close Valve", Severity = LoggingSeverity.Medium)]
    public RelayCommand StepCloseCommand => _stepCloseCommand ??= new RelayCommand(_ => StepClose());

    [Loggable(Message = "ValveBase : Step open Valve", Severity = LoggingSeverity.Medium)]
    public RelayCommand StepOpenCommand => _stepOpenCommand ??= new RelayCommand(_ => StepOpen());

    private RelayCommand? _closeCommand;
    private RelayCommand? _openCommand;
    private RelayCommand? _stepCloseCommand;
    private RelayCommand? _stepOpenCommand;

    #endregion
}
