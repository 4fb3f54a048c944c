/*
 * Loads recipes from the database, keeps a throttled, observable recipe list and tracks the
 * recipe, phase and step selections the UI and execution bind to. Recipe preparation runs
 * GetCompleteRecipeById → GetCompleteRecipeByRecipe → ProcessStepPropertyValue →
 * ConvertValuesToBaseUnits, mutating the fetched recipe in place. It sorts phases and steps, then
 * rewrites each step property value into its property's default unit. LoadRecipeDeviceList and
 * LoadRecipeVariableList derive distinct device types and variables from an already-loaded recipe.
 * One shared instance is reached through Instance.
 */
using System.Collections.ObjectModel;
using GeneralServices;
using PortalWebServer.Api.Data.Entities;

namespace CalsaLin;

public class RecipeFactory : NotifiableBase
{
    /// <summary>
    ///     Singleton instance of the RecipeFactory class.
    /// </summary>
    private static readonly Lazy<RecipeFactory> instance = new(() => new RecipeFactory());

    /// <summary>
    /// Shortcuts to the execution layer and its database container.
    /// </summary>
    internal static ProjectExecution PEL => ProjectExecution.Instance;
    internal static DatabaseContainer DB => ProjectExecution.DB;

    public static RecipeFactory Instance => instance.Value;

    /// <summary>
    ///     Gets or sets the current recipe step
    /// </summary>
    public RecipeStep CurrentRecipeStep { get; set; }

    /// <summary>
    /// Timestamp from HALib.UnixTime of the last successful list load; it throttles automatic
    /// reloads.
    /// </summary>
    public long lastRecipeListUpdate = 0;

    /// <summary>
    ///     Backing field of the recipe list
    /// </summary>
    private ObservableCollection<Recipe> _recipeList;

    public async void LoadRecipeList(bool automaticTrigger = false)
    {
        // Automatic reloads are skipped within 300 of the last success, e.g. last 1000 and now
        // 1200 gives 1300 > 1200, so it returns; manual calls always reload.
        if(automaticTrigger && lastRecipeListUpdate + 300 > HALib.UnixTime())
            return;
        try
        {
            // A fresh collection is built and swapped in whole, so bound views never see a
            // half-filled list.
            var recipeList = new ObservableCollection<Recipe>();
            // The filter is the current run's test type id, or null when there is no run or test.
            foreach (var recipe in await DatabaseContainer.GetRecipeList(ProjectExecution.Instance.CurrentRun?.Test?.TestTypeId))
            {
                recipeList.Add(recipe);
            }
            RecipeList = recipeList;
        }
        catch (Exception ex)
        {
            // On failure the old list stays and the timestamp is not updated, so the next
            // automatic trigger retries at once.
            ErrorLogger.Critical("Failed to load Recipe List.", ex);
            return;
        }

        lastRecipeListUpdate = (long)HALib.UnixTime();
        // Raised again after the setter so listeners refresh even if the setter did not report a
        // change.
        OnPropertyChanged(nameof(RecipeList));
        AuditLogger.Info("Reloaded Recipe List");

    }


    /// <summary>
    ///     Loads a recipe by its id with all details needed for executing it
    /// </summary>
    public static Recipe GetCompleteRecipeById(int recipeId)
    {
        var recipe = DatabaseContainer.GetCompleteRecipeById(recipeId);

        return GetCompleteRecipeByRecipe(recipe);
    }

    /// <summary>
    /// Takes a recipe object and retrieves all details needed for executing a recipe
    /// </summary>
    public static Recipe GetCompleteRecipeByRecipe(Recipe recipe)
    {
        // A missing recipe, such as an unknown id from GetCompleteRecipeById, passes through as
        // null.
        if(recipe == null) return null;

        // Ordering by Sequence, then by id, gives a fixed order even when sequences tie.
        recipe.RecipePhase = recipe.RecipePhase
            .OrderBy(x => x.Sequence).ThenBy(x => x.RecipePhaseId).ToArray();

        foreach (var recipePhase in recipe.RecipePhase)
            recipePhase.RecipeStep = recipePhase.RecipeStep
                .OrderBy(x => x.Sequence).ThenBy(x => x.RecipeStepId).ToArray();

        // Flattens every step's property values across all phases so each is converted once.
        var allStepPropertyValues = recipe.RecipePhase
            .SelectMany(x => x.RecipeStep)
            .SelectMany(x => x.RecipeStepPropertyValue)
            .ToArray();

        foreach (var stepPropertyValue in allStepPropertyValues)
        {
            ProcessStepPropertyValue(stepPropertyValue);
        }

        return recipe;
    }

    private static void ProcessStepPropertyValue(RecipeStepPropertyValue stepPropertyValue)
    {
        // Uses the loaded property if present, otherwise fetches it; the Unit is loaded the same
        // way.
        var property = stepPropertyValue.Property ?? DatabaseContainer.GetPropertyById(stepPropertyValue.PropertyId);

        if (property.Unit == null && property.UnitId.HasValue)
        {
            property.Unit = DatabaseContainer.GetUnitById(property.UnitId);
        }

        // The property's unit is the base unit that every value is converted into.
        Unit defaultUnit = property.Unit;
        if (StepParameters.SequencePropertyIds.Contains(property.PropertyId))
        {
            // Sequence properties hold several numbers; each is converted on its own, then
            // rejoined with commas and rounded to six significant digits.
            string[] values = stepPropertyValue.Value.Split(RecipeStepPropertyValue.SequenceSeperators, StringSplitOptions.RemoveEmptyEntries);
            double[] convertedValues = new double[values.Length];
            int index = 0;
            foreach (string val in values)
            {
                convertedValues[index] = ConvertValuesToBaseUnits(val, stepPropertyValue, defaultUnit);
                index++;
            }

            // After conversion the value is in the default unit, so the step value's unit is set
            // to match.
            stepPropertyValue.Unit = defaultUnit;
            stepPropertyValue.Value = string.Join(",", convertedValues.Select(x => HALib.RoundToSignificantDigitsViaStrings(x, 6)));
        }
        else
        {
            var baseValue = ConvertValuesToBaseUnits(stepPropertyValue.Value, stepPropertyValue, defaultUnit);
            stepPropertyValue.Unit = defaultUnit;
            // Non-numeric properties keep their original text; only the unit is reassigned.
            if (!StepParameters.IsNonNumericProperty(stepPropertyValue.PropertyId))
            {
                stepPropertyValue.Value = baseValue.ToString();
                stepPropertyValue.NumericValue = baseValue;
            }
        }
    }

    /// <summary>
    /// Helper method to convert a value string to its base unit version.
    /// Assumes that the given value is in the same unit that is given by the stepPropertyValue
    /// </summary>
    private static double ConvertValuesToBaseUnits(string valueString, RecipeStepPropertyValue stepPropertyValue, Unit defaultUnit)
    {
        double currentValue = 0;

        // An unparseable string yields 0 instead of failing.
        if (double.TryParse(valueString, out var val))
        {
            currentValue = val;
        }

        // Conversion happens only when the value carries a unit id that differs from the default
        // unit; otherwise the parsed number is returned unchanged.
        if (stepPropertyValue.UnitId != null &&
            stepPropertyValue.UnitId != defaultUnit.UnitId)
        {
            var currentUnit = stepPropertyValue.Unit ?? DatabaseContainer.GetUnitById(stepPropertyValue.UnitId);

            // The unit type name is taken from the default unit, then the value's unit, then a
            // database lookup.
            var typeString = defaultUnit.UnitType?.Type ??
                             currentUnit.UnitType?.Type ??
                             DatabaseContainer.GetUnitTypeById(defaultUnit.UnitTypeId).Type;
            currentValue = Units.ConvertUnitToBase(currentValue, typeString, currentUnit.Symbol);
        }

        return currentValue;
    }

    /// <summary>
    /// Takes a recipe object and populates the list of necessary device types
    /// </summary>
    public static void LoadRecipeDeviceList(Recipe recipe)
    {
        if(recipe == null) return;

        // Collects each step's device type, drops steps without one and removes duplicates by
        // RecipeDeviceTypeComparer.
        recipe.ConfiguredDevices = new(recipe.RecipePhase.SelectMany(p => p.RecipeStep).Select(x => x.RecipeDeviceType).Where(x => x != null).Distinct(new RecipeDeviceTypeComparer()));
    }

    /// <summary>
    /// Takes a recipe object and populates the list of necessary variables
    /// </summary>
    public static void LoadRecipeVariableList(Recipe recipe)
    {
        if(recipe == null) return;

        // Keeps only step property values with a non-empty Variable, deduplicated by
        // RecipeStepPropertyComparer.
        recipe.ConfiguredVariables = new(recipe.RecipePhase.SelectMany(p => p.RecipeStep).SelectMany(x => x.RecipeStepPropertyValue).Where(x => !string.IsNullOrEmpty(x?.Variable)).Distinct(new RecipeStepPropertyComparer()));
    }

    /// <summary>
    ///     Gets or sets the recipe list
    /// </summary>
    public ObservableCollection<Recipe> RecipeList
    {
        get => _recipeList;
        set => SetAndNotify(ref _recipeList, value);
    }
    private RecipePhase selectedRecipePhase;

    public RecipePhase SelectedRecipePhase
    {
        get => selectedRecipePhase;
        set
        {
            selectedRecipePhase = value;
            SetAndNotify(ref selectedRecipePhase, value);
        }
    }

    private RecipeStep selectedRecipeStep;

    public RecipeStep SelectedRecipeStep
    {
        get => selectedRecipeStep;
        set
        {
            selectedRecipeStep = value;
            SetAndNotify(ref selectedRecipeStep, value);
        }
    }

    public int SelectedRecipeStepDeviceTypeId
    {
        get
        {
            // Returns -1 when the selected step's type has no device type; each read is written to
            // the audit log.
            var stepTypeId = SelectedRecipeStep.RecipeStepType.DeviceTypeId.HasValue
                ? SelectedRecipeStep.RecipeStepType.DeviceTypeId.Value
                : -1;

            AuditLogger.Info($"Step Type: {stepTypeId}");
            return stepTypeId;
        }
    }

    private StepParameters selectedStepParameters = null;

    public StepParameters SelectedStepParameters
    {
        get => selectedStepParameters;
        set
        {
            selectedStepParameters = value;
            SetAndNotify(ref selectedStepParameters, value);
        }
    }

    private RecipePhase currentRecipePhase;

    /// <summary>
    /// Gets or sets the current recipe phase
    /// </summary>
    public RecipePhase CurrentRecipePhase
    {
        get => currentRecipePhase;
        set
        {
            currentRecipePhase = value;
    		SetAndNotify(ref currentRecipePhase, value);
        }
    }

}
