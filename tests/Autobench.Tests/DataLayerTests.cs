/*
 * Runs the bench data layer against a real SQLite file. Each test seeds rows through one context,
 * calls the cache-merge, note, run, recipe or logging routines, and then reads the results back
 * through another context, so the assertions see only what was saved. The last tests cover other
 * paths. The portal migrations must script both upward and back down. Calls on missing rows must
 * report false, null or empty. A task that overruns the shared timeout must set the API timeout
 * flag.
 */
using CalsaLin;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PortalWebServer.Api.Data;
using PortalWebServer.Api.Data.Entities;
using StorageAbstractionLayerPortal;

namespace Autobench.Tests;

/// <summary>
/// The data layer on a fresh SQLite file per test. It shares the collection of the logging
/// tests because the database layer hooks the same static log handlers.
/// </summary>
[Collection("SystemLogger")]
public class DataLayerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so setting the static DbFile here gives every
    /// test its own file. Because DbFile is static, tests in this class must not run in parallel,
    /// which membership in one collection ensures.
    /// </summary>
    public DataLayerTests() => DatabaseContainer.DbFile = Path.Combine(Path.GetTempPath(), $"autobench-{Guid.NewGuid():N}.db");

    /// <summary>
    /// All rows are added to one context and saved once, so related objects reached through
    /// navigation properties are inserted in the same save. Disposing the context keeps later reads
    /// from seeing its tracked objects.
    /// </summary>
    private static void Seed(params object[] rows)
    {
        using var ctx = DatabaseContainer.NewContext();
        ctx.AddRange(rows);
        ctx.SaveChanges();
    }

    [Fact]
    public void FileStorageMergeUpdatesTheCacheAndCascadesToItsLinksAndTheirNotes()
    {
        // The cached row holds prefix "p" and bucket "keep", so the incoming "P" and null bucket
        // show what the merge leaves alone.
        Seed(new Bench { BenchId = 1, Name = "B1" }, new FileStorage { FileStorageId = 5, Name = "old.png", Prefix = "p", Bucket = "keep" });
        var incoming = new FileStorage
        {
            FileStorageId = 5, FileTypeId = 2, Name = "thumbnail.jpg", Prefix = "P", Bucket = null,
            // The second link names a bench the cache does not hold: it is logged and skipped.
            BenchFileStorage = [new BenchFileStorage { BenchId = 1, FileStorageId = 5 }, new BenchFileStorage { BenchId = 77, FileStorageId = 5 }],
            FileStorageNote = [new FileStorageNote { FileStorageId = 5, NoteId = 9, Note = new Note { NoteId = 9, Text = "calibrated", DateTime = 100 } }],
        };
        // This context is disposed before the check context reads, so only saved changes are
        // observed.
        using (var cache = DatabaseContainer.NewContext())
            StorageAbstractionLayer.UpdateCache_FileStorage(cache, [incoming]);

        using var check = DatabaseContainer.NewContext();
        var file = check.FileStorage.Single();
        // A change of letter case only is not copied, and a null bucket keeps the cached one.
        Assert.Equal(("thumbnail.jpg", "p", "keep", (int?)2), (file.Name, file.Prefix, file.Bucket, file.FileTypeId));
        // Only the link to bench 1 survives, because bench 77 was never seeded.
        Assert.Equal([1], check.Set<BenchFileStorage>().Select(l => l.BenchId));
        // The note link and its note arrive through the file's merge, not through a separate note
        // merge.
        Assert.Equal(5, check.Set<FileStorageNote>().Single().FileStorageId);
        Assert.Equal("calibrated", check.Note.Single().Text);
    }

    [Fact]
    public void NoteMergeKeepsWhatANullDoesNotReplaceAndCascadesToItsLinks()
    {
        // The cached note has employee 3 and lower-case text. The incoming copy has a null
        // employee, capitalised text and a DateTime of 200.
        Seed(new Employee { EmployeeId = 3 }, new Run { RunId = 4, Name = "R4" }, new Note { NoteId = 9, EmployeeId = 3, Text = "leak at valve 2" });
        var incoming = new Note { NoteId = 9, EmployeeId = null, Text = "Leak at valve 2", DateTime = 200, RunNote = [new RunNote { RunId = 4, NoteId = 9 }] };
        using (var cache = DatabaseContainer.NewContext())
            StorageAbstractionLayer.UpdateCache_Note(cache, [incoming]);

        // The run passed here carries only its id, so the note is found through the RunNote link
        // that the merge cascaded. The expected values are: employee 3 kept from the cache, the
        // text unchanged because only its case differs, and DateTime 200 copied.
        var note = Assert.Single(StorageAbstractionLayer.GetNotesForObject(new Run { RunId = 4 })).Note;
        Assert.Equal(((int?)3, "leak at valve 2", (long?)200), (note.EmployeeId, note.Text, note.DateTime));
    }

    [Fact]
    public void ANullAmongIncomingFilesAndNotesIsSkippedAndTheOthersMergedAndCascaded()
    {
        Seed(new Bench { BenchId = 1, Name = "B1" }, new Run { RunId = 4, Name = "R4" });
        var file = new FileStorage { FileStorageId = 5, Name = "a.png", BenchFileStorage = [new BenchFileStorage { BenchId = 1, FileStorageId = 5 }] };
        var note = new Note { NoteId = 9, Text = "leak", RunNote = [new RunNote { RunId = 4, NoteId = 9 }] };
        using (var cache = DatabaseContainer.NewContext())
        {
            // The null comes last in the file list and first in the note list, so skipping works
            // in either position.
            StorageAbstractionLayer.UpdateCache_FileStorage(cache, [file, null]);
            StorageAbstractionLayer.UpdateCache_Note(cache, [null, note]);
        }

        using var check = DatabaseContainer.NewContext();
        Assert.Equal(("a.png", 1), (check.FileStorage.Single().Name, check.Set<BenchFileStorage>().Single().BenchId));
        Assert.Equal(("leak", 4), (check.Note.Single().Text, check.Set<RunNote>().Single().RunId));
    }

    [Fact]
    public async Task ANoteWrittenOnARunIsSavedWithItsReferences()
    {
        // The Project is seeded with its Contract, Client and ProjectType objects, which this
        // single save inserts together.
        Seed(new Run { RunId = 4, Name = "R4" }, new Test { TestId = 6, Project = new Project { Contract = new Contract { Client = new Client() }, ProjectType = new ProjectType() } });
        var lookup = await StorageAbstractionLayer.CreateNewNoteLookup(new Run { RunId = 4 }, null);
        lookup.Note.Text = "pressure held";
        var testNote = new TestNote { TestId = 6 };
        // The note is saved once and linked to both the run lookup and the TestNote. The read
        // through test 6 below shows the TestNote link was stored.
        StorageAbstractionLayer.SaveReferenceNotes([lookup, testNote], lookup.Note);

        Assert.Equal("pressure held", Assert.Single(StorageAbstractionLayer.GetNotesForObject(new Test { TestId = 6 })).Note.Text);
        var again = new TestNote { TestId = 6 };
        // A fresh TestNote for test 6 is marked selected because the note already has a link to
        // that test.
        StorageAbstractionLayer.CheckIfLookupAlreadyExists(lookup, [again]);
        Assert.True(again.IsSelected);
    }

    [Fact]
    public async Task ARunAndItsPhaseAreCreatedAndFinished()
    {
        var bench = new Bench { BenchId = 1, Name = "B1" };
        var employee = new Employee { EmployeeId = 3, FirstName = "Ada" };
        var setup = new PhaseType { PhaseTypeId = 1, Type = "Setup" };
        var chip = new Chip { ChipId = 8, Name = "C8" };
        var failed = new RunResultType { RunResultTypeId = 2, Type = "Leak" };
        Seed(bench, employee, setup, chip, failed);
        // SAL belongs to the shared Instance, so the handler is attached only around the call and
        // detached right after. Otherwise it would collect ids from later runs.
        var db = DatabaseContainer.Instance;
        var announced = new List<int>();
        EventHandler<NewIdInsertedEventArgs> onRun = (_, e) => announced.Add(e.DatabaseId);
        db.SAL.GotNewRunId += onRun;
        var run = await db.GetNewRunAndPhase("R1", null, bench, null, setup, employee);
        db.SAL.GotNewRunId -= onRun;

        // Exactly one id is announced, and it equals the new run's id.
        Assert.Equal([run.RunId], announced);
        var phase = Assert.Single(run.Phase);
        // The phase receives one operator row, for the employee passed in.
        Assert.Equal(3, Assert.Single(phase.PhaseOperator).EmployeeId);
        Assert.True(await DatabaseContainer.InsertRunChip(new RunChip { RunId = run.RunId, ChipId = 8, Run = run, Chip = chip }));
        // Before FinishRun, the open run and phase on the bench are the ones just created. After
        // FinishRun, the same query returns (null, null).
        var (openRun, openPhase) = DatabaseContainer.GetCrashedRunByBench(bench);
        Assert.Equal((run.RunId, phase.PhaseId), (openRun.RunId, openPhase.PhaseId));

        // The saved run is expected to carry IsSuccessful false, result type 2, the chip's
        // FinishStatus as the option's name, and end times on both run and phase.
        Assert.True(await DatabaseContainer.FinishRun(run, phase, false, failed, FinishRunChipOption.Reuse_Chip));
        Assert.Equal((null, null), DatabaseContainer.GetCrashedRunByBench(bench));
        using var check = DatabaseContainer.NewContext();
        var saved = check.Run.Include(r => r.Phase).Include(r => r.RunChip).Single();
        Assert.Equal(((bool?)false, (int?)2, "Reuse_Chip"), (saved.IsSuccessful, saved.RunResultTypeId, saved.RunChip.Single().FinishStatus));
        Assert.NotNull(saved.DateTimeEnd);
        Assert.NotNull(saved.Phase.Single().DateTimeEnd);
    }

    [Fact]
    public async Task ARecipeIsReadBackWithItsPhasesStepsAndPropertyValues()
    {
        // One Unit object serves both the property and the value, so it is saved as a single row.
        var psi = new Unit { Symbol = "psi", UnitType = new UnitType { Type = "Pressure" } };
        var pressure = new Property { Name = "Pressure", Unit = psi };
        var pump = new RecipeDeviceType { Type = "Pump", DeviceType = new DeviceType { Type = "Pump" } };
        // Sequence 2 is listed before sequence 1, so the read-back phases are picked by Sequence
        // rather than by position.
        var recipe = new Recipe
        {
            Name = "Flood", RecipeDeviceType = [pump],
            RecipePhase =
            [
                new RecipePhase { Sequence = 2, RecipeStep = [new RecipeStep { Name = "Hold", RecipeStepType = new RecipeStepType { Type = "Wait" } }] },
                new RecipePhase
                {
                    Sequence = 1,
                    RecipeStep = [new RecipeStep
                    {
                        // The step type has a null DeviceTypeId, while the step itself carries the
                        // recipe's device type.
                        Name = "Ramp", RecipeDeviceType = pump, RecipeStepType = new RecipeStepType { Type = "PressureRamp", DeviceTypeId = null },
                        RecipeStepPropertyValue = [new RecipeStepPropertyValue { Property = pressure, Value = "100,200", Variable = "P", Unit = psi }],
                    }],
                },
            ],
        };
        // The second recipe has test type 5. GetRecipeList(6) is expected to return only "Flood",
        // which has no test type.
        Seed(recipe, new Recipe { Name = "Other test type", TestTypeId = 5 });

        var read = DatabaseContainer.GetCompleteRecipeById(recipe.RecipeId);
        var ramp = read.RecipePhase.Single(p => p.Sequence == 1).RecipeStep.Single();
        var value = ramp.RecipeStepPropertyValue.Single();
        Assert.Equal(("Pressure", "Pressure", "PressureRamp"), (value.Property.Name, value.Property.Unit.UnitType.Type, ramp.RecipeStepType.Type));
        // After the read, the step and the recipe share one RecipeDeviceType instance, not two
        // copies.
        Assert.Same(read.RecipeDeviceType.Single(), ramp.RecipeDeviceType);
        // The lookup finds variable "P" from "p" and takes the first of "100,200", giving 100.
        Assert.Equal(100, ramp.GetVariableDefaultValueFirst("p"));
        Assert.Equal(["Flood"], (await DatabaseContainer.GetRecipeList(6)).Select(r => r.Name));

        // This is called before run 4 exists and still returns an object to fill in. The run row
        // is seeded only after, ahead of the insert.
        var runRecipe = DatabaseContainer.GetRunRecipeById(4, recipe.RecipeId);
        Seed(new Run { RunId = 4 });
        runRecipe.NumberOfStarts++;
        runRecipe.Recipe = read;
        runRecipe.SetRecipeMetadata(read);
        // The first call stores NumberOfStarts 1. The second call, after only Status changes, must
        // update that row: reading back gives 1 start and "Complete".
        Assert.True(await DatabaseContainer.InsertOrUpdateRunRecipe(runRecipe));
        runRecipe.Status = "Complete";
        Assert.True(await DatabaseContainer.InsertOrUpdateRunRecipe(runRecipe));
        Assert.Equal((1, "Complete"), (DatabaseContainer.GetRunRecipeById(4, recipe.RecipeId).NumberOfStarts, DatabaseContainer.GetRunRecipeById(4, recipe.RecipeId).Status));
    }

    [Fact]
    public void MigrationsProduceTheirSqlScript()
    {
        // The migrations are the portal's, written for its MySQL database.
        using var ctx = new interfaceContext(new DbContextOptionsBuilder<interfaceContext>().UseMySQL("Server=portal.invalid;Database=portal").Options);
        // Generating scripts needs no server, so the unreachable MySQL host is never contacted.
        var migrator = ctx.GetService<IMigrator>();
        var up = migrator.GenerateScript();
        // This scripts the down path from the named migration back to an empty database
        // (InitialDatabase).
        var down = migrator.GenerateScript("20260128133217_AlignIndexNames", Migration.InitialDatabase);

        Assert.Contains("ALTER TABLE `WaferRequests` ADD CONSTRAINT `FK_WaferRequests_Contract_ContractId`", up);
        Assert.Contains("INSERT INTO `ChipHolderChipModel` (`Name`)", up);
        Assert.Contains("DROP TABLE `TenantRevenueTarget`", up);
        Assert.Contains("CREATE INDEX `IX_DbQueryStats_Hash`", up);
        Assert.Contains("VALUES ('20260128133217_AlignIndexNames'", up);
        Assert.Contains("CREATE TABLE `TenantRevenueTarget`", down);
        Assert.Contains("DELETE FROM `ChipHolderChipModel`", down);
    }

    [Fact]
    public async Task ImageStacksAndLogMessagesAreRecordedInTheDatabase()
    {
        Seed(new Run { RunId = 4, Name = "R4" }, new Phase { PhaseId = 7, RunId = 4 });
        // CurrentLogFolder is built under LogLocation from the run and phase given to
        // SetLoggingInfo, ending in "Run 4 R4" then "Phase 7".
        LoggingControl.LogLocation = Path.GetTempPath();
        LoggingControl.SetLoggingInfo(null, null, null, new Run { RunId = 4, Name = "R4" }, new Phase { PhaseId = 7 }, null, null, null, null, null);
        // The new stack takes its run and phase ids from the logging info set just above, not from
        // the stack passed in.
        var stack = await LoggingControl.Instance.DetermineNewRawImageStackIDAsync(new RawImageStack { DeviceId = 2, Name = "Core A" });
        Assert.Equal((4, 7), (stack.RunId, stack.PhaseId));
        Assert.Equal("Core A", await DatabaseContainer.GetLastRawImageStackName());
        Assert.EndsWith(Path.Combine("Run 4 R4", "Phase 7"), LoggingControl.CurrentLogFolder);

        // The init queries run before audit logging. Afterwards SelectBenchList is expected to
        // hold a single bench named after this machine.
        await DatabaseContainer.Instance.CallInitQueriesAndInitializeSelectLists();
        GeneralServices.AuditLogger.Notice("valve 3 opened");
        await LoggingAbstractionLayer.Instance.LogSessionStats(2, new Employee { FirstName = "Ada" });
        // Audit messages reach the logger's handler on the thread pool.
        Assert.True(SpinWait.SpinUntil(() =>
        {
            // Each poll flushes the pre-buffer, because messages wait there before they reach
            // SystemLog.
            LoggingAbstractionLayer.Instance.FlushPreBufferToDatabase();
            using var logged = DatabaseContainer.NewContext();
            return logged.SystemLog.Any(l => l.Message == "valve 3 opened");
        }, TimeSpan.FromSeconds(5)));
        using var check = DatabaseContainer.NewContext();
        // LogSessionStats(2, …) is expected to write a SESSION row mentioning 2 devices.
        Assert.Contains(check.SystemLog, l => l.Category == "SESSION" && l.Message.Contains("2 devices"));
        Assert.Equal(Environment.MachineName, Assert.Single(DatabaseContainer.Instance.SelectBenchList).MachineName);
    }

    [Fact]
    public async Task RefusedAndFailedCallsReportRatherThanThrow()
    {
        // The licence check stays in force: the stand-in licence service refuses every key.
        var settings = Path.Combine(Path.GetTempPath(), $"autobench-settings-{Guid.NewGuid():N}.json");
        File.WriteAllText(settings, """{ "LicenseKey": "ABCD-1234", "TenantId": 1 }""");
        SettingsJsonReader.SettingsFile = settings;
        // The tenant id is read from the file, while IsSetUp stays false because the key is
        // refused.
        Assert.Equal((false, 1), (SettingsJsonReader.IsSetUp, Interbase.TenantId));

        // Run 99, chip 98 and sample 98 do not exist. Each call is expected to return false, null
        // or an empty list rather than throw, and a string, not being an entity, gives no lookup.
        Assert.False(await DatabaseContainer.FinishRun(new Run { RunId = 99 }, null, true, null, FinishRunChipOption.Reset_Chip));
        Assert.False(await DatabaseContainer.InsertRunChip(new RunChip { RunId = 99, ChipId = 98 }));
        Assert.Null(await StorageAbstractionLayer.AddNewRunSample(new RunSample { RunId = 99, PreparedSampleId = 98 }));
        Assert.Empty(StorageAbstractionLayer.GetNotesForObject(new Sample()));
        Assert.Null(await StorageAbstractionLayer.CreateNewNoteLookup("not an entity", null));

        // Timeout is static and shared, so the old limit is saved here and restored in finally.
        var limit = TaskHandlingLib.Timeout;
        TaskHandlingLib.Timeout = TimeSpan.FromMilliseconds(50);
        try
        {
            // The 500 ms task exceeds the 50 ms limit, which yields a TimeoutException and sets
            // ApiTimedOut.
            await Assert.ThrowsAsync<TimeoutException>(() => TaskHandlingLib.Run(() => { Thread.Sleep(500); return 0; }));
            Assert.True(TaskHandlingLib.ApiTimedOut);
        }
        finally { TaskHandlingLib.Timeout = limit; }
        // A call that finishes within the limit clears the ApiTimedOut flag again.
        await TaskHandlingLib.Run(() => 0);
        Assert.False(TaskHandlingLib.ApiTimedOut);
    }
}
