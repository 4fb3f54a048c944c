/*
 * Backs a stage-control overlay for the first connected microscope. It exposes commands that step
 * the XY or Z stage, send the XY stage to its origin or stop all movement, along with read-only
 * position and optics properties. The properties are computed from the hardware on every read, so
 * the class keeps no copy of the positions. Instead, when the microscope at index 0 raises
 * ComponentsUpdated, the class raises change notifications for all five properties so bound views
 * read them again. Three flags swap or invert the X and Y axes before each XY move.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using CalsaLin;
using GeneralServices;
using HardwareInterfaces;

namespace UIComponents
{
    public class StageControlOverlayViewModel : NotifiableBase
    {
        /// <summary>
        /// Step sizes for each StageStepDistance, handed to the stage move calls. The caller
        /// applies the sign, and the unit is whatever MoveXPosition, MoveYPosition and
        /// MoveZPosition take.
        /// </summary>
        private const double SHORT_DISTANCE = 100;
        private const double MEDIUM_DISTANCE = 1000;
        private const double LONG_DISTANCE = 20000;
        /// <summary>
        /// Axis remapping flags read only by ChangeStageLocation. With all three false, Left/Right
        /// drive X and Up/Down drive Y with their plain signs.
        /// </summary>
        private bool _isInvertedX;
        private bool _isInvertedY;
        private bool _isSwappedXY;

        /// <summary>
        /// The update handler is attached by two paths: directly here if a microscope is already
        /// connected, and from CollectionChanged for microscopes that arrive later.
        /// </summary>
        public StageControlOverlayViewModel()
        {
            HardwareAbstraction.Instance.ConnectedMicroscopes.CollectionChanged += ConnectedMicroscopes_CollectionChanged;
            if (HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].ComponentsUpdated += StageControlOverlayViewModel_ComponentsUpdated;
        }

        private void ConnectedMicroscopes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Replace attach the handler, to whichever microscope is at index 0; it is
            // detached first so repeated adds do not stack duplicate handlers on that microscope.
            if ((e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace) && HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
            {
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].ComponentsUpdated -= StageControlOverlayViewModel_ComponentsUpdated;
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].ComponentsUpdated += StageControlOverlayViewModel_ComponentsUpdated;
            }
        }

        /// <summary>
        /// Sender and arguments are ignored. Any component update refreshes all five computed
        /// properties, since none of them caches a value that could show which one changed.
        /// </summary>
        private void StageControlOverlayViewModel_ComponentsUpdated(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CurrentXLocation));
            OnPropertyChanged(nameof(CurrentYLocation));
            OnPropertyChanged(nameof(CurrentZLocation));
            OnPropertyChanged(nameof(CurrentCubePosition));
            OnPropertyChanged(nameof(CurrentObjectivePosition));
        }

        protected override void CreateCommands()
        {
            base.CreateCommands();
            // Can-execute needs an XY stage; the Z moves below also run through this command and
            // do nothing on a microscope with XY but no Z stage.
            ChangeStageLocationCommand = new RelayCommand(ex => ChangeStageLocation(ex), _ => HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage != null, nameof(ChangeStageLocationCommand));
            // Z moves have their own command whose can-execute needs a Z stage, which is what
            // ChangeZLocation relies on when it uses ZStage! without a check.
            ChangeZLocationCommand = new RelayCommand(ex => ChangeZLocation(ex), _ => HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage != null, nameof(ChangeZLocationCommand));
            // Stopping needs only a connected microscope, not any particular stage.
            EmergencyStopAllCommand = new RelayCommand(_ => EmergencyStopAll(), _ => HardwareAbstraction.Instance.ConnectedMicroscopes.Any(), nameof(EmergencyStopAllCommand));
        }

        /// <summary>
        /// Re-checks the collection so a call with no microscope connected does nothing instead of
        /// indexing an empty list.
        /// </summary>
        private void EmergencyStopAll()
        {
            if (HardwareAbstraction.Instance.ConnectedMicroscopes.Any())
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].EmergencyStop();
        }

        [LoggableAttribute(Message = "StageControlOverlayViewModel : Change Microscope XY Stage", Severity = GeneralServices.LoggingSeverity.Info)]
        public RelayCommand ChangeStageLocationCommand { get; set; }

        [LoggableAttribute(Message = "StageControlOverlayViewModel : Change Microscope Z Stage", Severity = GeneralServices.LoggingSeverity.Info)]
        public RelayCommand ChangeZLocationCommand { get; set; }
        [LoggableAttribute(Message = "StageControlOverlayViewModel : Halt All Microscope movement", Severity = GeneralServices.LoggingSeverity.Info)]
        public RelayCommand EmergencyStopAllCommand { get; set; }

        /// <summary>
        /// Maps a step size to its distance, e.g. Medium gives 1000. Any value other than the three
        /// named ones, such as an undefined number that Enum.TryParse produced from a numeric
        /// string, throws InvalidCastException.
        /// </summary>
        static double GetDistance(StageStepDistance distance) => distance switch
        {
            StageStepDistance.Short => SHORT_DISTANCE,
            StageStepDistance.Medium => MEDIUM_DISTANCE,
            StageStepDistance.Long => LONG_DISTANCE,
            _ => throw new InvalidCastException()
        };

        /// <summary>
        /// Flips the sign of every X move made by ChangeStageLocation, whichever arrow produced it
        /// after any swap.
        /// </summary>
        public bool IsInvertedX
        {
            get => _isInvertedX;
            set => SetAndNotify(ref _isInvertedX, value);
        }

        public bool IsInvertedY
        {
            get => _isInvertedY;
            set => SetAndNotify(ref _isInvertedY, value);
        }

        /// <summary>
        /// When true, Left/Right drive the Y axis and Up/Down drive the X axis. The inversion flag
        /// applied is the one for the axis that actually moves.
        /// </summary>
        public bool IsSwappedXY
        {
            get => _isSwappedXY;
            set => SetAndNotify(ref _isSwappedXY, value);
        }

        /// <summary>
        /// Reports 0 when there is no microscope or no XY stage, and the Y and Z getters do the
        /// same, so a bound view shows 0 instead of failing.
        /// </summary>
        private static double GetCurrentXLocation()
            => HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage != null ? HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage.CurrentXPosition : 0;

        private static double GetCurrentYLocation()
            => HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage != null ? HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage.CurrentYPosition : 0;

        private static double GetCurrentZLocation()
            => HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage != null ? HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage.CurrentZPosition : 0;

        /// <summary>
        /// Returns the cube type's description followed by its position in parentheses, or N/A when
        /// there is no microscope or slider. Every read writes two trace entries.
        /// </summary>
        private static string GetCurrentCubePosition()
        {
            AuditLogger.Trace("Calling GetCurrentCubePosition");
            if (HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].CubeSlider != null)
            {
                AuditLogger.Trace($"Current Cube: {EnumHelper.Description(HardwareAbstraction.Instance.ConnectedMicroscopes[0].CubeSlider!.CurrentCubeType)} " +
                                  $"({HardwareAbstraction.Instance.ConnectedMicroscopes[0].CubeSlider!.CurrentCubePosition})");
                return $"{EnumHelper.Description(HardwareAbstraction.Instance.ConnectedMicroscopes[0].CubeSlider!.CurrentCubeType)} " +
                       $"({HardwareAbstraction.Instance.ConnectedMicroscopes[0].CubeSlider!.CurrentCubePosition})";
            }
            return "N/A";
        }

        /// <summary>
        /// Builds the same "description (position)" text from the objective turret, with the same
        /// N/A fallback and trace entries.
        /// </summary>
        private static string GetCurrentObjectivePosition()
        {
            AuditLogger.Trace("Calling GetCurrentObjectivePosition");
            if (HardwareAbstraction.Instance.ConnectedMicroscopes.Any() && HardwareAbstraction.Instance.ConnectedMicroscopes[0].ObjectiveTurret != null)
            {
                AuditLogger.Trace($"Current Objective: {EnumHelper.Description(HardwareAbstraction.Instance.ConnectedMicroscopes[0].ObjectiveTurret!.CurrentObjectiveType)} " +
                                  $"({HardwareAbstraction.Instance.ConnectedMicroscopes[0].ObjectiveTurret!.CurrentObjectivePosition})");
                return $"{EnumHelper.Description(HardwareAbstraction.Instance.ConnectedMicroscopes[0].ObjectiveTurret!.CurrentObjectiveType)} " +
                       $"({HardwareAbstraction.Instance.ConnectedMicroscopes[0].ObjectiveTurret!.CurrentObjectivePosition})";
            }
            return "N/A";
        }

        /// <summary>
        /// Parses its arguments exactly as ChangeStageLocation does, then moves only the Z stage:
        /// ZoomIn lowers it and ZoomOut raises it by the step; other directions do nothing.
        /// </summary>
        private void ChangeZLocation(object ex)
        {
            if (ex is not Array parameters || parameters.Length != 2) return;

            System.Enum direction;
            System.Enum stepDistance;

            if (Enum.TryParse<StageDirection>(parameters.GetValue(0)!.ToString(), out StageDirection dir))
                direction = dir;
            else if (Enum.TryParse<StageDirection>(parameters.GetValue(1)!.ToString(), out StageDirection dir2))
                direction = dir2;
            else
            {
                ErrorLogger.Error($"Could not parse {parameters.GetValue(0)} or {parameters.GetValue(1)} to a {nameof(StageDirection)}");
                return;
            }

            // Step distance is looked for at index 1 first, the reverse of the direction lookup,
            // so the pair parses in either order.
            if (Enum.TryParse<StageStepDistance>(parameters.GetValue(1)!.ToString(), out StageStepDistance dist))
                stepDistance = dist;
            else if (Enum.TryParse<StageStepDistance>(parameters.GetValue(0)!.ToString(), out StageStepDistance dist2))
                stepDistance = dist2;
            else
            {
                ErrorLogger.Error($"Could not parse {parameters.GetValue(0)} or {parameters.GetValue(1)} to a {nameof(StageStepDistance)}");
                return;
            }

            // ZStage! relies on ChangeZLocationCommand's can-execute having found a Z stage on the
            // microscope at index 0.
            if ((StageDirection)direction is StageDirection.ZoomIn or StageDirection.ZoomOut)
                HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage!.MoveZPosition((StageDirection)direction == StageDirection.ZoomIn ? -GetDistance((StageStepDistance)stepDistance) : GetDistance((StageStepDistance)stepDistance));
        }

        private void ChangeStageLocation(object ex)
        {
            // Expects a two-element array holding a StageDirection name and a StageStepDistance
            // name, e.g. {"Left", "Medium"}. Any other argument returns silently, and a pair that
            // fails to parse is logged and then ignored.
            if (ex is not Array parameters || parameters.Length != 2) return;

            Enum direction;
            Enum stepDistance;

            // Direction is tried at index 0 first and distance at index 1 first, so {"Medium",
            // "Left"} parses the same as {"Left", "Medium"}.
            if (Enum.TryParse<StageDirection>(parameters.GetValue(0)!.ToString(), out StageDirection dir))
                direction = dir;
            else if(Enum.TryParse<StageDirection>(parameters.GetValue(1)!.ToString(), out StageDirection dir2))
                direction = dir2;
            else
            {
                ErrorLogger.Error($"Could not parse {parameters.GetValue(0)} or {parameters.GetValue(1)} to a {nameof(StageDirection)}");
                return;
            }

            if (Enum.TryParse<StageStepDistance>(parameters.GetValue(1)!.ToString(), out StageStepDistance dist))
                stepDistance = dist;
            else if(Enum.TryParse<StageStepDistance>(parameters.GetValue(0)!.ToString(), out StageStepDistance dist2))
                stepDistance = dist2;
            else
            {
                ErrorLogger.Error($"Could not parse {parameters.GetValue(0)} or {parameters.GetValue(1)} to a {nameof(StageStepDistance)}");
                return;
            }

            // Worked case: Left with Medium and no flags calls MoveXPosition(-1000). With
            // IsInvertedX it becomes +1000. With IsSwappedXY it becomes MoveYPosition(-1000), or
            // +1000 if IsInvertedY is also set.
            switch (direction)
            {
                case StageDirection.Left:
                    if (!IsSwappedXY)
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveXPosition(IsInvertedX ? GetDistance((StageStepDistance)stepDistance) : -GetDistance((StageStepDistance)stepDistance));
                    else
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveYPosition(IsInvertedY ? GetDistance((StageStepDistance)stepDistance) : -GetDistance((StageStepDistance)stepDistance));
                    break;
                case StageDirection.Right:
                    if (!IsSwappedXY)
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveXPosition(IsInvertedX ? -GetDistance((StageStepDistance)stepDistance) : GetDistance((StageStepDistance)stepDistance));
                    else
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveYPosition(IsInvertedY ? -GetDistance((StageStepDistance)stepDistance) : GetDistance((StageStepDistance)stepDistance));
                    break;
                // Up moves the driven axis positive and Down moves it negative, each negated by
                // that axis's inversion flag.
                case StageDirection.Up:
                    if (!IsSwappedXY)
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveYPosition(IsInvertedY ? -GetDistance((StageStepDistance)stepDistance) : GetDistance((StageStepDistance)stepDistance));
                    else
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveXPosition(IsInvertedX ? -GetDistance((StageStepDistance)stepDistance) : GetDistance((StageStepDistance)stepDistance));
                    break;
                case StageDirection.Down:
                    if (!IsSwappedXY)
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveYPosition(IsInvertedY ? GetDistance((StageStepDistance)stepDistance) : -GetDistance((StageStepDistance)stepDistance));
                    else
                        HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.MoveXPosition(IsInvertedX ? GetDistance((StageStepDistance)stepDistance) : -GetDistance((StageStepDistance)stepDistance));
                    break;
                // Home ignores the step distance, but a parsable distance is still required
                // because the parsing above returns on failure.
                case StageDirection.Home:
                    HardwareAbstraction.Instance.ConnectedMicroscopes[0].XYStage!.GotoOrigin();
                    break;
                // Z moves here use ?. so they do nothing without a Z stage, because this command's
                // can-execute checks only the XY stage.
                case StageDirection.ZoomIn:
                    HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage?.MoveZPosition(-GetDistance((StageStepDistance)stepDistance));
                    break;
                case StageDirection.ZoomOut:
                    HardwareAbstraction.Instance.ConnectedMicroscopes[0].ZStage?.MoveZPosition(GetDistance((StageStepDistance)stepDistance));
                    break;
            }
        }

        /// <summary>
        /// Each of these five properties queries the hardware on every read. Views see new values
        /// only when ComponentsUpdated raises PropertyChanged.
        /// </summary>
        public double CurrentXLocation => StageControlOverlayViewModel.GetCurrentXLocation();

        public double CurrentYLocation => StageControlOverlayViewModel.GetCurrentYLocation();

        public double CurrentZLocation => StageControlOverlayViewModel.GetCurrentZLocation();

        public string CurrentCubePosition => StageControlOverlayViewModel.GetCurrentCubePosition();

        public string CurrentObjectivePosition => StageControlOverlayViewModel.GetCurrentObjectivePosition();
    }
}
