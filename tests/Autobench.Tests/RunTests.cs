/*
 * Each test stores a bench and a prepared sample in a new SQLite file, then starts a run on that
 * bench and reads it back through GetCrashedRunByBench, which returns the bench's open run and
 * phase. One test adds and removes a run sample; the other finishes, resumes and re-phases the
 * run.
 */
using CalsaLin;
using PortalWebServer.Api.Data.Entities;
using StorageAbstractionLayerPortal;

namespace Autobench.Tests;

/// <summary>
/// A run's samples and its reopening, on a fresh SQLite file per test as in DataLayerTests.
/// </summary>
[Collection("SystemLogger")]
public class RunTests
{
    private readonly Bench bench = new() { BenchId = 1, Name = "B1" };

    public RunTests()
    {
        // DbFile is static and must be set before NewContext, so each test gets its own empty
        // database.
        DatabaseContainer.DbFile = Path.Combine(Path.GetTempPath(), $"autobench-{Guid.NewGuid():N}.db");
        using var ctx = DatabaseContainer.NewContext();
        // Prepared sample 5 is the one the run sample points at, and its name is what is read
        // back.
        ctx.AddRange(bench, new PreparedSample { PreparedSampleId = 5, Name = "Brine 2%", TargetSample = new TargetSample { TargetSampleId = 3 } });
        ctx.SaveChanges();
    }

    [Fact]
    public async Task ARunSampleIsReadBackWithItsNameAndRemoved()
    {
        var run = await DatabaseContainer.Instance.GetNewRunAndPhase("R1", null, bench);
        var added = await StorageAbstractionLayer.AddNewRunSample(new RunSample { RunId = run.RunId, PreparedSampleId = 5 });

        var (open, _) = DatabaseContainer.GetCrashedRunByBench(bench);
        Assert.Equal("Brine 2%", Assert.Single(open.RunSample).PreparedSample.Name);
        StorageAbstractionLayer.RemoveRunSample(added);
        Assert.Empty(DatabaseContainer.GetCrashedRunByBench(bench).Item1.RunSample);
    }

    [Fact]
    public async Task AResumedRunIsTheOpenRunWithItsNewPhase()
    {
        var run = await DatabaseContainer.Instance.GetNewRunAndPhase("R1", null, bench);
        // The run must be finished before ResumeRun can reopen it and GetNewPhase can add a second
        // phase.
        Assert.True(await DatabaseContainer.FinishRun(run, run.Phase.Single(), true, null, FinishRunChipOption.Reset_Chip));

        Assert.True(await DatabaseContainer.ResumeRun(run));
        var phase = await DatabaseContainer.GetNewPhase(run, null, null);
        var (open, openPhase) = DatabaseContainer.GetCrashedRunByBench(bench);
        // Comparing tuples checks the run and phase ids in one assertion.
        Assert.Equal((run.RunId, phase.PhaseId), (open.RunId, openPhase.PhaseId));
    }
}
