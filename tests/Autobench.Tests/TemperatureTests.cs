using System.Reflection;
using System.Runtime.CompilerServices;
using CalsaLin;
using PortalWebServer.Api.Data.Entities;

namespace Autobench.Tests;

/// <summary>
/// Temperature control groups and tolerances. A device's constructor reaches WPF, so the devices are
/// made without it and given only what the code under test reads; the database is a fresh SQLite
/// file, in the logging tests' collection as in DataLayerTests.
/// </summary>
[Collection("SystemLogger")]
public class TemperatureTests
{
    private static T Bare<T>(params (string Field, object Value)[] fields)
    {
        var device = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var (name, value) in fields)
            for (var type = typeof(T); type != null; type = type.BaseType)
                if (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } field) { field.SetValue(device, value); break; }
        return device;
    }

    private static PeldenorTemperatureController Member(double temperature, int weight) =>
        Bare<PeldenorTemperatureController>(("temperature", temperature), ("_groupWeight", weight));

    [Fact]
    public void AGroupsTemperatureIsTheWeightedAverageOrThePlainOneWhenNoMemberCarriesWeight()
    {
        var average = typeof(TemperatureControlGroup).GetMethod("GetAvgTemperature", BindingFlags.NonPublic | BindingFlags.Static)!;
        double Of(params ITemperatureController[] members) => (double)average.Invoke(null, [members])!;

        Assert.Equal(35, Of(Member(20, 1), Member(40, 3)));
        // Weights of 0 (as Peldenor and Julabo start, and the LabJack sensor keeps) count alike.
        Assert.Equal(30, Of(Member(20, 0), Member(40, 0)));
    }

    [Fact]
    public void TolerancesAreShownAndStoredAsTemperatureDifferences()
    {
        // The selected unit is static; its setter notifies through WPF, so the field is set.
        var selected = typeof(Units).GetField("temperatureUnitsSelected", BindingFlags.NonPublic | BindingFlags.Static)!;
        selected.SetValue(null, "°F");
        try
        {
            Assert.Equal(0.9, Bare<TemperatureControlGroup>(("_recipeTolerance", 0.5)).DisplayRecipeTolerance, 6);
            Assert.Equal(0.9, Bare<PeldenorTemperatureController>(("_recipeTolerance", 0.5)).DisplayRecipeTolerance, 6);
            Assert.Equal(-1.8, Bare<PeldenorTemperatureController>(("_tempOffsetCalibration", -1.0)).DisplayTempOffsetCalibration, 6);

            var sensor = Bare<TinCan>();
            sensor.DisplayTemperatureTolerance = 0.9m;
            Assert.Equal(0.5, sensor.TemperatureTolerance, 6);
        }
        finally { selected.SetValue(null, "°C"); }
    }

    [Fact]
    public async Task ASavedGroupIsFoundUnderTheTypeAndBrandTheGroupListLooksUp()
    {
        DatabaseContainer.DbFile = Path.Combine(Path.GetTempPath(), $"autobench-{Guid.NewGuid():N}.db");
        using (var ctx = DatabaseContainer.NewContext())
        {
            ctx.Bench.Add(new Bench { BenchId = 4, Name = "B4" });
            ctx.SaveChanges();
        }
        // What TemperatureControlGroup's constructor gives a group, on the bench it is saved for.
        var group = Bare<TemperatureControlGroup>(("name", "Temp Group_1"), ("nickname", "Chip stage"), ("benchId", (int?)4),
            ("deviceType", "Temperature Control Group"), ("brandName", "Northwind Instruments"), ("deviceTypeId", 110), ("brandId", 31));
        var row = await DatabaseContainer.GetDeviceFromIDevice(group);

        var saved = Assert.Single(await DatabaseContainer.GetDeviceListByTypeBenchAndBrand(110, 4, 31));
        Assert.Equal((row.DeviceId, "Chip stage", "Temperature Control Group", "Northwind Instruments"),
            (saved.DeviceId, saved.Nickname, saved.DeviceType.Type, saved.Brand.Name));
    }
}
