/*
 * Tests the parts of project execution that run without WPF. StepParameters reads and writes a
 * step's values by property id. SetAcquisitionTimerDuration swaps the acquisition timer on a
 * zeroed ProjectExecution. RecipeFactory rebuilds a recipe saved to SQLite. LoadConfigFile checks,
 * loads and reports on the device configuration file. The constructor repoints the static database
 * and config paths before every test, and xUnit runs tests in one collection one at a time, so no
 * two tests share those statics at once.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;
using Newtonsoft.Json.Linq;
using PortalWebServer.Api.Data.Entities;

namespace Autobench.Tests;

/// <summary>
/// The project execution layer where it runs without WPF: a step's parameters, the recipe
/// catalogue over the local database and the device configuration file. ProjectExecution itself
/// and the autostage setups are NotifiableBase objects whose setters reach WPF. The database is
/// a fresh SQLite file per test, shared with the logging tests' collection as in DataLayerTests.
/// </summary>
[Collection("SystemLogger")]
public class ProjectExecutionTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so this GUID-named folder, and the database and
    /// config file under it, are new for each test.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), $"autobench-config-{Guid.NewGuid():N}");

    public ProjectExecutionTests()
    {
        DatabaseContainer.DbFile = Path.Combine(folder, "local.db");
        // The config file lies in a "config" subfolder that does not exist yet; the empty-file
        // test writes there after VerifyFile, so it relies on VerifyFile having created the
        // folder.
        LoadConfigFile.ConfigFile = Path.Combine(folder, "config", "AutobenchDeviceConfig.json");
    }

    /// <summary>
    /// Sets only PropertyId, not Property or Unit, which is enough for StepParameters to find the
    /// value.
    /// </summary>
    private static RecipeStepPropertyValue Value(int propertyId, string value, string variable = null) =>
        new() { PropertyId = propertyId, Value = value, Variable = variable };

    [Fact]
    public void StepParametersReadAndWriteTheStepsValuesByPropertyId()
    {
        // FlowRate and PressureTolerance get no entry here, which the later absent-value
        // assertions and the FlowRate setter depend on.
        var step = new RecipeStep
        {
            Name = "Hold",
            RecipeStepPropertyValue =
            [
                Value(StepParameters.pressurePropertyId, "2.5"), Value(StepParameters.messagePropertyId, "Close the lid"),
                Value(StepParameters.repetitionsPropertyId, "3.0"), Value(StepParameters.pressureVariableSequencePropertyId, "1.5, x,2", "P"),
                Value(StepParameters.cubeTypePropertyId, "GFP"),
            ],
        };
        var parameters = new StepParameters(step);

        Assert.Equal((2.5, "Close the lid", "GFP"), (parameters.Pressure, parameters.Message, parameters.CubeType));
        // A count that is no whole number, and values that are absent, read as missing or zero.
        Assert.Equal(((int?)null, (double?)null, 0.0), (parameters.Repetitions, parameters.FlowRate, parameters.PressureTolerance));
        // "1.5, x,2" yields [1.5, 2]: the entry that does not parse as a number is dropped and the
        // spaces are ignored.
        Assert.Equal([1.5, 2], parameters.PressureVariableSequence);
        Assert.Equal("P", parameters.PressureVariableSequenceVariable);

        // The setter overwrites the existing entry's string, so "2.5" becomes "4" in the step
        // itself, not in a copy.
        parameters.Pressure = 4;
        Assert.Equal("4", step.RecipeStepPropertyValue.First().Value);
        // A property with no entry cannot be set: the setter throws rather than adding a value.
        Assert.Throws<NullReferenceException>(() => parameters.FlowRate = 1);
        // The id constant and the enumeration must stay equal.
        Assert.Equal(StepParameters.cubeTypePropertyId, (int)RecipeStepPropertyEnumeration.CubeType);
    }

    /// <summary>
    /// Passes if building StepParameters with "{1}" in the name and no values throws nothing.
    /// </summary>
    [Fact]
    public void AStepNameMayHoldBraces() =>
        Assert.Null(Record.Exception(() => new StepParameters(new RecipeStep { Name = "Sweep {1}", RecipeStepPropertyValue = [] })));

    /// <summary>
    /// The entry lists only a Nickname, so there is no DeviceId to match against connected devices.
    /// </summary>
    [Fact]
    public void AnEntryWithoutDeviceIdIsNotAlreadyConnected() =>
        Assert.False(LoadConfigFile.IsDeviceAlreadyConnected(JObject.Parse("""{"DeviceType": "Pump", "ConfiguredProperties": [{"Nickname": "P1"}]}""")));

    [Fact]
    public void ANewAcquisitionDurationReplacesTheRunningTimer()
    {
        // Only _imageAcquisitionRunning is set by reflection; every other field keeps its default.
        var execution = (ProjectExecution)RuntimeHelpers.GetUninitializedObject(typeof(ProjectExecution));
        typeof(ProjectExecution).GetField("_imageAcquisitionRunning", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(execution, true);
        // One and two hours, far beyond the test's run, so neither timer's callback fires here.
        execution.SetAcquisitionTimerDuration(3_600_000);
        var first = execution.AcquisitionTimer;
        execution.SetAcquisitionTimerDuration(7_200_000);
        try
        {
            // The first timer no longer runs, so it cannot stop acquisition at its own due time.
            Assert.NotSame(first, execution.AcquisitionTimer);
            // Change returns false once a timer is disposed, so false shows the second call
            // disposed the first timer.
            Assert.False(first.Change(3_600_000, -1));
        }
        finally
        {
            // Disposing the first timer again is harmless; both are disposed so no timer outlives
            // the test.
            first.Dispose();
            execution.AcquisitionTimer.Dispose();
        }
    }

    [Fact]
    public void ARecipeIsLoadedInOrderInBaseUnitsWithItsDevicesAndVariables()
    {
        // Values are entered in bar while both properties are in kPa, so loading must convert: 1.5
        // bar is 150 kPa, and "1,2.5" bar is "100,250" kPa.
        var kPa = new Unit { Symbol = "kPa", UnitType = new UnitType { Type = "Pressure" } };
        var bar = new Unit { Symbol = "bar", UnitType = kPa.UnitType };
        var pressure = new Property { PropertyId = StepParameters.pressurePropertyId, Name = "Pressure", Unit = kPa };
        var sequence = new Property { PropertyId = StepParameters.pressureVariableSequencePropertyId, Name = "Pressure sequence", Unit = kPa };
        var pump = new RecipeDeviceType { Type = "Pump", DeviceTypeId = (int)DeviceTypes.FLUIGENT };
        // All three steps share the one pump device type, which is why one configured device is
        // expected.
        RecipeStep Step(int sequenceNumber, string name, params RecipeStepPropertyValue[] values) => new()
        {
            Sequence = sequenceNumber, Name = name, RecipeDeviceType = pump, RecipeStepPropertyValue = values,
            RecipeStepType = new RecipeStepType { Type = name, DeviceTypeId = (int)DeviceTypes.FLUIGENT },
        };
        // Phases and the steps in phase 1 are given out of sequence, so the loaded order proves
        // sorting by Sequence.
        var recipe = new Recipe
        {
            Name = "Flood", RecipeDeviceType = [pump],
            RecipePhase =
            [
                new RecipePhase { Sequence = 2, RecipeStep = [Step(1, "Stop")] },
                new RecipePhase
                {
                    Sequence = 1,
                    RecipeStep =
                    [
                        Step(2, "Sweep", new RecipeStepPropertyValue { Property = sequence, Value = "1,2.5", Variable = "P", Unit = bar }),
                        Step(1, "Ramp", new RecipeStepPropertyValue { Property = pressure, Value = "1.5", Variable = "p", Unit = bar }),
                    ],
                },
            ],
        };
        // The fresh database already holds the Pump and Temperature Controller device types, whose
        // ids must equal the enum values.
        using (var ctx = DatabaseContainer.NewContext())
        {
            // The device types steps are dispatched on are the database's own.
            Assert.Equal((int)DeviceTypes.FLUIGENT, ctx.DeviceType.Single(t => t.Type == "Pump").DeviceTypeId);
            Assert.Equal((int)DeviceTypes.TEMPERATURECONTROLLERTC720, ctx.DeviceType.Single(t => t.Type == "Temperature Controller").DeviceTypeId);
            ctx.Add(recipe);
            // SaveChanges stores the whole graph and fills recipe.RecipeId, which the load below
            // uses.
            ctx.SaveChanges();
        }

        var loaded = RecipeFactory.GetCompleteRecipeById(recipe.RecipeId);
        RecipeFactory.LoadRecipeDeviceList(loaded);
        RecipeFactory.LoadRecipeVariableList(loaded);

        // Phase 1 comes first, then within it Ramp (sequence 1) before Sweep (sequence 2), then
        // phase 2's Stop.
        Assert.Equal(["Ramp", "Sweep", "Stop"], loaded.RecipePhase.SelectMany(p => p.RecipeStep).Select(s => s.Name));
        // Ramp's pressure is first and Sweep's sequence second, matching the sorted step order.
        var values = loaded.RecipePhase.First().RecipeStep.SelectMany(s => s.RecipeStepPropertyValue).ToList();
        Assert.Equal(("150", "100,250"), (values[0].Value, values[1].Value));
        Assert.Equal("Pump", loaded.ConfiguredDevices.Single().Type);
        // "p" and "P" are one variable, set once for both steps.
        Assert.Single(loaded.ConfiguredVariables);
        // The fresh database holds only this recipe, so the next id matches nothing and the lookup
        // returns null instead of throwing.
        Assert.Null(RecipeFactory.GetCompleteRecipeById(recipe.RecipeId + 1));
    }

    [Fact]
    public async Task AMissingOrEmptyConfigurationFileIsCreatedAsOneThatLoads()
    {
        // With no file present, VerifyFile still returns true and the load that follows gives an
        // empty device list and no failure message.
        Assert.True(LoadConfigFile.VerifyFile());
        Assert.Empty(await LoadConfigFile.LoadCurrentDeviceConfiguration());
        Assert.Equal("", LoadConfigFile.GetFailedDevicesMessage());

        // An empty file is also accepted by VerifyFile and then loads with no failed devices.
        File.WriteAllText(LoadConfigFile.ConfigFile, "");
        Assert.True(LoadConfigFile.VerifyFile());
        await LoadConfigFile.LoadCurrentDeviceConfiguration();
        Assert.Empty(LoadConfigFile.FailedDevices);
    }

    [Fact]
    public async Task ConfigurationEntriesReachTheirFactoryAndFailuresAreReported()
    {
        // The type names devices save under select the loader's factory.
        JToken Entry(string type) => JObject.Parse($$"""{"DeviceType": "{{type}}", "ConfiguredProperties": [{"DeviceId": 7}, {"Nickname": "Bath"}]}""");
        Assert.Equal(HardwareDeviceType.TemperatureController, LoadConfigFile.SetFactoryFromJson(Entry("Temperature Controller")));
        Assert.Equal(HardwareDeviceType.ValveHost, LoadConfigFile.SetFactoryFromJson(Entry("Valve Host")));
        Assert.Equal(HardwareDeviceType.Valve, LoadConfigFile.SetFactoryFromJson(Entry("Valve")));
        // A type name with no factory maps to UnknownDevice.
        Assert.Equal(HardwareDeviceType.UnknownDevice, LoadConfigFile.SetFactoryFromJson(Entry("PID")));
        // Device 7 is not in the fresh database, so the lookup returns null.
        Assert.Null(await LoadConfigFile.GetDatabaseDevice((JArray)Entry("Pump")["ConfiguredProperties"]));

        // No file at all fails the whole load.
        await LoadConfigFile.LoadCurrentDeviceConfiguration();
        Assert.Equal("Following Devices failed to reconnect:\nThere was a major problem and Connection attempt exited\n", LoadConfigFile.GetFailedDevicesMessage());

        // FailedDevices can be replaced directly; each item pairs the entry with its reason.
        LoadConfigFile.FailedDevices = [new(Entry("Pump"), "Device not found in database")];
        // The line is built from the entry's DeviceId and Nickname, then the reason.
        Assert.Equal("Following Devices failed to reconnect:\n(Id - 7) Bath : Device not found in database\n", LoadConfigFile.GetFailedDevicesMessage());
    }
}
