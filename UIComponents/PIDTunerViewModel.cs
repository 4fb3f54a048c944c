/*
 * Lets a user build each PID gain as (starting value + selected offset) * 10^scale factor and
 * sends it to the attached IPid. Changing a selected offset recomputes the display gain, which is
 * divided by 1e7 to give the real gain. Each gain setter restarts a one-shot 250 ms timer whose
 * callback marshals back to the creating dispatcher before writing to the PID, so rapid changes
 * send only the last value. A negative offset disables its term, and 0.0 is written instead. The
 * shared ScaleFactor edits whichever terms are marked for adjustment, and marking a term loads
 * that term's scale factor into ScaleFactor.
 */
using GeneralServices;
using CalsaLin;
using System.Windows.Threading;


namespace UIComponents;
public class PIDTunerViewModel : NotifiableBase
{
	public PIDTunerViewModel(IPid pid, string deviceName)
	{
		AttachedPid = pid;
		DeviceNickname = deviceName;

		// The single-argument Timer constructor leaves each timer with no due time, so none fires
		// until a gain setter schedules it. The callbacks read _dispatcher, assigned below, only
		// when they run.
		delayGainProportionalSetter = new(_ =>
			_dispatcher.Invoke(() => SetProportionalGain()));
		delayGainIntegralSetter = new(_ =>
			_dispatcher.Invoke(() => SetIntegralGain()));
		delayGainDerivativeSetter = new(_ =>
			_dispatcher.Invoke(() => SetDerivativeGain()));
		_dispatcher = Dispatcher.CurrentDispatcher;
	}

	/// <summary>
	/// Disposing the timers stops pending gain writes. Base disposal runs only on the disposing
	/// path, and the flag turns repeated calls into no-ops.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (!disposed)
		{
			if (disposing)
			{
				delayGainProportionalSetter.Dispose();
				delayGainIntegralSetter.Dispose();
				delayGainDerivativeSetter.Dispose();
				base.Dispose(true);
			}

			disposed = true;
		}
	}

	/// <summary>
	/// Raises change notification for the computed text properties, which have no backing fields
	/// and are read fresh by bindings.
	/// </summary>
	public void UpdateReadOnlyDisplay()
	{
		OnPropertyChanged(nameof(ProportionalCalculationText));
		OnPropertyChanged(nameof(IntegralCalculationText));
		OnPropertyChanged(nameof(DerivativeCalculationText));
		OnPropertyChanged(nameof(HeaderDisplay));
	}

	private readonly System.Threading.Timer delayGainProportionalSetter;
	private readonly System.Threading.Timer delayGainIntegralSetter;
	private readonly System.Threading.Timer delayGainDerivativeSetter;
	private readonly Dispatcher _dispatcher;

	public string DeviceNickname
	{
		get => _deviceNickname;
		set
		{
			SetAndNotify(ref _deviceNickname, value);
			OnPropertyChanged(nameof(HeaderDisplay));
		}
	}
	private string _deviceNickname;

	/// <summary>
	/// Milliseconds a gain must stay unchanged before it is written to the PID; each new value
	/// restarts the wait.
	/// </summary>
	private const int GAIN_SETTER_DELAY = 250;

	/// <summary>
	/// Runs on the dispatcher from the timer. A disabled term writes 0.0 so the PID drops it;
	/// otherwise the current gain is written.
	/// </summary>
	public void SetProportionalGain()
	{
		if (IsProportionalEnabled)
			AttachedPid.GainProportional = GainProportional;
		else
			AttachedPid.GainProportional = 0.0;
	}
	public void SetIntegralGain()
	{
		if (IsIntegralEnabled)
			AttachedPid.GainIntegral = GainIntegral;
		else
			AttachedPid.GainIntegral = 0.0;
	}
	public void SetDerivativeGain()
	{
		if (IsDerivativeEnabled)
			AttachedPid.GainDerivative = GainDerivative;
		else
			AttachedPid.GainDerivative = 0.0;
	}

	#region Calculation DPs
	public string ProportionalCalculationText
	{
		// Example: offset 2 and scale factor -1 give "(10 + 2) * 10^-1 = 1.2".
		get => $"({StartingProportionalValue} + {SelectedProportionalValue}) * 10^{ProportionalScaleFactor} = {DisplayGainProportional}";
	}
	public string IntegralCalculationText
	{
		get => $"({StartingIntegralValue} + {SelectedIntegralValue}) * 10^{IntegralScaleFactor} = {DisplayGainIntegral}";
	}
	public string DerivativeCalculationText
	{
		get => $"({StartingDerivativeValue} + {SelectedDerivativeValue}) * 10^{DerivativeScaleFactor} = {DisplayGainDerivative}";
	}
	public string HeaderDisplay
	{
		get => $"{DeviceNickname} PID Tuner";
	}
	#endregion
	#region Gain DPs

	public IPid AttachedPid
	{
		get => _attachedPid;
		set
		{
			SetAndNotify(ref _attachedPid, value);
		}
	}
	private IPid _attachedPid;
	/// <summary>
	/// Proportional gain
	/// </summary>
	public double GainProportional
	{
		get
		{
			return gainProportional;
		}

		set
		{
			SetAndNotify(ref gainProportional, value);
			// Change restarts the one-shot timer, so values arriving within 250 ms of each other
			// collapse into one write.
			delayGainProportionalSetter.Change(GAIN_SETTER_DELAY, Timeout.Infinite);
		}
	}
	private double gainProportional = 0;

	/// <summary>
	/// Integral gain
	/// </summary>
	public double GainIntegral
	{
		get
		{
			return gainIntegral;
		}

		set
		{
			SetAndNotify(ref gainIntegral, value);
			delayGainIntegralSetter.Change(GAIN_SETTER_DELAY, Timeout.Infinite);
		}
	}
	private double gainIntegral = 0;

	/// <summary>
	/// Derivative gain
	/// </summary>
	public double GainDerivative
	{
		get
		{
			return gainDerivative;
		}

		set
		{
			SetAndNotify(ref gainDerivative, value);
			delayGainDerivativeSetter.Change(GAIN_SETTER_DELAY, Timeout.Infinite);
		}
	}
	private double gainDerivative = 0;

	public bool IsProportionalEnabled
	{
		// A negative selected offset turns the term off. The display gain still reflects the
		// offset, but 0.0 is sent.
		get => SelectedProportionalValue >= 0;
	}
	public bool IsIntegralEnabled
	{
		get => SelectedIntegralValue >= 0;
	}
	public bool IsDerivativeEnabled
	{
		get => SelectedDerivativeValue >= 0;
	}
	public int ScaleFactor
	{
		get => _scaleFactor;
		set
		{
			SetAndNotify(ref _scaleFactor, value);

			// Re-assigning the selected offset recomputes the display gain with the new exponent.
			// A disabled term keeps its old scale factor.
			if (IsAdjustProportional && IsProportionalEnabled)
			{
				ProportionalScaleFactor = value;
				SelectedProportionalValue = _selectedProportionalValue;
			}

			if (IsAdjustIntegral && IsIntegralEnabled)
			{
				IntegralScaleFactor = value;
				SelectedIntegralValue = _selectedIntegralValue;
			}

			if (IsAdjustDerivative && IsDerivativeEnabled)
			{
				DerivativeScaleFactor = value;
				SelectedDerivativeValue = _selectedDerivativeValue;
			}
		}
	}
	private int _scaleFactor = 0;

	public decimal DisplayGainProportional
	{
		get => _displayGainProportional;
		set
		{
			SetAndNotify(ref _displayGainProportional, value);
			// Display gains are 1e7 times the value sent. For example, offset 0 at scale 2 gives
			// display 1000, which becomes gain 0.0001.
			GainProportional = (double)value / 1e7;
		}
	}

	public decimal DisplayGainIntegral
	{
		get => _displayGainIntegral;
		set
		{
			SetAndNotify(ref _displayGainIntegral, value);
			GainIntegral = (double)value / 1e7;
		}
	}
	public decimal DisplayGainDerivative
	{
		get => _displayGainDerivative;
		set
		{
			SetAndNotify(ref _displayGainDerivative, value);
			GainDerivative = (double)value / 1e7;
		}
	}
	private decimal _displayGainProportional;
	private decimal _displayGainIntegral;
	private decimal _displayGainDerivative;

	public static double StartingProportionalValue
	{
		get => 10.0;
	}
	public int SelectedProportionalValue
	{
		get => _selectedProportionalValue;
		set
		{
			SetAndNotify(ref _selectedProportionalValue, value);
			// Decimal arithmetic keeps the shown product exact. Math.Pow's double result is
			// converted to decimal, which throws OverflowException for very large positive scale
			// factors.
			DisplayGainProportional = ((decimal)StartingProportionalValue + value) * (decimal)Math.Pow(10, ProportionalScaleFactor);
			UpdateReadOnlyDisplay();
		}
	}
	private int _selectedProportionalValue = 0;

	public static double StartingIntegralValue
	{
		get => 1.5;
	}
	public int SelectedIntegralValue
	{
		get => _selectedIntegralValue;
		set
		{
			SetAndNotify(ref _selectedIntegralValue, value);
			// Example: starting value 1.5 with offset -1 gives 0.5 at scale 0, but the term is
			// disabled, so 0.0 is sent.
			DisplayGainIntegral = ((decimal)StartingIntegralValue + value) * (decimal)Math.Pow(10, IntegralScaleFactor);
			UpdateReadOnlyDisplay();
		}
	}
	private int _selectedIntegralValue = 0;

	public static double StartingDerivativeValue
	{
		get => 6.0;
	}
	public int SelectedDerivativeValue
	{
		get => _selectedDerivativeValue;
		set
		{
			SetAndNotify(ref _selectedDerivativeValue, value);
			DisplayGainDerivative = ((decimal)StartingDerivativeValue + value) * (decimal)Math.Pow(10, DerivativeScaleFactor);
			UpdateReadOnlyDisplay();
		}
	}
	private int _selectedDerivativeValue = 0;

	public int ProportionalScaleFactor
	{
		get => _proportionalScaleFactor;
		set
		{
			SetAndNotify(ref _proportionalScaleFactor, value);
			UpdateReadOnlyDisplay();
		}
	}

	public int IntegralScaleFactor
	{
		get => _integralScaleFactor;
		set
		{
			SetAndNotify(ref _integralScaleFactor, value);
			UpdateReadOnlyDisplay();
		}
	}

	public int DerivativeScaleFactor
	{
		get => _derivativeScaleFactor;
		set
		{
			SetAndNotify(ref _derivativeScaleFactor, value);
			UpdateReadOnlyDisplay();
		}
	}
	private int _proportionalScaleFactor;
	private int _integralScaleFactor;
	private int _derivativeScaleFactor;

	public bool IsAdjustProportional
	{
		get => _isAdjustProportional;
		set
		{
			SetAndNotify(ref _isAdjustProportional, value);

			if (value)
			{
				// Writes the field directly, so switching the adjusted term only shows that term's
				// scale factor. It does not run the ScaleFactor setter, which would recompute
				// gains.
				_scaleFactor = ProportionalScaleFactor;
				OnPropertyChanged(nameof(ScaleFactor));
			}
		}
	}
	public bool IsAdjustIntegral
	{
		get => _isAdjustIntegral;
		set
		{
			SetAndNotify(ref _isAdjustIntegral, value);

			if (value)
			{
				_scaleFactor = IntegralScaleFactor;
				OnPropertyChanged(nameof(ScaleFactor));
			}
		}
	}
	public bool IsAdjustDerivative
	{
		get => _isAdjustDerivative;
		set
		{
			SetAndNotify(ref _isAdjustDerivative, value);

			if (value)
			{
				_scaleFactor = DerivativeScaleFactor;
				OnPropertyChanged(nameof(ScaleFactor));
			}
		}
	}
	private bool _isAdjustProportional;
	private bool _isAdjustIntegral;
	private bool _isAdjustDerivative;
	#endregion

	/// <summary>
	/// Guards Dispose against running twice.
	/// </summary>
	bool disposed = false;
}
