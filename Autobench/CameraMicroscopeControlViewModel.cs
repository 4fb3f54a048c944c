/*
 * View model that lets a WPF view drive one microscope's filter cube, objective, XY stage and Z
 * stage, plus the first connected light source. It follows the first entry of
 * HardwareAbstraction's connected microscope list and picks that entry again whenever the list
 * changes. Its computed properties are refreshed after every command, on every connection or
 * microscope property change, and by a timer every second. Changes to a cube's intensity or an
 * objective's Z replace that tuple in the configured list on the dispatcher thread. The selected
 * cube, XY position and objective become an AutoStagingStep appended to the selected autostage
 * setup, and two saved XY points can be expanded into evenly spaced intermediate points.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GeneralServices;
using CalsaLin;

namespace Autobench;

public class CameraMicroscopeControlViewModel : NotifiableBase
{
	#region Fields

	/// <summary>
	/// Captured at construction; the list edits in ChangeLightIntensity and
	/// UpdateZObjectivePosition run through its Invoke.
	/// </summary>
	private readonly Dispatcher _dispatcher;
	/// <summary>
	/// Calls UpdateUIBindings on a thread-pool thread, first after 2000 ms and then every 1000 ms,
	/// until Dispose disposes it.
	/// </summary>
	private readonly Timer       updateTimer;

	/// <summary>
	/// By use, Item1 is the position passed to MoveFilterCube, Item2 a name matched against
	/// FilterCubeLightPositions keys, and Item3 the intensity applied when the cube is chosen.
	/// </summary>
	private Tuple<int, string, double>            _selectedCube;
	/// <summary>
	/// By use, Item1 is the position passed to MoveObjective, Item2 a display name, and Item3 the Z
	/// position set when the objective is chosen.
	/// </summary>
	private Tuple<int, string, double>            _selectedObjective;
	/// <summary>
	/// Item1 is the position's key; Item2 and Item3 are its X and Y coordinates.
	/// </summary>
	private Tuple<string, double, double>         _selectedXYPosition;
	private int                                   _lightIntensity;
	/// <summary>
	/// Makes Dispose do its work once; later calls do nothing.
	/// </summary>
	private bool                                  disposed              = false;
	/// <summary>
	/// How many intermediate points GenerateXyStages inserts; the setter keeps it within 1 to 12.
	/// </summary>
	private int                                   _stageGenerationCount = 1;
	private IMicroscope                           _connectedMicroscope;

	#endregion

	#region Properties

	public Tuple<int, string, double> SelectedCube
	{
		get => _selectedCube;
		set => SetAndNotify(ref _selectedCube, value);
	}

	public Tuple<int, string, double> SelectedObjective
	{
		get => _selectedObjective;
		set => SetAndNotify(ref _selectedObjective, value);
	}

	public Tuple<string, double, double> SelectedXYPosition
	{
		get => _selectedXYPosition;
		set => SetAndNotify(ref _selectedXYPosition, value);
	}

	public int LightIntensity
	{
		get => _lightIntensity;
		set => SetAndNotify(ref _lightIntensity, value);
	}

	/// <summary>
	/// Lists and Can flags all read through this microscope, so storing a new one re-raises them
	/// all.
	/// </summary>
	public IMicroscope ConnectedMicroscope
	{
		get => _connectedMicroscope;
		set
		{
			SetAndNotify(ref _connectedMicroscope, value);
			UpdateUIBindings();
		}
	}

	/// <summary>
	/// UpdateUIBindings raises no change for this static property, so the view sees its value only
	/// when the binding reads it.
	/// </summary>
	public static bool CanChangeLightIntensity => HardwareAbstraction.Instance.ConnectedLightSources.Any();

	public bool IsStageControlEnabled { get; set; } = false;

	public int StageGenerationCount
	{
		get => _stageGenerationCount;
		set
		{
			// A rejected value still raises a change so a bound control that already shows it
			// reads back the stored value. Example: at 12, an increment tries 13, the setter
			// notifies and 12 stays.
			if(value < 1 || value > 12)
			{
				OnPropertyChanged(nameof(StageGenerationCount));
				return;
			}

			SetAndNotify(ref _stageGenerationCount, value);
		}
	}

	/// <summary>
	/// The comparisons with true turn a null from any missing link into false, so it needs a
	/// connected slider and at least one configured cube.
	/// </summary>
	public bool CanChangeFilterCube => ConnectedMicroscope?.CubeSlider?.IsConnected == true && ConnectedMicroscope.CubeSlider?.ConfiguredCubeList.Any() == true;

	public bool CanChangeObjective => ConnectedMicroscope?.ObjectiveTurret?.IsConnected == true && ConnectedMicroscope.ObjectiveTurret?.ConfiguredObjectiveList.Any() == true;

	public bool CanControlXYStage => ConnectedMicroscope?.XYStage?.IsConnected == true;

	public bool CanChangedXYPosition => ConnectedMicroscope?.XYStage?.IsConnected == true;

	public bool CanSaveXYPosition => ConnectedMicroscope?.XYStage?.IsConnected == true;

	public bool CanChangeZAxis => ConnectedMicroscope?.ZStage?.IsConnected == true;

	/// <summary>
	/// Reads ProjectExecution state that can change outside this class; UpdateUIBindings raises it
	/// on each timer tick.
	/// </summary>
	public bool CanAddToAutostaging => SelectedCube != null && SelectedXYPosition != null && ProjectExecution.Instance.SelectedAutostageSetup != null;

	/// <summary>
	/// Exactly two saved positions are required because GenerateXyStages uses them as the two ends
	/// of a line.
	/// </summary>
	public bool CanGenerateStages => CanControlXYStage && ConnectedMicroscope?.XYStage?.ConfiguredXYList.Count == 2;

	/// <summary>
	/// With no setup selected this reads "Add to Autostage Setup".
	/// </summary>
	public string AddToSetupText => $"Add to {ProjectExecution.Instance.SelectedAutostageSetup?.Name ?? "Autostage Setup"}";

	/// <summary>
	/// Null when there is no microscope or cube slider.
	/// </summary>
	public ObservableCollection<Tuple<int, string, double>> CubeList => ConnectedMicroscope?.CubeSlider?.ConfiguredCubeList;

	public ObservableCollection<Tuple<int, string, double>> ObjectiveList => ConnectedMicroscope?.ObjectiveTurret?.ConfiguredObjectiveList;

	public ObservableCollection<Tuple<string, double, double>> XYPositionList => ConnectedMicroscope?.XYStage?.ConfiguredXYList;

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Change Microscope Filter Cube")]
	public RelayCommand ChangeFilterCubeCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Change Microscope Objective Lens")]
	public RelayCommand ChangeObjectiveCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Change Cube Light Intensity")]
	public RelayCommand ChangeLightIntensityCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Change Microscope XY Position")]
	public RelayCommand ChangeXYPositionCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Change Microscope Z Position")]
	public RelayCommand ChangeZPositionCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Save New Microscope XY Position")]
	public RelayCommand SaveXYPositionCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Update Object Z Position")]
	public RelayCommand UpdateZObjectivePositionCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Delete Microscope XY Position")]
	public RelayCommand DeleteXYPositionCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.INFORMATION, Message = "CameraMicroscopeControlViewModel : Add To Autostaging")]
	public RelayCommand AddToAutostagingCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.DEBUG, Message = "CameraMicroscopeControlViewModel : Increment Stage Generation count")]
	public RelayCommand IncrementAdjustmentCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.DEBUG, Message = "CameraMicroscopeControlViewModel : Decrement Stage Generation count")]
	public RelayCommand DecrementAdjustmentCommand { get; set; }

	[Loggable(Severity = LoggingSeverity.DEBUG, Message = "CameraMicroscopeControlViewModel : Generate interpolated XY Stage positions")]
	public RelayCommand GenerateXyStagesCommand { get; set; }



	#endregion

	#region Constructor

	public CameraMicroscopeControlViewModel()
	{
		// Taken from the constructing thread, so the later Invoke calls run their list edits on
		// that thread.
		_dispatcher = Dispatcher.CurrentDispatcher;
		// The constructor does not call UpdateMicroscopeStatus, so ConnectedMicroscope stays null
		// until this collection raises a change.
		HardwareAbstraction.Instance.ConnectedMicroscopes.CollectionChanged += HAL_MicroscopeConnectionChanged;

		updateTimer = new Timer(_ => UpdateUIBindings(), null, 2000, 1000);
	}

	#endregion

	#region Destructor

	/// <summary>
	/// The unsubscribing and timer disposal run only when disposing is true; a call with false just
	/// sets the flag.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if(!disposed)
		{
			if(disposing)
			{
				base.Dispose(true);
				// Removes the singleton's reference to this handler so its collection changes no
				// longer reach this object.
				HardwareAbstraction.Instance.ConnectedMicroscopes.CollectionChanged -= HAL_MicroscopeConnectionChanged;
				if(ConnectedMicroscope != null)
				{
					ConnectedMicroscope.PropertyChanged -= ConnectedMicroscope_PropertyChanged;
				}

				updateTimer.Dispose();
			}

			disposed = true;
		}
	}

	#endregion

	/// <summary>
	/// Each command's can-execute check requires the device it drives, and the last argument is the
	/// name handed to RelayCommand.
	/// </summary>
	protected override void CreateCommands()
	{
		base.CreateCommands();
		ChangeFilterCubeCommand          = new RelayCommand(ex => ChangeFilterCube(),                                                                   p => ConnectedMicroscope?.CubeSlider != null,                            "ChangeFilterCubeCommand");
		ChangeObjectiveCommand           = new RelayCommand(ex => ChangeObjective(),                                                                    p => ConnectedMicroscope?.ObjectiveTurret != null,                       "ChangeObjectiveCommand");
		ChangeXYPositionCommand          = new RelayCommand(ex => ChangeXYPosition(ex),                                                                 p => ConnectedMicroscope?.XYStage != null,                               "ChangeXYPositionCommand");
		ChangeZPositionCommand           = new RelayCommand(ex => ChangeZPosition(ex),                                                                    p => ConnectedMicroscope?.ZStage != null,                                "ChangeZPositionCommand");
		ChangeLightIntensityCommand      = new RelayCommand(async ex => await ChangeLightIntensity(),                                                   p => HardwareAbstraction.Instance.ConnectedLightSources.Any(),           nameof(ChangeLightIntensityCommand));
		SaveXYPositionCommand            = new RelayCommand(ex => SaveXYPosition(ex),                                                                   p => ConnectedMicroscope?.XYStage != null,                               nameof(SaveXYPositionCommand));
		UpdateZObjectivePositionCommand  = new RelayCommand(ex => UpdateZObjectivePosition(),                                                           p => ConnectedMicroscope?.ObjectiveTurret != null && ConnectedMicroscope?.ZStage != null, nameof(UpdateZObjectivePositionCommand));
		DeleteXYPositionCommand          = new RelayCommand(ex => DeleteXYPosition(ex),                                                                 p => ConnectedMicroscope?.XYStage != null,                               "DeleteXYPositionCommand");
		// Uses the same CanAddToAutostaging value the view binds to.
		AddToAutostagingCommand          = new RelayCommand(async ex => await AddToAutostaging(),                                                       p => CanAddToAutostaging,                         "AddToAutostagingCommand");
		IncrementAdjustmentCommand       = new RelayCommand(i => IncrementStageGeneration(),                                                            p => ConnectedMicroscope?.XYStage != null,                               "IncrementAdjustmentCommand");
		DecrementAdjustmentCommand       = new RelayCommand(_ => DecrementStageGeneration(),                                                            p => ConnectedMicroscope?.XYStage != null,                               "DecrementAdjustmentCommand");
		GenerateXyStagesCommand          = new RelayCommand(_ => GenerateXyStages(),                                                                    p => ConnectedMicroscope?.XYStage != null,                               nameof(GenerateXyStagesCommand));
	}

	#region Events

	/// <summary>
	/// Any change to the connected list picks the microscope again before the bindings are
	/// refreshed.
	/// </summary>
	private void HAL_MicroscopeConnectionChanged(object sender, EventArgs e)
	{
		UpdateMicroscopeStatus();
		UpdateUIBindings();
	}

	#endregion

	#region Methods

	/// <summary>
	/// Raises a change for each computed property so bindings read again through the current
	/// microscope.
	/// </summary>
	private void UpdateUIBindings()
	{
		OnPropertyChanged(nameof(AddToSetupText));
		OnPropertyChanged(nameof(CubeList));
		OnPropertyChanged(nameof(CanChangeFilterCube));
		OnPropertyChanged(nameof(ObjectiveList));
		OnPropertyChanged(nameof(CanChangeObjective));
		OnPropertyChanged(nameof(CanChangedXYPosition));
		OnPropertyChanged(nameof(CanSaveXYPosition));
		OnPropertyChanged(nameof(XYPositionList));
		OnPropertyChanged(nameof(CanAddToAutostaging));
		OnPropertyChanged(nameof(CanGenerateStages));
	}

	/// <summary>
	/// Tuples are immutable, so the selected cube's list entry is replaced with one that carries
	/// LightIntensity, and the value is then sent to the light source. Example: (2, name, 40) with
	/// LightIntensity 65 becomes (2, name, 65) at the same index.
	/// </summary>
	private async Task ChangeLightIntensity()
	{
		if(!HardwareAbstraction.Instance.ConnectedLightSources.Any() || ConnectedMicroscope?.CubeSlider?.ConfiguredCubeList == null) return;

		// Found before Invoke; -1 when the selected cube is not in the list, in which case the
		// list is left alone but the light source is still set.
		int cubeIndex = ConnectedMicroscope?.CubeSlider.ConfiguredCubeList.IndexOf(SelectedCube) ?? -1;

		_dispatcher.Invoke(() =>
		{
			if(SelectedCube == null) return;
			Tuple<int, string, double> cubeReplacement = new Tuple<int, string, double>(SelectedCube.Item1, SelectedCube.Item2, LightIntensity);

			if(cubeIndex >= 0)
			{
				ConnectedMicroscope.CubeSlider.ConfiguredCubeList[cubeIndex] = cubeReplacement;
				// Reading the new entry back keeps SelectedCube the same object as the list item,
				// so later IndexOf calls find it.
				SelectedCube                                                 = ConnectedMicroscope.CubeSlider.ConfiguredCubeList[cubeIndex];
				// Raises the slider's property change for the list in addition to the collection's
				// own replace event.
				ConnectedMicroscope.CubeSlider.OnPropertyChanged(nameof(ConnectedMicroscope.CubeSlider.ConfiguredCubeList));
			}
		});

		// Only index 0 is driven when several light sources are connected.
		HardwareAbstraction.Instance.ConnectedLightSources[0].SetIntensity(LightIntensity);

		await Task.CompletedTask;
	}

	/// <summary>
	/// Moves the slider, then applies the cube's stored intensity to the first light source and
	/// mirrors it in LightIntensity. The cast truncates, so 42.7 becomes 42.
	/// </summary>
	private void ChangeFilterCube()
	{
		AuditLogger.Debug($"Change Filter Cube [{SelectedCube?.Item1}]");
		// Passes null when nothing is selected; MoveFilterCube decides what that does.
		ConnectedMicroscope?.CubeSlider?.MoveFilterCube(SelectedCube?.Item1);

		if(HardwareAbstraction.Instance.ConnectedLightSources.Any() && SelectedCube != null)
		{
			HardwareAbstraction.Instance.ConnectedLightSources[0].SetIntensity((int)SelectedCube.Item3);
			LightIntensity = (int)SelectedCube.Item3;
		}

		UpdateUIBindings();
	}

	/// <summary>
	/// The Z move after the turret move returns the stage to the Z stored for that objective, which
	/// UpdateZObjectivePosition records.
	/// </summary>
	private void ChangeObjective()
	{
		if(SelectedObjective == null) return;

		AuditLogger.Debug($"Change Objective [{SelectedObjective?.Item1}]. Set Z [{SelectedObjective?.Item3}]");
		ConnectedMicroscope?.ObjectiveTurret?.MoveObjective(SelectedObjective?.Item1);
		ConnectedMicroscope?.ZStage?.SetAbsZPosition(SelectedObjective?.Item3);
		UpdateUIBindings();
	}

	/// <summary>
	/// The command parameter goes to the stage unchanged.
	/// </summary>
	private void ChangeXYPosition(object sender)
	{
		ConnectedMicroscope?.XYStage?.ChangeXYPosition(sender);
		UpdateUIBindings();
	}

	private void SaveXYPosition(object sender)
	{
		ConnectedMicroscope?.XYStage?.SaveXYPosition(sender);
		UpdateUIBindings();
	}

	private void DeleteXYPosition(object sender)
	{
		ConnectedMicroscope?.XYStage?.DeleteXYPosition(sender);
		UpdateUIBindings();
	}

	/// <summary>
	/// With no Z stage or a null parameter nothing moves.
	/// </summary>
	private void ChangeZPosition(object z)
	{
		if(ConnectedMicroscope?.ZStage == null || z == null) return;

		AuditLogger.Debug("Change Z Location.");
		ConnectedMicroscope.ZStage.SetAbsZPosition(z);
	}

	/// <summary>
	/// Stores the stage's current Z in the selected objective's entry so a later ChangeObjective
	/// returns to it; returns early without a turret, Z stage or selection.
	/// </summary>
	private void UpdateZObjectivePosition()
	{
		if(ConnectedMicroscope?.ObjectiveTurret == null || ConnectedMicroscope?.ZStage == null || SelectedObjective == null) return;

		int objIndex = ConnectedMicroscope?.ObjectiveTurret.ConfiguredObjectiveList.IndexOf(SelectedObjective) ?? -1;

		_dispatcher.Invoke(() =>
		{
			// CurrentZPosition is read when the dispatcher runs this, not when the command starts.
			Tuple<int, string, double> objReplacement = new Tuple<int, string, double>(SelectedObjective.Item1, SelectedObjective.Item2, ConnectedMicroscope.ZStage.CurrentZPosition);

			if(objIndex >= 0)
			{
				AuditLogger.Debug($"Update Objective and/or Z Position [{objReplacement}]");

				ConnectedMicroscope.ObjectiveTurret.ConfiguredObjectiveList[objIndex] = objReplacement;
				// Reading the entry back keeps SelectedObjective the same object as the list item
				// for later IndexOf calls.
				SelectedObjective = ConnectedMicroscope.ObjectiveTurret.ConfiguredObjectiveList[objIndex];
				ConnectedMicroscope.ObjectiveTurret.OnPropertyChanged(nameof(ConnectedMicroscope.ObjectiveTurret.ConfiguredObjectiveList));
			}
		});
	}

	/// <summary>
	/// Detaches from the old microscope, disposes it if the connected list is empty, takes the
	/// first connected one, matches the selections to its current positions, and subscribes to it
	/// again.
	/// </summary>
	private void UpdateMicroscopeStatus()
	{
		AuditLogger.Debug("Update Microscope Status.");

		if(ConnectedMicroscope != null)
			ConnectedMicroscope.PropertyChanged -= ConnectedMicroscope_PropertyChanged;

		// Handle missing disconnect
		if(!HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
		{
			ConnectedMicroscope?.Dispose();
			ConnectedMicroscope = null;
		}

		// The setter runs UpdateUIBindings, so CubeList and ObjectiveList below already read from
		// the new microscope.
		ConnectedMicroscope = HardwareAbstraction.Instance.ConnectedMicroscopes.FirstOrDefault();

		if(ConnectedMicroscope != null)
		{
			int objPos  = ConnectedMicroscope?.ObjectiveTurret?.CurrentObjectivePosition ?? -1;
			int cubePos = ConnectedMicroscope?.CubeSlider?.CurrentCubePosition ?? -1;

			// A position of -1 means unknown and selects the first entry; otherwise the entry
			// whose Item1 equals the position, or null if none does. Example: cubePos 3 picks the
			// tuple with Item1 3.
			SelectedCube      = cubePos < 0 ? CubeList?.FirstOrDefault() : CubeList?.FirstOrDefault(x => x.Item1 == cubePos);
			SelectedObjective = objPos < 0 ? ObjectiveList?.FirstOrDefault() : ObjectiveList?.FirstOrDefault(x => x.Item1 == objPos);

			// The handler was detached from the previous microscope above, so it is attached once.
			ConnectedMicroscope.PropertyChanged += ConnectedMicroscope_PropertyChanged;
		}
	}

	private void ConnectedMicroscope_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		UpdateUIBindings();
	}

	/// <summary>
	/// Cube, XY position and setup are required, and a missing one is logged and ends the call. The
	/// objective is optional: without it, ZObjectiveKey and ZObjectiveValue are null and
	/// ZObjectiveText is "N/A".
	/// </summary>
	private async Task AddToAutostaging()
	{
		AuditLogger.Debug("Add To Autostaging.");

		if(SelectedCube == null || SelectedXYPosition == null)
		{
			ErrorLogger.Error("Cannot add to autostaging, missing selected Cube or XY position", null, "MICROSCOPE");
			return;
		}

		if(ProjectExecution.Instance.SelectedAutostageSetup == null)
		{
			ErrorLogger.Error("Cannot add to autostaging, no Autostage setup selected", null, "MICROSCOPE");
			return;
		}

		try
		{
			// Position minus one is passed to ExcelColumnNameFromInt, so cube position 1 passes 0.
			string cubeLetter = HALib.ExcelColumnNameFromInt(SelectedCube.Item1 - 1);

			var cube = ConnectedMicroscope?.FilterCubeLightPositions.FirstOrDefault(x => x.Key == SelectedCube.Item2);
			var objLetter = "";
			if (SelectedObjective != null)
			{
					objLetter = HALib.ExcelColumnNameFromInt(SelectedObjective.Item1 - 1);
			}
			// Note the value orders: CubeLightValue is (position, intensity), but ZObjectiveValue
			// is (Z, position).
			ProjectExecution.Instance.SelectedAutostageSetup.AutostageSteps.Add(
					new AutoStagingStep
					{
							XYLocationKey = SelectedXYPosition.Item1,
							XyLocationValue = new Tuple<double, double>(SelectedXYPosition.Item2, SelectedXYPosition.Item3),
							XYLocationText = $"{SelectedXYPosition.Item2},{SelectedXYPosition.Item3}",

							CubeLightKey = cubeLetter,
							CubeLightValue = new Tuple<double, double>(SelectedCube.Item1, SelectedCube.Item3),
							CubeLightText = $"{SelectedCube.Item2} : {SelectedCube.Item3}%",

							ZObjectiveKey = string.IsNullOrEmpty(objLetter) ? null : objLetter,
							ZObjectiveValue = string.IsNullOrEmpty(objLetter) ? null : new Tuple<double, double>(SelectedObjective.Item3, SelectedObjective.Item1),
							ZObjectiveText = SelectedObjective != null ? $"{SelectedObjective.Item2} : {SelectedObjective.Item3}" : "N/A",
					});

			// The bindings are refreshed only after the awaited trigger completes.
			await ProjectExecution.Instance.TriggerAutoStagingStepsGenerated();
			UpdateUIBindings();
		}
		catch(Exception e)
		{
			// Any exception from building the step or from the trigger is logged as critical and
			// not rethrown.
			ErrorLogger.Critical("Failed to add Autostaging step", e, "MICROSCOPE");
		}
	}

	/// <summary>
	/// Keeps the start point, removes the end point, adds StageGenerationCount points between them,
	/// then adds the end back last. New points get keys from idx 1 to N, the end gets N+1, and the
	/// start keeps its own key.
	/// </summary>
	private void GenerateXyStages()
	{
			if(ConnectedMicroscope?.XYStage?.ConfiguredXYList.Count != 2) return;
			AuditLogger.Notice($"Auto Generating {StageGenerationCount} XY Stages between {ConnectedMicroscope.XYStageLocations.First()} and {ConnectedMicroscope.XYStageLocations.Last()}");

			Tuple<string, double, double> start = ConnectedMicroscope.XYStage.ConfiguredXYList.First();
			Tuple<string, double, double> end   = ConnectedMicroscope.XYStage.ConfiguredXYList.Last();

			int idx = 1;

			ConnectedMicroscope?.XYStage?.DeleteXYPosition(end);

			for(int i = 1; i < StageGenerationCount + 1; i++)
			{
					// The fraction i/(N+1) spaces points evenly without touching either end; N=3
					// gives 0.25, 0.5 and 0.75.
					double halfDist = (double)i / (StageGenerationCount + 1);

					var point = MicroscopeStageHelper.GetPointOnLine(new Tuple<double, double>(start.Item2, start.Item3), new Tuple<double, double>(end.Item2, end.Item3), halfDist);
					ConnectedMicroscope?.XYStage?.ConfiguredXYList.Add(new Tuple<string, double, double>(HALib.ExcelColumnNameFromInt(idx++), point.Item1, point.Item2));
			}

			ConnectedMicroscope?.XYStage?.ConfiguredXYList.Add(new Tuple<string, double, double>(HALib.ExcelColumnNameFromInt(idx), end.Item2, end.Item3));
			// Called after the direct list edits above.
			ConnectedMicroscope?.XYStage?.TriggerUpdate();
	}

	/// <summary>
	/// The StageGenerationCount setter rejects results outside 1 to 12, so repeated presses stop at
	/// the bounds.
	/// </summary>
	private void DecrementStageGeneration()
	{
		StageGenerationCount--;
	}

	private void IncrementStageGeneration()
	{
		StageGenerationCount++;
	}

	#endregion
}
