/*
 * Backs a form for connecting lab hardware: picking a DeviceType selects one singleton factory and
 * fills its sub-type list, and picking a sub-type resets that factory and rebuilds the option
 * lists for serial numbers, names, groups, LabJacks, ports, baud rates and units. Each Selected*
 * setter pushes its choice into the current DeviceFactory, so DeviceFactory is the shared state
 * every setter writes to, and it must be non-null before those setters run. ConnectDeviceCommand
 * is enabled from the factory's ConnectEnabled flag. It then either builds a virtual pressure
 * sensor from two connected sensors or dispatches on DeviceType to HardwareAbstraction. Afterwards
 * it refreshes the lists and clears the selections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GeneralServices;
using CalsaLin;
using PortalWebServer.Api.Data.Entities;

namespace UIComponents;

public class DeviceConnectorViewModel : NotifiableBase
{
	/// <summary>
	/// Starts true and is set to false by RefreshLabJacks on any exception. From then on every
	/// LabJack refresh returns at once. No code in this class sets it back to true.
	/// </summary>
	public bool IsLabJackWorking { get; set; } = true;

	public DeviceConnectorViewModel()
	{
	}


	#region --- Methods ---

	/// <summary>
	/// Connect availability comes from ValidateDevice, so the button follows the factory's
	/// ConnectEnabled flag. The virtual-sensor setters also write that flag. The serial-number
	/// refresh command's can-execute is CanRefreshSerialNumbers, which always returns true.
	/// </summary>
	protected override void CreateCommands()
	{
		base.CreateCommands();

		ConnectDeviceCommand = new RelayCommand(async ex => await ConnectDevice(), _ => ValidateDevice(),
			nameof(ConnectDeviceCommand));
		RefreshSerialCommand = new RelayCommand(ex => RefreshSerial(), _ => true, nameof(RefreshSerialCommand));
		RefreshSerialNumberCommand = new RelayCommand(ex => RefreshSerialNumbers(), _ => CanRefreshSerialNumbers(),
			nameof(RefreshSerialNumberCommand));
		RefreshNamesCommand = new RelayCommand(ex => RefreshNames(), _ => true, nameof(RefreshNamesCommand));
		RefreshGroupsCommand = new RelayCommand(ex => RefreshAvailableGroups(), _ => true, nameof(RefreshGroupsCommand));
		RefreshLabJacksCommand = new RelayCommand(ex => RefreshLabJacks(), _ => true, nameof(RefreshLabJacksCommand));
	}

	/// <summary>
	/// Returns the connected device, ConnectCamera's int result (1 or -1), the virtual sensor, or
	/// null after an exception. Any exception, including a failed cast or a missing port, clears
	/// the selections, is logged as Critical with the device type's description, and yields null.
	/// The lists are not refreshed on that path.
	/// </summary>
	private async Task<object> ConnectDevice()
	{
		try
		{
			// The virtual path takes precedence over the DeviceType switch. ShowVirtualSensor is
			// true only for the pressure-sensor factory with sub-type key 4, and both sensors must
			// be chosen.
			if (ShowVirtualSensor && FirstVirtualSensor != null && SecondVirtualSensor != null)
			{
				// These casts throw InvalidCastException if a chosen IDeviceBase is not an
				// IPressureSensor, and the catch below handles it.
				VirtualPressureSensorFactory.Instance.SensorA = (IPressureSensor)FirstVirtualSensor;
				VirtualPressureSensorFactory.Instance.SensorB = (IPressureSensor)SecondVirtualSensor;
				var sensor =
					await HardwareAbstraction.Instance.CreateVirtualPressureSensor();
				// Clearing through the setters also sets DeviceFactory.ConnectEnabled to false and
				// renotifies the opposite sensor list.
				FirstVirtualSensor = null;
				SecondVirtualSensor = null;
				UpdateFactory();
				ResetSelectedElements();
				return sensor;
			}

            // The cast on the first arm makes the switch type object, so arms returning different
            // types can share it. LightSource and Microscope read SelectedUsb.ComPort directly, so
            // a null SelectedUsb raises an exception that the catch handles. TemperatureController
            // receives SelectedGroup, which may be the placeholder entry with DeviceId 0.
            var dev = DeviceType switch
			{
				HardwareDeviceType.PressureSensor => (object)await HardwareAbstraction.Instance.ConnectPressureSensor(),
				HardwareDeviceType.Pump => await HardwareAbstraction.Instance.ConnectPump(),
				HardwareDeviceType.TemperatureController => await HardwareAbstraction.Instance.ConnectTemperatureController(SelectedGroup),
				HardwareDeviceType.Camera => await ConnectCamera(SelectedSerialNumber),
				HardwareDeviceType.Valve => await HardwareAbstraction.Instance.ConnectValve(),
				HardwareDeviceType.DensityViscosity => await HardwareAbstraction.Instance.ConnectDensityViscositySensor(),
				HardwareDeviceType.LightSource => await HardwareAbstraction.Instance.ConnectLightSource(SelectedUsb.ComPort, SelectedBAUD),
				HardwareDeviceType.Microscope => await HardwareAbstraction.Instance.ConnectMicroscope(SelectedUsb.ComPort, SelectedBAUD),
				_ => throw new InvalidOperationException("No valid Device Type assigned for trying to connect to device")
			};
			// Lists are rebuilt before the selections are cleared, so the new device drops out of
			// them. UpdateFactory ends by setting SelectedBAUD through its setter.
			// ResetSelectedElements then overwrites only the field with -1.
			UpdateFactory();
			ResetSelectedElements();
			return dev;
		}
		catch (Exception ex)
		{
			ResetSelectedElements();
			ErrorLogger.Critical($"Error Connecting to Device: {DeviceType.Description()}", ex);
			return null;
		}
	}

	/// <summary>
	/// Writes the backing fields directly and only raises change notifications. None of the setters
	/// run, so the factory keeps the previously pushed COM port, baud, letter, serial number and
	/// other values. SelectedRelayOutPin and the two virtual sensors are not touched. BAUD uses -1
	/// and unit number uses 0 as their cleared values.
	/// </summary>
	public void ResetSelectedElements()
	{
		_selectedBAUD = -1;
		_selectedUsb = null;
		_selectedLabJack = null;
		_selectedLabJackAIN = null;
		_selectedLabJackAINDiff = null;
		_selectedLetter = null;
		_selectedName = null;
		_selectedSerialNumber = null;
		_selectedUnitNumber = 0;
		_selectedGroup = null;
		OnPropertyChanged(nameof(SelectedBAUD));
		OnPropertyChanged(nameof(SelectedUsb));
		OnPropertyChanged(nameof(SelectedLabJack));
		OnPropertyChanged(nameof(SelectedLabJackAIN));
		OnPropertyChanged(nameof(SelectedLabJackAINDiff));
		OnPropertyChanged(nameof(SelectedLetter));
		OnPropertyChanged(nameof(SelectedName));
		OnPropertyChanged(nameof(SelectedSerialNumber));
		OnPropertyChanged(nameof(SelectedUnitNumber));
		OnPropertyChanged(nameof(SelectedGroup));
	}

	/// <summary>
	/// The DeviceType setter already runs SetFactory(false) and RefreshAllProperties. Neither call
	/// runs UpdateFactory, so the option lists keep their contents until a sub-type is picked.
	/// </summary>
	public void ResetFactory()
	{
		DeviceType = HardwareDeviceType.PressureSensor;
		SetFactory(false);
	}

	private void RefreshSerial()
	{
		// A null sub-type maps to key -1, the same value SelectedDeviceType passes to
		// ResetFromDeviceType.
		var acceptableUsbTypes = DeviceFactory.GetAcceptableUsbTypes(SelectedDeviceType?.Key ?? -1);
		AvailableUsbs = new ObservableCollection<USBDeviceInfo>(SerialDevice.GetAvailableSerialPortList(acceptableUsbTypes));
		AvailableBaudRates = new ObservableCollection<int>(SerialDevice.BaudRates);
		AvailableUnitNumbers = new ObservableCollection<int>(PumpFactory.AvailableUnitNumbers);

		// Only the letter list depends on PumpFactory's state. The port, baud and unit lists above
		// are rebuilt for every device type.
		if (!PumpFactory.Instance.HasLetters) return;
		AvailableLetters = new ObservableCollection<string>(PumpFactory.Instance.AvailableLetters);
		_selectedLetter = PumpFactory.Instance.NewLetter;
		OnPropertyChanged(nameof(SelectedLetter));
	}

	private void RefreshAcceptableUsbList(KeyValuePair<int, string>? selectedType = null)
	{
	}

	/// <summary>
	/// Asks the factory to refresh, then fills AvailableSerialNumbers according to the factory
	/// kind. Camera serials are filtered against connected cameras' Name. Density-viscosity serials
	/// arrive later through an event. Every other factory's list is copied as is. The last step
	/// renotifies both pressure-sensor pickers, whose getters rebuild from the connected sensors on
	/// every read.
	/// </summary>
	private void RefreshSerialNumbers()
	{
		if (DeviceFactory == null) return;
		DeviceFactory?.RefreshSerialNumbers();
		if (DeviceFactory is CameraFactory cf && DeviceFactory?.SerialNumberList != null)
		{
			// With no camera connected, the camera factory's own list is rebuilt first.
			if (!HardwareAbstraction.Instance.ConnectedCameras.Any()) cf.RefreshCameraList();
			// Example: serials {"A1","B2"} with one connected camera named "A1" leave {"B2"}.
			AvailableSerialNumbers = new ObservableCollection<string>(from sn in DeviceFactory.SerialNumberList where !HardwareAbstraction.Instance.ConnectedCameras.Any(cam => cam.Name == sn) select sn);
		}
		else if (DeviceFactory is DensityViscositySensorFactory df && DeviceFactory?.SerialNumberList != null)
		{
			// Nothing is assigned here. DvFactory_SensorListUpdated fills the list when the
			// factory raises the event, and the previous list stays until then.
			df.SensorListUpdated += DvFactory_SensorListUpdated;
		}
		else if (DeviceFactory.SerialNumberList != null)
			AvailableSerialNumbers = new ObservableCollection<string>(DeviceFactory.SerialNumberList);
		OnPropertyChanged(nameof(AvailableFirstPressureSensors));
		OnPropertyChanged(nameof(AvailableSecondPressureSensors));
	}

	/// <summary>
	/// Fills the list with serials not matching a connected density-viscosity sensor's Name, then
	/// unsubscribes itself. Each subscription made in RefreshSerialNumbers is therefore consumed by
	/// one update.
	/// </summary>
	private void DvFactory_SensorListUpdated(object sender, EventArgs e)
	{
		if (DeviceFactory is DensityViscositySensorFactory df)
		{
			AvailableSerialNumbers = new ObservableCollection<string>(from sn in df.SerialNumberList
				where !HardwareAbstraction.Instance.ConnectedDensityViscositySensors
					.Any(dv => dv.Name == sn)
				select sn);
			df.SensorListUpdated -= DvFactory_SensorListUpdated;
		}
	}

	/// <summary>
	/// Because this method is async void, UpdateFactory does not wait for it. Groups are appended
	/// when the database query completes. Only the temperature-controller factory gets database
	/// entries, and every factory gets the placeholder.
	/// </summary>
	private async void RefreshAvailableGroups()
	{
		// The placeholder has DeviceId 0, which is distinct from the int.MinValue that
		// SelectedGroup sends for no selection.
		AvailableGroups = new ObservableCollection<Device> { new() { DeviceId = 0, Nickname = "[Create New Group]" } };
		// Goes through the setter, which sends int.MinValue to the factory and needs DeviceFactory
		// to be non-null.
		SelectedGroup = null;
		var tempFactory = DeviceFactory as TemperatureControllerFactory;
		if (tempFactory != null)
		{
			var id = ProjectExecution.Instance.CurrentBench?.BenchId ?? 0;
			// With no current bench the list holds only the placeholder, and an error is logged.
			if (id == 0)
			{
				ErrorLogger.Error("No Current Bench found when searching for Existing Device Groups");
				return;
			}
			var dbDevs = await DatabaseContainer.GetDeviceListByTypeBenchAndBrand(110, id, 31);
			// The cutoff is three months before now, in Unix time, and the comparison is strict. A
			// group last seen four months ago is dropped. One seen two months ago is kept unless
			// its DeviceId matches a connected controller.
			var filterTime = HALib.UnixTime(DateTime.Now.AddMonths(-3));
			var devList = dbDevs.Where(d => d.DateLastSeen > filterTime && !HardwareAbstraction.Instance.ConnectedTemperatureControllers.Any(tc => tc.DeviceId == d.DeviceId));
			foreach (var dev in devList)
			{
				AvailableGroups.Add(dev);
			}
		}
	}

	/// <summary>
	/// Only pump factories supply names. An empty AvailableCetonis leaves the previous
	/// AvailableNames unchanged instead of clearing it.
	/// </summary>
	private void RefreshNames()
	{
		if (DeviceFactory is not PumpFactory pf) return;
		if (pf.AvailableCetonis.Count > 0) AvailableNames = new ObservableCollection<string>(pf.AvailableCetonis);
	}

	/// <summary>
	/// Each step returns early, so later lists refresh only when the earlier ones succeed. With no
	/// LabJacks found, AvailableLabJacks keeps its old contents. With no LabJack selected, the
	/// relay pins are not refreshed. A selected pin that is no longer available is cleared.
	/// </summary>
	private void RefreshLabJacks()
	{
        if (!IsLabJackWorking) return;

		try
		{
			LabJackConnector.RefreshLabJacks();
			if (!LabJackConnector.ConnectedLabJacks.Any()) return;
			AvailableLabJacks = new ObservableCollection<LabJackHost>(LabJackConnector.ConnectedLabJacks);
			if (_selectedLabJack?.RelayOutPinListAvailable == null) return;
			AvailableRelayPins = new ObservableCollection<RelayOut>(_selectedLabJack.RelayOutPinListAvailable);
			if (SelectedRelayOutPin == null || AvailableRelayPins.Contains(SelectedRelayOutPin!.Value)) return;
			SelectedRelayOutPin = null;
		}
		catch (Exception ex)
		{
            // Any exception from the LabJack library disables LabJack refreshes for the lifetime
            // of this instance.
            IsLabJackWorking = false;
			ErrorLogger.Critical("Error refreshing LabJack devices. LabJack Library will be disabled now.", ex);
        }
	}

	private static bool CanRefreshSerialNumbers()
	{
		return true;
	}

	/// <summary>
	/// Returns false when no factory is set.
	/// </summary>
	private bool ValidateDevice()
	{
		return DeviceFactory?.ConnectEnabled ?? false;
	}

	/// <summary>
	/// Maps DeviceType to a singleton factory, or to null for any other value. That leaves
	/// DeviceTypes empty. The whole body is wrapped so that any exception is logged as Critical
	/// instead of propagating into the DeviceType setter.
	/// </summary>
	private void SetFactory(bool withUpdate)
    {
        try
        {
	        DeviceFactory = DeviceType switch
	        {
		        HardwareDeviceType.PressureSensor => PressureSensorFactory.Instance,
		        HardwareDeviceType.Pump => PumpFactory.Instance,
		        HardwareDeviceType.TemperatureController => TemperatureControllerFactory.Instance,
		        HardwareDeviceType.Camera => CameraFactory.Instance,
		        HardwareDeviceType.Valve => ValveFactory.Instance,
		        HardwareDeviceType.DensityViscosity => DensityViscositySensorFactory.Instance,
		        HardwareDeviceType.LightSource => LightSourceFactory.Instance,
		        HardwareDeviceType.Microscope => MicroscopeFactory.Instance,
		        _ => null
	        };
	        DeviceTypes = new ObservableCollection<KeyValuePair<int, string>>();
	        // The SelectedDeviceType setter runs here, before the null check below. It calls
	        // DeviceFactory.ResetFromDeviceType(-1), RefreshSerial and RefreshAllProperties.
	        SelectedDeviceType = null;
	        if (DeviceFactory == null) return;


	        foreach (var dev in DeviceFactory.DeviceTypes)
	        {
		        DeviceTypes.Add(dev);
	        }

	        // ResetFactory and the DeviceType setter both pass false. Only picking a sub-type then
	        // triggers UpdateFactory.
	        if (withUpdate) UpdateFactory();
        }
        catch (Exception ex)
        {
	        ErrorLogger.Critical("Error trying to set Device Factory", ex);
        }
    }

    /// <summary>
    /// Connects on a thread-pool task and returns 1 whenever no exception occurs, even if
    /// HardwareAbstraction reports a negative camera result. That case only logs a warning. It
    /// returns -1 after an exception.
    /// </summary>
    private async Task<int> ConnectCamera(string serialNumber)
    {
	    try
	    {
		    await Task.Run(async () =>
		    {
			    var newCamera = await HardwareAbstraction.Instance.ConnectCamera(serialNumber);

			    if (newCamera < 0)
			    {
				    ErrorLogger.Warning("No Camera Connected!", null, "CAMERA");
			    }

			    AuditLogger.Notice($"New Camera: {newCamera}");

			    // Disconnect is enabled whenever at least one camera is connected, not only the
			    // one just added.
			    CameraFactory.Instance.DisconnectEnabled = HardwareAbstraction.Instance.ConnectedCameras.Any();

			    // Falls back to the first connected camera's Nickname when the database has no
			    // previous raw image stack name. This requires ConnectedCameras to be non-empty.
			    ProjectExecution.Instance.ImageStackName = await DatabaseContainer.GetLastRawImageStackName();
			    if (ProjectExecution.Instance.ImageStackName == null)
				    ProjectExecution.Instance.ImageStackName = HardwareAbstraction.Instance.ConnectedCameras[0].Nickname;

			    // The acquisition timer is ProjectExecution's, which raises its end once; the error
			    // handler is always attached to ConnectedCameras[0], not to the camera that was
			    // just connected.
			    ProjectExecution.Instance.AcquistionTimerFinished -= CameraWindow_AcquistionTimerFinished;
			    // Paired with the removal just above, so repeated camera connections leave this
			    // handler subscribed once.
			    ProjectExecution.Instance.AcquistionTimerFinished +=
				    CameraWindow_AcquistionTimerFinished;
			    HardwareAbstraction.Instance.ConnectedCameras[0].CameraErrorOccured +=
				    CameraWindow_MajorCameraError;
		    });
	    }
	    catch (Exception ex)
	    {
		    ErrorLogger.Critical("Error connecting to camera", ex, "CAMERA");
		    return -1;
        }
		
		// Updating the serial list to remove the now connected serial number
		SelectedSerialNumber = null;
		// The refresh filters the newly connected camera out of the list by Name.
		RefreshSerialNumbers();

		return 1;
	}

    /// <summary>
    /// Order matters. RefreshSerial fills AvailableBaudRates just before the last line reads it.
    /// RefreshAvailableGroups continues asynchronously. SelectedBAUD becomes the factory's BAUD if
    /// that rate is listed and 0 otherwise. For example, 9600 in the list gives 9600, while an
    /// unlisted rate gives 0. The setter then pushes that 0 back to the factory.
    /// </summary>
    private void UpdateFactory()
	{
		RefreshSerialNumbers();
		RefreshNames();
		RefreshAvailableGroups();
        RefreshLabJacks();
		RefreshSerial();
		RefreshAcceptableUsbList();
		SelectedBAUD = AvailableBaudRates.FirstOrDefault(b => b == DeviceFactory.GetBAUD());
	}

	private void CameraWindow_AcquistionTimerFinished(object sender, EventArgs e)
	{
		// The event may be raised off the UI thread, so window lookup and the dialog run through
		// the dispatcher.
		Application.Current.Dispatcher.Invoke(() =>
		{
			var mainWindow = Application.Current.MainWindow;
			//makes sure that this is used to find the correct main window.
			//Unacceptable things happen when there are two windows for one thing.
			foreach (Window w in Application.Current.Windows)
			{
				// The owner is the first open window whose type differs from MainWindow's. If only
				// the main window is open, MainWindow itself is used.
				if (w.GetType() != mainWindow.GetType())
				{
					mainWindow = w;
					break;
				}
			}
			StandardDialog.GenerateInfoDialog("Image acquisition has been stopped by automatic timer.",
				owner: mainWindow);
		});
	}

	private void CameraWindow_MajorCameraError(object sender, EventArgs e)
	{
	}


    #endregion


    #region --- Properties ---

	private HardwareDeviceType _deviceType;

	/// <summary>
	/// SetFactory and RefreshAllProperties run on every assignment, whatever SetAndNotify does with
	/// an unchanged value. The factory must change before the Show* flags are re-read.
	/// </summary>
	public HardwareDeviceType DeviceType
	{
		get => _deviceType;
		set
		{
			SetAndNotify(ref _deviceType, value);
			SetFactory(false);
			RefreshAllProperties();
		}
	}

	[Loggable(Message = "DeviceConnectorViewModel : Connect Device", Severity = LoggingSeverity.Connection)]
	public RelayCommand ConnectDeviceCommand { get; set; }
	public RelayCommand RefreshSerialCommand { get; set; }
	public RelayCommand RefreshNamesCommand { get; set; }
	public RelayCommand RefreshGroupsCommand { get; set; }
    public RelayCommand RefreshLabJacksCommand { get; set; }
	public RelayCommand RefreshSerialNumberCommand { get; set; }

	/// <summary>
	/// These flags are computed on read and raise no change notifications themselves. Each one also
	/// requires a selected sub-type. The DeviceType and SelectedDeviceType setters call
	/// RefreshAllProperties after changing their inputs.
	/// </summary>
	public bool ShowComBaud => (DeviceFactory?.NewNeedsSerial ?? false) && SelectedDeviceType != null;
	public bool ShowLabJack => (DeviceFactory?.NewNeedsLabJack ?? false) && SelectedDeviceType != null;
	public bool ShowLabJackAIN => (DeviceFactory?.NewIsNormalLabjack ?? false) && SelectedDeviceType != null;
	public bool ShowLabJackRLYOUT => (DeviceFactory?.NewIsDigitalOutLabjack ?? false) && SelectedDeviceType != null;
	public bool ShowLabJackAINDiff => (DeviceFactory?.NewIsDifferential ?? false) && SelectedDeviceType != null;
	public bool ShowLetter => (DeviceFactory?.HasLetters ?? false) && SelectedDeviceType != null;
	public bool ShowUnit => (DeviceFactory?.NewHasUnit ?? false) && SelectedDeviceType != null;
	public bool ShowName => (DeviceFactory?.NewHasName ?? false) && SelectedDeviceType != null;
	public bool ShowSerialNumber => (DeviceFactory?.NewHasSerialNumber ?? false) && SelectedDeviceType != null;
	public bool ShowExistingGroup => (DeviceFactory?.NewHasExistingGroup ?? false) && SelectedDeviceType != null;
	/// <summary>
	/// This is an exact type comparison, so only PressureSensorFactory itself matches, together
	/// with sub-type key 4.
	/// </summary>
	public bool ShowVirtualSensor => DeviceFactory?.GetType() == typeof(PressureSensorFactory) && SelectedDeviceType?.Key == 4;

	private FactoryBase _deviceFactory;

	public FactoryBase DeviceFactory
	{
		get => _deviceFactory;
		set => SetAndNotify(ref _deviceFactory, value);
	}

	private KeyValuePair<int, string>? _selectedDeviceType;

	/// <summary>
	/// Resets the factory for the new key, using -1 when cleared. It rebuilds all lists only for a
	/// non-null value. DeviceFactory must already be set.
	/// </summary>
	public KeyValuePair<int, string>? SelectedDeviceType
	{
		get => _selectedDeviceType;
		set
		{
			SetAndNotify(ref _selectedDeviceType, value);
			DeviceFactory.ResetFromDeviceType(SelectedDeviceType?.Key ?? -1);
			if (value != null) UpdateFactory();
			// This also runs when the sub-type is cleared, so the port, baud and unit lists
			// reflect key -1.
			RefreshSerial();
			RefreshAllProperties();
		}
	}

	private ObservableCollection<KeyValuePair<int, string>> _devieTypes;

	public ObservableCollection<KeyValuePair<int, string>> DeviceTypes
	{
		get => _devieTypes;
		set => SetAndNotify(ref _devieTypes, value);
	}

	private USBDeviceInfo _selectedUsb;

	public USBDeviceInfo SelectedUsb
	{
		get => _selectedUsb;
		// Pushes the port name, or null when cleared, into the factory.
		set
		{
			SetAndNotify(ref _selectedUsb, value);
			DeviceFactory.SetCOM(_selectedUsb?.ComPort);
			ValidateDevice();
		}
	}

	private ObservableCollection<USBDeviceInfo> _availableUsbs;

	public ObservableCollection<USBDeviceInfo> AvailableUsbs
	{
		get => _availableUsbs;
		set => SetAndNotify(ref _availableUsbs, value);
	}

	private int _selectedBAUD;

	public int SelectedBAUD
	{
		get => _selectedBAUD;
		// The -1 written by ResetSelectedElements bypasses this setter and never reaches SetBAUD.
		set
		{
			SetAndNotify(ref _selectedBAUD, value);
			DeviceFactory.SetBAUD(_selectedBAUD);
			ValidateDevice();
		}
	}

	private ObservableCollection<int> _availableBaudRates;

	public ObservableCollection<int> AvailableBaudRates
	{
		get => _availableBaudRates;
		set => SetAndNotify(ref _availableBaudRates, value);
	}

	private string _selectedLetter;

	public string SelectedLetter
	{
		get => _selectedLetter;
		set
		{
			SetAndNotify(ref _selectedLetter, value);
			DeviceFactory.SetLetter(_selectedLetter);
		}
	}

	private ObservableCollection<string> _availableLetters;

	public ObservableCollection<string> AvailableLetters
	{
		get => _availableLetters;
		set => SetAndNotify(ref _availableLetters, value);
	}

	private int _selectedUnitNumber;

	public int SelectedUnitNumber
	{
		get => _selectedUnitNumber;
		set
		{
			SetAndNotify(ref _selectedUnitNumber, value);
			DeviceFactory.SetUnit(_selectedUnitNumber);
		}
	}

	private ObservableCollection<int> _availableUnitNumbers;

	public ObservableCollection<int> AvailableUnitNumbers
	{
		get => _availableUnitNumbers;
		set => SetAndNotify(ref _availableUnitNumbers, value);
	}

	private string _selectedName;

	public string SelectedName
	{
		get => _selectedName;
		set
		{
			SetAndNotify(ref _selectedName, value);
			DeviceFactory.SetName(_selectedName);
		}
	}

	private ObservableCollection<string> _availableNames;

	public ObservableCollection<string> AvailableNames
	{
		get => _availableNames;
		set => SetAndNotify(ref _availableNames, value);
	}

	private LabJackHost? _selectedLabJack;

	public LabJackHost? SelectedLabJack
	{
		get => _selectedLabJack;
		// The setter reads the new LabJack's lists and serial number, so it requires a non-null
		// value. ResetSelectedElements clears the field directly, so this code does not run then.
		// The AIN and diff selections are not cleared when the lists are replaced.
		set
		{
			SetAndNotify(ref _selectedLabJack, value);
			AvailableLabJackAINs = new ObservableCollection<string>(_selectedLabJack!.AnalogInListAvailable);
			AvailableLabJackAINDiff = new ObservableCollection<string>(_selectedLabJack!.LabJackAvailableAINDiffList);
			AvailableRelayPins = new ObservableCollection<RelayOut>(_selectedLabJack!.RelayOutPinListAvailable);
			DeviceFactory!.SetLabJackSerial(SelectedLabJack!.SerialNumber);
		}
	}

	private ObservableCollection<LabJackHost> _availableLabJacks;

	public ObservableCollection<LabJackHost> AvailableLabJacks
	{
		get => _availableLabJacks;
		set => SetAndNotify(ref _availableLabJacks, value);
	}

	private string _selectedLabJackAIN;

	public string SelectedLabJackAIN
	{
		get => _selectedLabJackAIN;
		set
		{
			SetAndNotify(ref _selectedLabJackAIN, value);
			DeviceFactory.SetLabJackAIN(_selectedLabJackAIN);
		}
	}

	private RelayOut? _selectedRelayOutPin;

	public RelayOut? SelectedRelayOutPin
	{
		get => _selectedRelayOutPin;
		// The pin is passed to the factory as the text form of the nullable RelayOut.
		set
		{
			SetAndNotify(ref _selectedRelayOutPin, value);
			DeviceFactory.SetLabJackRLYOUT(_selectedRelayOutPin.ToString());
		}
	}

	private ObservableCollection<string> _availableLabJackAINs;

	public ObservableCollection<string> AvailableLabJackAINs
	{
		get => _availableLabJackAINs;
		set => SetAndNotify(ref _availableLabJackAINs, value);
	}

	private string _selectedLabJackAINDiff;

	public string SelectedLabJackAINDiff
	{
		get => _selectedLabJackAINDiff;
		set
		{
			SetAndNotify(ref _selectedLabJackAINDiff, value);
			DeviceFactory.SetLabJackAINDiffString(_selectedLabJackAINDiff);
		}
	}

	private ObservableCollection<string> _availableLabJackAINDiff;

	public ObservableCollection<string> AvailableLabJackAINDiff
	{
		get => _availableLabJackAINDiff;
		set => SetAndNotify(ref _availableLabJackAINDiff, value);
	}

	private ObservableCollection<RelayOut> _availableRelayPins;

	public ObservableCollection<RelayOut> AvailableRelayPins
	{
		get => _availableRelayPins;
		set => SetAndNotify(ref _availableRelayPins, value);
	}

	private string _selectedSerialNumber;

	public string SelectedSerialNumber
	{
		get => _selectedSerialNumber;
		set
		{
			SetAndNotify(ref _selectedSerialNumber, value);
			DeviceFactory.SetSerialNumber(_selectedSerialNumber);
		}
	}

	private ObservableCollection<string> _availableSerialNumbers;

	public ObservableCollection<string> AvailableSerialNumbers
	{
		get => _availableSerialNumbers;
		set => SetAndNotify(ref _availableSerialNumbers, value);
	}

	private Device _selectedGroup;

	public Device SelectedGroup
	{
		get => _selectedGroup;
		// No selection is sent as int.MinValue, while the "[Create New Group]" placeholder sends
		// 0.
		set
		{
			SetAndNotify(ref _selectedGroup, value);
			DeviceFactory.SetGroupDeviceId(_selectedGroup?.DeviceId ?? int.MinValue);
		}
	}

	private ObservableCollection<Device> _availableGroups;

	public ObservableCollection<Device> AvailableGroups
	{
		get => _availableGroups;
		set => SetAndNotify(ref _availableGroups, value);
	}

	/// <summary>
	/// A new collection is built on every read, excluding whichever sensor is chosen as second.
	/// Example: connected IDs 1, 2 and 3 with second sensor 2 give 1 and 3 here.
	/// </summary>
	public ObservableCollection<IDeviceBase> AvailableFirstPressureSensors => new(
		HardwareAbstraction.Instance.ConnectedPressureSensors.Where(ps => ps.DeviceId != SecondVirtualSensor?.DeviceId).ToList());

	public ObservableCollection<IDeviceBase> AvailableSecondPressureSensors => new(
		HardwareAbstraction.Instance.ConnectedPressureSensors.Where(ps => ps.DeviceId != FirstVirtualSensor?.DeviceId)
			.ToList());

	private IDeviceBase? _firstVirtualSensor;

	public IDeviceBase? FirstVirtualSensor
	{
		get => _firstVirtualSensor;
		// Renotifies the opposite list so it drops this sensor. ConnectEnabled becomes true only
		// when both sensors are set, which is what ValidateDevice reads.
		set
		{
			SetAndNotify(ref _firstVirtualSensor, value);
			OnPropertyChanged(nameof(AvailableSecondPressureSensors));
			DeviceFactory.ConnectEnabled = FirstVirtualSensor != null && SecondVirtualSensor != null;
		}
	}

	private IDeviceBase? _secondVirtualSensor;

	public IDeviceBase? SecondVirtualSensor
	{
		get => _secondVirtualSensor;
		set
		{
			SetAndNotify(ref _secondVirtualSensor, value);
			OnPropertyChanged(nameof(AvailableFirstPressureSensors));
			DeviceFactory.ConnectEnabled = FirstVirtualSensor != null && SecondVirtualSensor != null;
		}
	}

	#endregion
}
