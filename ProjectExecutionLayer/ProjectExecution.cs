using GeneralServices;
using HardwareInterfaces;
using PortalWebServer.Api.Data.Entities;
using StorageAbstractionLayerPortal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CalsaLin
{
	/*
	 * This class is intended to be the API that the UI will use to communicate with the underlying code
	 * including Hardware, Database, and any datastructures
	 * 
	 * There are technically two hardware interfaces, the lower level one uses an abstraction of the hardware bus ports (ie USB, RS232, Ethernet)
	 * in order to allow us to talk with any device that might be connected to the internet.  The higher layer of the Hardware interface
	 * is an abstraction of the device to have common function calls regardless of the device manufacturer (ie CommonGetPressure())
	 * 
	 * Instance is used the get access to the ProjectExecution object, while the Constructor is private in order to prevent
	 * multiple instances.
	 * 
	 * HAL returns an object that represents all of the attached devices.  It can be used to determine the properties of each of the objects
	 * as well as issues commands - for hardware like pumps and pressure systems these would be things like moveToTargetSetpoint()
	 * Additionally, the HAL can do somethings similar to the database, in that each time a new device that is supported, it can generate a reference
	 * back to the object for use.
	 */
	public partial class ProjectExecution : NotifiableBase
	{
		/// <summary>
		/// Returns null when storage finds no chip with this ID. Callers must check for null.
		/// </summary>
		public static async Task<Chip> ValidateChip(long chipId)
		{
			Chip foundChip = await StorageAbstractionLayer.GetChip(chipId, StorageAbstractionLayer.ApiCancellationSource.Token);
			if (foundChip == null)
				return null;


			return foundChip;
		}

		public static ChipCarrier ValidateChipCarrier(long carrierId)
		{
			AuditLogger.Info($"You passed in: carrierId {carrierId}");
			return new ChipCarrier();
		}
		public static Wafer ValidateWafer(long waferId)
		{
			AuditLogger.Info($"You passed in: carrierId {waferId}");
			return new Wafer();
		}

		#region DB Container Object Properties
		private int? selectedClientId = null;
		/// <summary>
		/// Client ID and client object are kept in step. Each setter returns early when its value
		/// is unchanged, and that guard is what stops the two setters from calling each other
		/// forever.
		/// </summary>
		public int? SelectedClientId
		{
			get => selectedClientId;
			set
			{
				if (selectedClientId == value)
					return;

				SetAndNotify(ref selectedClientId, value);
				// Looking up by a null ID clears the client object along with the ID.
				SelectedClient = DatabaseContainer.GetClientById(value);
				UpdateProjectState();
			}
		}
		private Client selectedClient;
		public Client SelectedClient
		{
			get => selectedClient;
			set
			{
				if (selectedClient == value)
					return;

				// Push the new client's ID back first, so the ID and the object agree before
				// listeners are told about the object.
				if (SelectedClientId != value?.ClientId)
					SelectedClientId = value?.ClientId;

				SetAndNotify(ref selectedClient, value);
				UpdateProjectState();
			}
		}
		private Client currentClient;

		public Client CurrentClient
		{
			get => currentClient;
			set
			{
				SetAndNotify(ref currentClient, value);
				OnPropertyChanged(nameof(CurrentClientUri));
			}
		}
		/// <summary>
		/// With no current client the link ends at the list path, giving ".../portal/client/" with
		/// nothing after it.
		/// </summary>
		public Uri CurrentClientUri => new Uri(PortalURL + "/portal/client/" +
			(CurrentClient == null ? string.Empty : CurrentClient.ClientId.ToString()));

		/// <summary>
		/// This is set based on the ProjectID, but cannot be undone as the ProjectID is required
		/// </summary>
		private Contract currentContract;
		public Contract CurrentContract
		{
			get => currentContract;
			set
			{
				SetAndNotify(ref currentContract, value);
				OnPropertyChanged(nameof(CurrentContractUri));
			}
		}
		public Uri CurrentContractUri => new Uri(PortalURL + "/portal/Contract/" +
										 (CurrentContract == null ? string.Empty : CurrentContract.ContractId.ToString()));
		private int? selectedProjectId = null;
		/// <summary>
		/// Project ID and project object are paired the same way as client ID and client. The
		/// object is only reloaded when it does not already match the ID.
		/// </summary>
		public int? SelectedProjectId
		{
			get => selectedProjectId;
			set
			{
				if (selectedProjectId == value)
					return;

				SetAndNotify(ref selectedProjectId, value);
				if (SelectedProject?.ProjectId != value)
				{
					SelectedProject = DatabaseContainer.GetProjectById(value);
				}
				UpdateProjectState();
			}
		}
		private Project selectedProject;
		/// <summary>
		/// Choosing a project also selects the client that owns its contract. That means a non-null
		/// project must reference a contract that the container can find.
		/// </summary>
		public Project SelectedProject
		{
			get => selectedProject;
			set
			{
				if (selectedProject == value)
					return;

				// The ID is kept in step with the object whether or not an ID is already set.
				if (SelectedProjectId.HasValue)
				{
					if (SelectedProjectId != value?.ProjectId)
					{
						SelectedProjectId = value?.ProjectId;
					}
				}
				else
				{
					SelectedProjectId = value?.ProjectId;
				}

				if (value != null)
				{
					SelectedClientId = DatabaseContainer.GetContractById(value.ContractId).ClientId;
				}
				SetAndNotify(ref selectedProject, value);
				UpdateProjectState();
			}
		}

		private Project currentProject;
		public Project CurrentProject
		{
			get => currentProject;
			set
			{
				// A project arriving without its type is filled in from the container by type ID
				// before anyone is notified. Bound views can then read the type without a null
				// check.
				if (value != null && value.ProjectType == null)
				{
					value.ProjectType = DatabaseContainer.GetProjectTypeById(value.ProjectTypeId);
				}
				SetAndNotify(ref currentProject, value);
				OnPropertyChanged(nameof(CurrentProjectUri));
				// The contract link is notified here as well, since its URI is re-raised whenever
				// the current project changes.
				OnPropertyChanged(nameof(CurrentContractUri));
			}
		}
		public Uri CurrentProjectUri => new Uri(PortalURL + "/portal/project/" +
									 (CurrentProject == null ? string.Empty : CurrentProject.ProjectId.ToString()));

		public static DatabaseContainer DB => DatabaseContainer.Instance;

		#endregion
		#region HAL Singleton

		public static HardwareAbstraction HAL => HardwareAbstraction.Instance;
		#endregion

		#region Units
		private Units units;
		public Units Units
		{
			get => units;
			set
			{
				SetAndNotify(ref units, value);
			}
		}
		#endregion

		#region General System operation booleans
		/// <summary>
		/// Fired for every container property change. The first run and phase the container loads
		/// are adopted only when nothing is tracked yet, so a run already in progress is never
		/// replaced. Only the two flag names are then copied across.
		/// </summary>
		private void DBInitValuesSet(object sender, PropertyChangedEventArgs e)
		{
			if (CurrentRun == null && DB?.InitRun != null)
			{
				CurrentRun = DB?.InitRun;
			}
			if (CurrentPhase == null && DB?.InitPhase != null)
			{
				CurrentPhase = DB?.InitPhase;
			}
			if (e.PropertyName == nameof(Initialized))
			{
				Initialized = DB.Initialized;
			}
			else if (e.PropertyName == nameof(UpdatingFromDB))
			{
				UpdatingFromDB = DB.UpdatingFromDB;
			}

		}

		/// <summary>
		/// Indicates whether the ProjectExecution has loaded the configuration from the last bench it tracked
		/// </summary>
		public bool Initialized
		{
			get => initialized;
			set
			{
				SetAndNotify(ref initialized, value);
				// Both flags feed AllowNewPhaseOrOperator, so each change re-raises it for
				// bindings.
				OnPropertyChanged(nameof(AllowNewPhaseOrOperator));
			}
		}
		private bool initialized = false;

		public bool UpdatingFromDB
		{
			get => updatingFromDB;
			set
			{
				SetAndNotify(ref updatingFromDB, value);
				OnPropertyChanged(nameof(AllowNewPhaseOrOperator));
			}
		}
		private bool updatingFromDB = false;

		/// <summary>
		/// Copies the selected unit of one kind onto the bench and then saves the bench. When the
		/// bench already holds that unit the handler returns early, so echoes do not cause repeat
		/// writes. Unrelated property names also return before anything is saved.
		/// </summary>
		private void UnitsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (CurrentBench == null) return;
			if (e.PropertyName == nameof(Units.PressureUnitsSelected))
			{
				if (CurrentBench.ConfigUnitsPressure == Units.PressureUnitsSelected)
				{
					return;
				}
				CurrentBench.ConfigUnitsPressure = Units.PressureUnitsSelected;
			}
			else if (e.PropertyName == nameof(Units.VolumeUnitsSelected))
			{
				if (CurrentBench.ConfigUnitsVolume == Units.VolumeUnitsSelected)
				{
					return;
				}
				CurrentBench.ConfigUnitsVolume = Units.VolumeUnitsSelected;
			}
			else if (e.PropertyName == nameof(Units.TimeUnitsSelected))
			{
				if (CurrentBench.ConfigUnitsTime == Units.TimeUnitsSelected)
				{
					return;
				}
				CurrentBench.ConfigUnitsTime = Units.TimeUnitsSelected;
			}
			else if (e.PropertyName == nameof(Units.TemperatureUnitsSelected))
			{
				if (CurrentBench.ConfigUnitsTemperature == Units.TemperatureUnitsSelected)
				{
					return;
				}
				CurrentBench.ConfigUnitsTemperature = Units.TemperatureUnitsSelected;
			}
			else return;
			// Fire-and-forget save. The handler is not held up waiting for the database.
			_ = DB.UpdateBenchAsync(CurrentBench);
		}

		public bool IsLicensed { get; set; }
		/// <summary>
		/// Each system limit reported by the hardware layer is mirrored to the bench and saved at
		/// once. Unrelated property names change nothing.
		/// </summary>
		private void HALPropertiesChanged(object sender, PropertyChangedEventArgs e)
		{
			if (CurrentBench == null) return;
			if (e.PropertyName == nameof(HardwareAbstraction.MaxSystemFlow))
			{
				CurrentBench.SystemMaxFlow = HAL.MaxSystemFlow;
				_ = DB.UpdateBenchAsync(CurrentBench);
			}

			if (e.PropertyName == nameof(HardwareAbstraction.MaxSystemPressure))
			{
				CurrentBench.SystemMaxPressure = HAL.MaxSystemPressure;
				_ = DB.UpdateBenchAsync(CurrentBench);
			}

			if (e.PropertyName == nameof(HardwareAbstraction.MaxSystemTemperature))
			{
				CurrentBench.SystemMaxTemperature = HAL.MaxSystemTemperature;
				_ = DB.UpdateBenchAsync(CurrentBench);
			}
		}

		/// <summary>
		/// New phases or operators are allowed only once initialization is done, no database
		/// refresh is in progress and project changes are enabled.
		/// </summary>
		public bool AllowNewPhaseOrOperator => (!UpdatingFromDB && Initialized && EnableProjectChanges);

		#endregion

		private readonly string PortalURL = "https://portal.example";
		private string testPropertyValueText = null;
		public string TestPropertyValueText { get => testPropertyValueText; set => SetAndNotify(ref testPropertyValueText, value); }

		#region Bench/Employee
		private Bench selectedBench;
		private Bench currentBench;
		private Employee selectedEmployee;
		private Employee currentEmployee;
		private int? selectedBenchId = null;
		private int? selectedEmployeeId = null;
		#endregion

		#region Notes/Logs
		/// <summary>
		///  A bi-directional stopwatch for tracking how long it takes to extrude a sample.
		/// </summary>
		private readonly Stopwatch metaInfoStopwatch = new Stopwatch();

		/// <summary>
		/// The stopwatch should be displayed to the user, so that the user knows what it is doing currently.
		/// In general we should avoid calling this more than 4x/second (every 250ms).  Updating the UI can be
		/// a significant performance strain on the program
		/// </summary>
		private readonly DispatcherTimer metaInfoUpdateTimer = new DispatcherTimer();

		#endregion Notes/Logs

		#region Hardware
		private Thread _imageAcquisitionThread;
		private string _ImageStackName;
		private System.Drawing.Bitmap _liveImage;
		private bool _isForcedCameraDisconnectDetected;
		private Stopwatch _imageAcquisitionLoopTimer = new Stopwatch();
		private readonly object _imageAcquisitionLock = new object();
		private volatile bool _imageAcquisitionRunning = false;
		private ICamera runningCamera = null;
		private IMicroscope runningMicroscope = null;

		private DateTime stackStartTime = DateTime.MinValue;
		private long lastAcqErrorPrintElapse = 0;

		private LightSourceMode _lightSourceMode = LightSourceMode.Empty;

		private TimeSpan _imageAcquistionCadence = new TimeSpan(0, 0, 0, 0, 2000); // milliseconds

		private double secondTimeElapsed = 0;
		private double milliSecondTimeElapsed = 0;
		#endregion

		#region IS Automated Staging

		/// <summary>
		/// This tracks the index of the staging step that is selected, so that upon Save
		/// it can replace the old copy with the new copy.
		/// </summary>
		private int selectedAutomatedStagingStepIndex = 0;

		private AutoStagingStep _selectedStagingStep;
		private int _manuallySelectedStagingStepIndex;
		private AutostageSetup _selectedAutostageSetup;

		/// <summary>
		/// Pulls in all the autostaging steps for the associated chip, if present.
		/// If a recipe is selected, it will also pull in the autostaging steps for the recipe.
		/// </summary>
		private ObservableCollection<AutostageSetup> _availableAutostageSetups = [];
		private bool _isAutoStageErrorOccurred = false;
		private bool _isAutoTimeLapseRunning;
		private bool _isDisplayLiveFeed;
		private bool _isStopRequested;

		private double _autoStageTime = 0;
		private double _autoStagingLoopWaitTime = 0;
		private ushort _remainingLoops = 0;
		private ushort _loopCount = 0;
		private Stopwatch _loopRuntime = new Stopwatch();
		#endregion


		#region Recipes
		private int _imageAcqTimeDelay = 1500;
		private double _waitTimeRemaining;
		private bool _isCurrentlyWaiting;
		private bool _isImageAcqPaused;
		private bool _doesRecipeStartTimeLapse;
		private bool _doesRecipeTakeSnapshots;
		private bool _doesRecipeDoAutoStaging;
		private double _imageSaveRate;
		private Recipe _selectedRecipe;
		private RunRecipe _operatingRunRecipe;
		private bool ContinueCurrentPhase;
		private bool _isReadyToStart;
		private int _repeatedCount;
		private bool manualWaitInProgress;
		private ICommand _manualWaitContinueToNextStep;
		private bool _isRecipeOperating = false;
		private bool _isStopExecution = false;
		private bool isRecipeComplete = false;
		private bool _isSkipStep = false;
		private bool _isSkipPhase = false;
		private bool _isRecipePaused = false;
		private TimeSpan _pauseRemainingTime = TimeSpan.Zero;
		private bool _isPhaseRepeating = false;
		private ObservableCollection<IDeviceBase> _attachedRecipeDevices = new();
		private ObservableCollection<string> _recipeStartErrorList = new();
		private Dictionary<(int, int, string), int> RecipeSequences = new();
		private int PhaseRepetitions = 0;
		#endregion
		#region Run Outcome
		/// <summary>
		/// ID of the RunResult type
		/// </summary>
		private int? selectedRunResultTypeId = null;
		private RunResultType selectedRunResultType;
		private bool? runSuccess = null;
		private bool isRunNote = true;
		private bool enableNewRun;
		private bool enableFinishRun;
		private bool _enableProjectChanges;
		private bool enableNewPhase;
		private bool enableNewOperator;
		#endregion

		#region Phase Specific
		/// <summary>
		/// Each recipe-less step will use this ID to create samples for the run; if empty at the start of a step, it uses null instead.
		/// </summary>
		private int? selectedPhaseTypeId = null;
		private Phase currentPhase;
		private PhaseType selectedPhaseType;
		private PhaseType currentPhaseType;

		/// <summary>
		/// This is the list of available Recipe phases.  If a recipe is NOT selected, then then this is combined
		/// with the full phase list in order to give users the ability to build their own recipes.  Once a recipe is built
		/// then the user can save the list as a recipe which gets added to this set.
		/// </summary>
		private Dictionary<int, string> filteredPhaseTypeList = new();
		#endregion

		#region Run Specific
		/// <summary>
		/// There is an associated dropdown list of RunTypes and RunResultTypes associated with these two, will need to be able to constrain those to match
		/// the selected ProjectType when our ProjectType dropdown is implemented
		/// </summary>
		private int? selectedRunTypeId = null;
		private Run currentRun;
		private bool _isOutdatedRun;
		private RunType selectedRunType;
		private RunType currentRunType;
		private int? selectedTestId = null;
		private Test selectedTest;
		private Test currentTest;
		#endregion

		#region Samples/Test samples
		private TestSample _selectedTestSample;
		private int? _scannedRunSample;
		private TestChip _selectedTestChip;
		#endregion
		public IPump LastPump { get; set; } = null;
		public List<IPump> PausedPumpList { get; set; } = new();
		public ITemperatureController LastTemperatureController { get; set; } = null;
		private int currentPhaseSequenceNumber = 0;
		private string _recipeRunStatus = "No Recipe Selected";
		private string _recipeRunStatusColor = "White";
		private string _verifyCriteriaMet = "updating...";
		private string pauseContinueStep = "Pause Step Execution";
		private StepParameters currentStepParameters = null;

		/// <summary>
		/// Units are taken from the hardware layer before their change handler is attached, so this
		/// first assignment does not trigger a bench write.
		/// </summary>
		private ProjectExecution()
		{
			Stopwatch loadTimer = new Stopwatch();
			loadTimer.Start();

			Units = HAL.Units;

			Units.PropertyChanged += new PropertyChangedEventHandler(UnitsChanged);
			HAL.PropertyChanged += new PropertyChangedEventHandler(HALPropertiesChanged);

			#region DB Notifications
			DB.PropertyChanged += new PropertyChangedEventHandler(DBInitValuesSet);

			// The DB.New* methods will add run notes/run selections to the currently tracked run
			// in order to create these notes you will need to wait until the ID of the Run or the Run Phase is created
			DB.SAL.GotNewRunId += DBRunInserted;
			DB.SAL.GotNewPhaseId += DBPhaseInserted;

			#endregion DB Notifications
			#region Sample/Recipe Setup Commands

			ApplySampleCommand = new RelayCommand(async _ => await ApplyTestSampleToRun(),
								   c => SelectedTestSample != null, nameof(ApplySampleCommand));

			AddToRunSampleCommand = new RelayCommand(async sample => await AddToRunSample(sample), _ => true,
									nameof(AddToRunSampleCommand));
			RemoveFromRunSampleCommand = new RelayCommand(sample => RemoveFromRunSample(sample), _ => true,
									nameof(RemoveFromRunSampleCommand));
			#endregion

			/*
			// Reload Auto Staging --> Attempt to reload from database
			*/
			ReloadAutoStagingCommand = new RelayCommand(_ => ReloadAutoStaging(),
				c => CanReloadAutoStages, nameof(ReloadAutoStagingCommand));
			StartAutoStageTimeLapseCommand = new RelayCommand(async _ => await RunAutoStageTimeLapse(),
				c => CanStartAutoStaging, nameof(StartAutoStageTimeLapseCommand));
			StopAutoStageTimeLapseCommand = new RelayCommand(_ => RequestStopAutoStageTimeLapse(),
				c => IsAutoTimeLapseRunning, nameof(StopAutoStageTimeLapseCommand));

			DisplayLiveFeedCommand = new RelayCommand(async _ => await DisplayLiveFeed(), c => CanDisplayLiveFeed,
										nameof(DisplayLiveFeedCommand));

			#region Recipes

			StartRecipeCommand = new RelayCommand(async recipe => await StartRecipe(recipe),
						_ => !IsRecipeOperating, nameof(StartRecipeCommand));
			StopRecipeCommand = new RelayCommand(parameter => StopRecipe(parameter), _ => !IsRecipeComplete,
							nameof(StopRecipeCommand));
			ResumeRecipeCommand = new RelayCommand(_ => ResumeRecipe(),
							_ => IsRecipePaused && !IsRecipeComplete, nameof(ResumeRecipeCommand));
			PauseRecipeCommand = new RelayCommand(parameter => PauseRecipe(parameter),
							_ => !IsRecipePaused && !IsRecipeComplete, nameof(PauseRecipeCommand));
			SkipPhaseCommand = new RelayCommand(_ =>
				SkipPhase(), _ => !IsRecipeComplete, nameof(SkipPhaseCommand));
			SkipStepCommand = new RelayCommand(_ =>
				SkipStep(), _ => !IsRecipeComplete, nameof(SkipStepCommand));
			RestartRecipeSetupCommand = new RelayCommand(_ =>
				RestartRecipeSetup(), _ => IsRecipeOperating && IsRecipeComplete, nameof(RestartRecipeSetupCommand));

			#endregion Recipes
			// The database sync runs on an individual thread so that it doesn't overload the DB calls that we are trying to make within the bench synchronization.
			_ = Task.Run(() => BackgroundAutobenchSyncAsync());

			int timeToConstruct = (int)loadTimer.ElapsedMilliseconds;
			AuditLogger.Debug($"Project Execution Layer Construction Complete in {timeToConstruct}ms");
		}

		// Setting this to private means we (and others) can't create more than one instance
		public static ProjectExecution Instance => instance.Value; // Singleton Constructor handled automatically thread-safe

		/// <summary>
		/// The phase is first saved under a local ID. When storage reports its database ID, the
		/// tracked phase takes it so notes and links built afterwards point at the stored row.
		/// Events for other local IDs are ignored.
		/// </summary>
		private void DBPhaseInserted(object sender, NewIdInsertedEventArgs e)
		{
			if (CurrentPhase?.PhaseId == e.LocalId)
			{
				CurrentPhase.PhaseId = e.DatabaseId;
				AuditLogger.Debug($"Updating current PhaseId to {CurrentPhase.PhaseId}");
				OnPropertyChanged(nameof(CurrentPhase));
				OnPropertyChanged(nameof(CurrentPhaseListUri));
			}
		}

		/// <summary>
		/// Same swap as for phases: a tracked run with a matching local ID takes the database ID,
		/// and the run URI is re-notified so bindings pick up the new link.
		/// </summary>
		private void DBRunInserted(object sender, NewIdInsertedEventArgs e)
		{
			if (CurrentRun?.RunId == e.LocalId)
			{
				CurrentRun.RunId = e.DatabaseId;
				AuditLogger.Debug($"Updating current RunId to {CurrentRun.RunId}");
				OnPropertyChanged(nameof(CurrentRun));
				OnPropertyChanged(nameof(CurrentRunUri));
			}
		}

		/// <summary>
		/// Creates a run and its first phase only when no run is tracked yet; an existing run is
		/// left as is. The current bench is preferred, and the selected bench is used before one is
		/// loaded.
		/// </summary>
		public async void SetRunPhase()
		{
			if (CurrentRun == null)
			{
				Bench bench = CurrentBench ?? SelectedBench;
				CurrentRun = await DB.GetNewRunAndPhase(null, null, bench);
				CurrentPhase = CurrentRun?.Phase.FirstOrDefault();

				SetLogs();
			}
		}

		public GeneralServices.AdvancedSettings AdvancedSettings
		{
			get => _advancedSettings;
			set
			{
				SetAndNotify(ref _advancedSettings, value);
			}
		}

		private GeneralServices.AdvancedSettings _advancedSettings;

		/// <summary>
		/// Runs for the life of the process, once per second. Connection status is refreshed on
		/// every pass. Metadata, operation time and stats are skipped while there is no bench or
		/// the bench is offline, because the null-coalescing test treats a missing bench as
		/// offline.
		/// </summary>
		private async void BackgroundAutobenchSyncAsync()
		{
			// Start a backgrounded repeating sync with the bench
			while (true)
			{
				await Task.Delay(1000);
				RefreshLogConnectionStatus();
				if (!CurrentBench?.Online ?? true)
					continue;
				CurrentBench?.SetMetadata();

				CurrentBench?.DB_SynchronizeBenchOperationTime();
				UpdateBenchStats();
			}
		}

		/// <summary>
		/// The device is only looked up and saved when it has a database ID. Otherwise a warning
		/// naming its nickname is logged and nothing is written.
		/// </summary>
		private static async void UpdateDeviceBaseByDeviceId(IDeviceBase device)
		{
			if (device.DeviceId.HasValue)
			{
				Device dbDevice = await DatabaseContainer.CacheFirstGetDeviceByDeviceId((int)device.DeviceId!);
				_ = DatabaseContainer.UpdateDeviceAsync(dbDevice);
			}
			else
			{
				AuditLogger.Warning("ProjectExecution: Device does not have DeviceId: " + device.Nickname);
			}
		}

		/// <summary>
		/// Records the highest reading across all connected devices of each kind. Each maximum
		/// starts at 0, so a bench with no devices of a kind, or only negative readings, reports 0.
		/// </summary>
		private void UpdateBenchStats()
		{
			double currentHighestPressure = 0;
			double currentHighestTemp = 0;
			double currentHighestFlow = 0;

			foreach (IPressureSensor pressureSensor in HAL.ConnectedPressureSensors)
			{
				currentHighestPressure = Math.Max(currentHighestPressure, pressureSensor.Pressure);
			}

			foreach (IPump pump in HAL.ConnectedPumps)
			{
				// Flow is compared by magnitude, so a pump running in reverse at -5 counts the
				// same as one at +5.
				currentHighestFlow = Math.Max(currentHighestFlow, Math.Abs(pump.Flow));
			}

			foreach (ITemperatureController tempCon in HAL.ConnectedTemperatureControllers)
			{
				// Readings above 3000, NaN or infinite are replaced by -300. Against a starting
				// value of 0 that can never win, so one bad controller cannot push the recorded
				// maximum to a meaningless value. For example, readings 25, NaN and 4000 give 25.
				currentHighestTemp = Math.Max(currentHighestTemp,
					tempCon.Temperature > 3000 || double.IsNaN(tempCon.Temperature) ||
					double.IsInfinity(tempCon.Temperature) || double.IsNegativeInfinity(tempCon.Temperature)
						? -300
						: // So that when a Temperature Controller is set to 'some reasonable temp' it is recorded
						tempCon.Temperature);
			}

			// The maxima are computed before this check, but nothing is stored until a bench
			// exists.
			if (CurrentBench == null)
			{
				AuditLogger.Notice($"ProjectExecution: Bench is not yet loaded");
				return;
			}
			else
			{
				CurrentBench.CurrentHighestFlow = currentHighestFlow;
				CurrentBench.CurrentHighestPressure = currentHighestPressure;
				CurrentBench.CurrentHighestTemperature = currentHighestTemp;
				// Free space comes from the main drive of this machine, not from a device.
				CurrentBench.CurrentFreeSpace = HALib.GetHumanReadableMainDriveFreeSpace();
			}
		}

		#region Notes

		/// <summary>
		/// Since numerous classes are built around the concept of a note, 
		/// we apply the multi-model pattern for our notes, with a different class
		/// for each type of note that is compatible with a note.
		///
		/// To keep from adding a new line of code for each new note type,
		/// we use reflection to auto-magically find the appropriate class
		/// and populate the properties to link to the hierarchy from the code
		/// instead of from the UI.
		/// </summary>
		public IEnumerable<INoteLookup> CreateReferenceNoteList(
			Note noteToReference,
			IEnumerable<IDeviceBase> attachedDevices = null,
			IEnumerable<object> attachedSamples = null)
		{
			//Scan the storage assembly for compatible types and populate
			//a list from within the method.
			List<INoteLookup> retNoteList = [];

			// Every concrete INoteLookup type in the storage assembly gets one instance per call.
			// A type with no public parameterless constructor would therefore fail here.
			IEnumerable<Type> noteTypes =
				from t in Assembly.GetAssembly(typeof(StorageAbstractionLayer)).GetTypes()
				where !t.IsInterface && t.IsAssignableTo(typeof(INoteLookup))
				select t;
			foreach (Type noteType in noteTypes)
			{
				INoteLookup ptrNote =
					Activator.CreateInstance(noteType) as INoteLookup ;
				// The shared note and its ID are set on every instance before the switch decides
				// whether to keep it.
				ptrNote.Note = noteToReference;
				ptrNote.NoteId = noteToReference.NoteId;
				// Matching is by simple type name, so renaming a note class silently moves it to
				// the default branch and it is dropped.
				switch (noteType.Name)
				{
				// Each linked type is kept only when its target entity is present. A missing
				// target makes continue skip the add below.
				case "BenchNote":
                {
                        if (CurrentBench == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((BenchNote)ptrNote).Bench = CurrentBench;
                        ((BenchNote)ptrNote).BenchId = CurrentBench.BenchId;
                        break;
                }
				case "ChipNote":
                {
                        if (CurrentChip == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((ChipNote)ptrNote).Chip = CurrentChip;
                        ((ChipNote)ptrNote).ChipId = CurrentChip.ChipId;
                        break;
                }

				case "ClientNote":
                {
                        if (CurrentClient == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((ClientNote)ptrNote).Client = CurrentClient;
                        ((ClientNote)ptrNote).ClientId = CurrentClient.ClientId;
                        break;
                }

				case "ContractNote":
                {
                        if (CurrentContract == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((ContractNote)ptrNote).Contract = CurrentContract;
                        ((ContractNote)ptrNote).ContractId = CurrentContract.ContractId;
                        break;
                }

				// These types are never linked from here, even when devices are passed in.
				case "DeviceNote":
					ptrNote = null;
					continue;
				case "PhaseNote":
                {
                        if (CurrentPhase == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((PhaseNote)ptrNote).Phase = CurrentPhase;
                        ((PhaseNote)ptrNote).PhaseId = CurrentPhase.PhaseId;
                        break;
                }

				case "ProjectNote":
                {
                        if (CurrentProject == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((ProjectNote)ptrNote).Project = CurrentProject;
                        ((ProjectNote)ptrNote).ProjectId = CurrentProject.ProjectId;
                        break;
                }

				case "RunNote":
                {
                        if (CurrentRun == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((RunNote)ptrNote).Run = CurrentRun;
                        ((RunNote)ptrNote).RunId = CurrentRun.RunId;
                        break;
                }

				// Sample-based notes are kept only when at least one sample is supplied, but no
				// sample is assigned to them in this method.
				case "PreparedSampleNote":
					if (attachedSamples is null ||
						!attachedSamples.Any())
					{
						ptrNote = null;
						continue;
					}
					break;
				case "SampleNote":
					if (attachedSamples is null ||
						!attachedSamples.Any())
					{
						ptrNote = null;
						continue;
					}
					break;
				case "TargetSampleNote":
					if (attachedSamples is null ||
						!attachedSamples.Any())
					{
						ptrNote = null;
						continue;
					}
					break;
				case "TestNote":
                {
                        if (CurrentTest == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((TestNote)ptrNote).Test = CurrentTest;
                        ((TestNote)ptrNote).TestId = CurrentTest.TestId;
                        break;
                }

				// Wafer and fabrication round are reached through the current chip, so without a
				// chip neither note is produced.
				case "WaferNote":
                {
                        if (CurrentChip?.Wafer == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((WaferNote)ptrNote).Wafer = CurrentChip.Wafer;
                        ((WaferNote)ptrNote).WaferId = CurrentChip.Wafer.WaferId;
                        break;
                }

				case "FabricationRoundNote":
                {
                        if (CurrentChip?.Wafer?.FabricationRound == null)
                        {
                            ptrNote = null;
                            continue;
                        }

                        ((FabricationRoundNote)ptrNote).FabricationRound = CurrentChip.Wafer.FabricationRound;
                        ((FabricationRoundNote)ptrNote).FabricationRoundId =
                            CurrentChip.Wafer.FabricationRound.FabricationRoundId;
                        break;
                }

				case "ImageStorageNote":
					ptrNote = null;
					continue;
				case "DeviceCalibrationNote":
					ptrNote = null;
					continue;
				case "GeologyNote":
					ptrNote = null;
					continue;
				case "FormationNote":
					ptrNote = null;
					continue;
				case "FileStorageNote":
					ptrNote = null;
					continue;
				// Unknown note types are dropped. Nothing is added for a type this switch does not
				// name.
				default:
					ptrNote = null;
					break;
				}

				// A null here means the type was rejected. Every accepted type is added exactly
				// once.
				if (ptrNote != null)
					retNoteList.Add(ptrNote);
			}

			return retNoteList;
		}

		#endregion
	}
}
