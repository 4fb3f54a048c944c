#nullable disable
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using CalsaLin;

namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// A recipe: phases of steps, each step with its property values. The configured devices,
    /// variables and logs are filled while the recipe is set up and run, and are not stored.
    /// </summary>
    public class Recipe : RecipeNotifiable
    {
        public int RecipeId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The test type the recipe is for; null for recipes of every test type.
        /// </summary>
        public int? TestTypeId { get; set; }
        public ICollection<RecipePhase> RecipePhase { get; set; } = new List<RecipePhase>();
        public ICollection<RecipeDeviceType> RecipeDeviceType { get; set; } = new List<RecipeDeviceType>();

        [NotMapped]
        public RecipeStep SelectedRecipeStep { get; set; }
        private ObservableCollection<RecipeDeviceType> configuredDevices = new();
        [NotMapped]
        public ObservableCollection<RecipeDeviceType> ConfiguredDevices { get => configuredDevices; set { configuredDevices = value; OnPropertyChanged(nameof(ConfiguredDevices)); } }
        private ObservableCollection<RecipeStepPropertyValue> configuredVariables = new();
        [NotMapped]
        public ObservableCollection<RecipeStepPropertyValue> ConfiguredVariables { get => configuredVariables; set { configuredVariables = value; OnPropertyChanged(nameof(ConfiguredVariables)); } }
        [NotMapped]
        public ObservableCollection<RecipeTimelineLog> RecipeLogs { get; set; } = new();
        [NotMapped]
        public bool IsOpened { get; set; }
    }

    public class RecipePhase
    {
        public int RecipePhaseId { get; set; }
        public int RecipeId { get; set; }
        public int Sequence { get; set; }
        public int? PhaseTypeId { get; set; }
        public PhaseType PhaseType { get; set; }
        public ICollection<RecipeStep> RecipeStep { get; set; } = new List<RecipeStep>();
        [NotMapped]
        public bool IsSelected { get; set; }
        [NotMapped]
        public int ExecutionCount { get; set; }
        [NotMapped]
        public int SkipCount { get; set; }
    }

    public class RecipeStepType
    {
        public int RecipeStepTypeId { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// The device type the step drives; null for steps without a device.
        /// </summary>
        public int? DeviceTypeId { get; set; }
    }

    /// <summary>
    /// A device a recipe needs, of one device type; the operator picks the connected device that
    /// plays it.
    /// </summary>
    public class RecipeDeviceType : RecipeNotifiable
    {
        public int RecipeDeviceTypeId { get; set; }
        public int RecipeId { get; set; }
        public string Type { get; set; }
        public int DeviceTypeId { get; set; }
        public DeviceType DeviceType { get; set; }

        [NotMapped]
        public IDeviceBase ConnectedDevice { get; set; }
        /// <summary>
        /// The device picked in the setup list is the one the recipe's steps drive.
        /// </summary>
        [NotMapped]
        public IDeviceBase SelectedDevice { get => ConnectedDevice; set => ConnectedDevice = value; }
        private ObservableCollection<IDeviceBase> availableDevices;
        [NotMapped]
        public ObservableCollection<IDeviceBase> AvailableDevices { get => availableDevices; set { availableDevices = value; OnPropertyChanged(nameof(AvailableDevices)); } }
    }

    public class RecipeStep : RecipeNotifiable
    {
        public int RecipeStepId { get; set; }
        public int RecipePhaseId { get; set; }
        public RecipePhase RecipePhase { get; set; }
        public int Sequence { get; set; }
        public string Name { get; set; }
        public int RecipeStepTypeId { get; set; }
        public RecipeStepType RecipeStepType { get; set; }
        public int? RecipeDeviceTypeId { get; set; }
        public RecipeDeviceType RecipeDeviceType { get; set; }
        public ICollection<RecipeStepPropertyValue> RecipeStepPropertyValue { get; set; } = new List<RecipeStepPropertyValue>();

        /// <summary>
        /// The device of the step's recipe device type.
        /// </summary>
        [NotMapped]
        public IDeviceBase ConnectedDevice => RecipeDeviceType?.ConnectedDevice;
        private bool isSelected;
        [NotMapped]
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        [NotMapped]
        public DateTime StepStartTime { get; set; }
        [NotMapped]
        public int PauseCount { get; set; }
        [NotMapped]
        public int SkipCount { get; set; }
        [NotMapped]
        public bool IsUserConfirm { get; set; }
        private double userNumberInput;
        [NotMapped]
        public double UserNumberInput { get => userNumberInput; set { userNumberInput = value; OnPropertyChanged(nameof(UserNumberInput)); } }
        [NotMapped]
        public decimal WaitStepSecondsRemaining { get; set; }
        [NotMapped]
        public string WaitMessage { get; set; }

        /// <summary>
        /// The first value held by the step's property value named by the variable, or NaN when
        /// the step has none.
        /// </summary>
        public double GetVariableDefaultValueFirst(string variableName)
        {
            var value = RecipeStepPropertyValue.FirstOrDefault(v => string.Equals(v.Variable, variableName, StringComparison.OrdinalIgnoreCase))?.Value;
            var first = value?.Split(Entities.RecipeStepPropertyValue.SequenceSeperators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : double.NaN;
        }
    }

    /// <summary>
    /// Tells the recipe screens of the changes they show: the lists set up for a recipe, the step
    /// being run and the number the operator enters.
    /// </summary>
    public abstract class RecipeNotifiable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A step's value of one property, in base units; Variable names a recipe variable the value
    /// can be set through. Sequence properties hold several values separated by commas.
    /// </summary>
    public class RecipeStepPropertyValue : INotifyPropertyChanged
    {
        public static readonly char[] SequenceSeperators = [',', ';'];

        public int RecipeStepPropertyValueId { get; set; }
        public int RecipeStepId { get; set; }
        public int PropertyId { get; set; }
        public Property Property { get; set; }
        public string Value { get; set; }
        public string Variable { get; set; }
        public int? UnitId { get; set; }
        public Unit Unit { get; set; }

        [NotMapped]
        public bool IsSelected { get; set; }

        /// <summary>
        /// The value as a number; setting it rewrites Value.
        /// </summary>
        [NotMapped]
        public double NumericValue
        {
            get => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
            set
            {
                Value = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(NumericValue));
            }
        }

        private string Dimension => Unit?.UnitType?.Type ?? Property?.Unit?.UnitType?.Type;

        /// <summary>
        /// Symbol of the units the operator has selected for the value's unit type.
        /// </summary>
        [NotMapped]
        public string DisplayUnitSymbol => Units.GetCurrentSymbolForDimension(Dimension) ?? Unit?.Symbol ?? Property?.Unit?.Symbol;

        /// <summary>
        /// The sequence's values in the selected units.
        /// </summary>
        [NotMapped]
        public List<double> ConvertedListValue => (Value ?? "").Split(SequenceSeperators, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => Units.ConvertUnitFromBase(double.Parse(v, CultureInfo.InvariantCulture), Dimension)).ToList();

        /// <summary>
        /// Takes a sequence given in the selected units and stores it in base units.
        /// </summary>
        public void SetListValueAndUpdate(string newList)
        {
            var symbol = Units.GetCurrentSymbolForDimension(Dimension);
            Value = string.Join(",", newList.Split(SequenceSeperators, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => Units.ConvertUnitToBase(double.Parse(v, CultureInfo.InvariantCulture), Dimension, symbol).ToString(CultureInfo.InvariantCulture)));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(ConvertedListValue));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// What happened to one step while a recipe ran: whether it began paused, was skipped or
    /// stopped, which action ran it, and when (Unix seconds).
    /// </summary>
    public class RecipeTimelineLog
    {
        public RecipeTimelineLog(RecipeStep recipeStep)
        {
            RecipeStepId = recipeStep.RecipeStepId;
            StepName = recipeStep.Name;
            StartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        }

        public int RecipeStepId { get; }
        public string StepName { get; }
        public double StartTime { get; }
        public double EndTime { get; set; }
        public bool IsPaused { get; set; }
        public bool IsSkipped { get; set; }
        public bool IsStopped { get; set; }
        public string Action { get; set; }
    }

    /// <summary>
    /// The record of a recipe run on a run: how often it was started, its status and the recipe
    /// state it last reached.
    /// </summary>
    [Microsoft.EntityFrameworkCore.PrimaryKey(nameof(RunId), nameof(RecipeId))]
    public class RunRecipe
    {
        public int RunId { get; set; }
        public int RecipeId { get; set; }
        public Recipe Recipe { get; set; }
        public long DateTimeLastUpdated { get; set; }
        public int NumberOfStarts { get; set; }
        public string Status { get; set; }
        public string Metadata { get; set; }

        /// <summary>
        /// Records the recipe's current step and how often each phase has run and been skipped.
        /// </summary>
        public void SetRecipeMetadata(Recipe recipe)
        {
            Metadata = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                recipe?.Name,
                recipe?.SelectedRecipeStep?.RecipeStepId,
                Phases = recipe?.RecipePhase.Select(p => new { p.RecipePhaseId, p.ExecutionCount, p.SkipCount }),
            });
        }
    }
}
