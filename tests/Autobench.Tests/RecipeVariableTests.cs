/*
 * Runs variable-setting steps through ExecuteDevicelessStepAsync, invoked by reflection. The
 * selected recipe has one step whose pressure value is bound to variable "p". After each step the
 * test checks what that value became.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;
using PortalWebServer.Api.Data.Entities;

namespace Autobench.Tests;

/// <summary>
/// Steps that set a recipe's variable, run through ProjectExecution's own step code on an instance
/// made without its constructor (which reaches WPF). A ramp step elsewhere in the recipe uses the
/// variable.
/// </summary>
[Collection("SystemLogger")]
public class RecipeVariableTests
{
    private readonly ProjectExecution execution = (ProjectExecution)RuntimeHelpers.GetUninitializedObject(typeof(ProjectExecution));
    private readonly RecipeStepPropertyValue ramp = Value(StepParameters.pressurePropertyId, "5", "p");
    private readonly Recipe recipe;

    public RecipeVariableTests()
    {
        recipe = new Recipe { RecipePhase = [new RecipePhase { RecipeStep = [new RecipeStep { RecipeStepPropertyValue = [ramp] }] }] };
        // Only the private fields these step paths read are set; everything else stays at its
        // default.
        Set("_selectedRecipe", recipe);
        // Starts empty, so a sequence step begins at its first entry.
        Set("RecipeSequences", new Dictionary<(int, int, string), int>());
        Set("ContinueCurrentPhase", true);
    }

    private static RecipeStepPropertyValue Value(int propertyId, string value, string variable = null) =>
        new() { PropertyId = propertyId, Value = value, Variable = variable };

    /// <summary>
    /// The same number fills both the step id and the step type id.
    /// </summary>
    private static RecipeStep Step(int type, params RecipeStepPropertyValue[] values) =>
        new() { RecipeStepId = type, RecipeStepTypeId = type, RecipeStepPropertyValue = values };

    private void Set(string field, object value) =>
        typeof(ProjectExecution).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(execution, value);

    /// <summary>
    /// The step's parameters are put in place before each call. The Task is returned unawaited, so
    /// a test can act while the step waits.
    /// </summary>
    private Task<bool> Run(RecipeStep step)
    {
        Set("currentStepParameters", new StepParameters(step));
        return (Task<bool>)typeof(ProjectExecution).GetMethod("ExecuteDevicelessStepAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(execution, [step])!;
    }

    [Fact]
    public async Task ASequenceStepGivesItsNextValueToTheRecipeEachPassAndKeepsItsSequence()
    {
        var sequence = Value(StepParameters.pressureVariableSequencePropertyId, "100,250", "P");
        var step = Step(87, sequence);
        // The values cycle and wrap round: 100, 250, then 100 again. "P" reaches the ramp's "p",
        // and the sequence's own value stays "100,250".
        foreach (var expected in new[] { "100", "250", "100" })
        {
            Assert.True(await Run(step));
            Assert.Equal((expected, "100,250"), (ramp.Value, sequence.Value));
        }
    }

    [Fact]
    public async Task AdjustAndConfirmedInputStepsSetTheRecipesVariable()
    {
        var name = Value(StepParameters.variableNamePropertyId, "P");
        // The pressure 5 plus the adjustment 20 gives 25, written into the ramp's value.
        Assert.True(await Run(Step(80, name, Value(StepParameters.pressurePropertyId, "5", "P"), Value(StepParameters.pressureAdjustmentPropertyId, "20"))));
        Assert.Equal("25", ramp.Value);

        // The required input starts at the variable's value; the entry box and the OK end it.
        var input = Step(75, name, Value(StepParameters.pressurePropertyId, "25", "P"));
        recipe.SelectedRecipeStep = input;
        var running = Run(input);
        // The step has already filled UserNumberInput with the variable's current 25 before the
        // test releases it.
        Assert.Equal(25, input.UserNumberInput);
        input.UserNumberInput = 40;
        // This call releases the waiting step, which then writes the entered 40 into the ramp's
        // value.
        typeof(ProjectExecution).GetMethod("ManualWaitContinueToNextStep", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(execution, null);
        Assert.True(await running);
        Assert.Equal("40", ramp.Value);
    }
}
