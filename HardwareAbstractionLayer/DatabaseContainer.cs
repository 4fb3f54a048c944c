using System.ComponentModel;
using GeneralServices;
using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data;
using PortalWebServer.Api.Data.Entities;
using StorageAbstractionLayerPortal;

namespace CalsaLin
{
    /// <summary>
    /// What becomes of a run's chips when the run is finished; recorded on each RunChip.
    /// </summary>
    public enum FinishRunChipOption
    {
        Reset_Chip,
        Reuse_Chip,
        KeepRunAndChip,
        ReturnToDep,
        SentForRetest,
        FinalCompleted,
        ShippedWithABatch,
        ReturnToWB,
        SentForAssemblyRetest,
        ContinueForNextPhase,
        ReturnToAssembly,
        Cancelled,
        MeterChip,
    }

    /// <summary>
    /// The program's access to the bench's local database (the SQLite file DbFile, created from the
    /// model on first use): benches, devices and their saved properties, projects, tests, runs,
    /// phases, chips, samples and recipes. Lookups by id return detached entities; the insert and
    /// update methods write only the entity given, not what it references. Where the portal server
    /// was asked, the local database answers.
    /// </summary>
    public partial class DatabaseContainer : INotifyPropertyChanged
    {
        private static readonly Lazy<DatabaseContainer> instance = new(() => new DatabaseContainer());
        public static DatabaseContainer Instance => instance.Value;

        /// <summary>
        /// Writes are made one at a time, so concurrent find-or-create calls do not add a row twice.
        /// </summary>
        private static readonly object WriteLock = new();
        private static string createdFile;
        private static object uiDispatcher;

        /// <summary>
        /// Path of the local database file.
        /// </summary>
        public static string DbFile { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autobench", "AutobenchLocal.db");

        public static string AutobenchVersion { get; set; } = "";

        protected DatabaseContainer()
        {
        }

        /// <summary>
        /// Storage events: the ids given to new runs and phases.
        /// </summary>
        public StorageAbstractionLayer SAL { get; } = new();

        #region Context

        /// <summary>
        /// A context on DbFile; the file and its tables are created the first time.
        /// </summary>
        public static interfaceContext NewContext()
        {
            var ctx = new interfaceContext(DbFile);
            lock (WriteLock)
            {
                if (createdFile != DbFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DbFile)));
                    ctx.Database.EnsureCreated();
                    createdFile = DbFile;
                }
            }
            return ctx;
        }

        private static T Query<T>(Func<interfaceContext, T> query)
        {
            using var ctx = NewContext();
            return query(ctx);
        }

        private static Task<T> QueryAsync<T>(Func<interfaceContext, T> query) => TaskHandlingLib.Run(() => Query(query));

        internal static T Write<T>(Func<interfaceContext, T> write)
        {
            lock (WriteLock)
            {
                using var ctx = NewContext();
                return write(ctx);
            }
        }

        internal static Task<T> WriteAsync<T>(Func<interfaceContext, T> write) => TaskHandlingLib.Run(() => Write(write));

        /// <summary>
        /// Inserts or updates this one entity; entities it references are left as they are.
        /// </summary>
        internal static void Store(interfaceContext ctx, object entity, bool insert)
        {
            ctx.ChangeTracker.AutoDetectChangesEnabled = false;
            ctx.Entry(entity).State = insert ? EntityState.Added : EntityState.Modified;
            ctx.SaveChanges();
            ctx.Entry(entity).State = EntityState.Detached;
        }

        private static Task<bool> StoreAsync(object entity, bool insert) => WriteAsync(ctx =>
        {
            try
            {
                Store(ctx, entity, insert);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error($"Failed to save {entity.GetType().Name}", ex, "DATABASE");
                return false;
            }
        });

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        #endregion

        #region Notification

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Change notifications go out on the UI thread once the UI has handed over its dispatcher.
        /// </summary>
        public static void SetUidispatcher(System.Windows.Threading.Dispatcher dispatcher) => uiDispatcher = dispatcher;

        private void OnPropertyChanged(string propertyName)
        {
            if (uiDispatcher != null)
                RaiseOnUi(propertyName);
            else
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void RaiseOnUi(string propertyName) =>
            ((System.Windows.Threading.Dispatcher)uiDispatcher).BeginInvoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));

        private Run initRun;
        private Phase initPhase;
        private bool initialized;
        private bool updatingFromDB;

        /// <summary>
        /// The run (and its open phase) this bench left open, found by the init queries.
        /// </summary>
        public Run InitRun { get => initRun; private set { initRun = value; OnPropertyChanged(nameof(InitRun)); } }
        public Phase InitPhase { get => initPhase; private set { initPhase = value; OnPropertyChanged(nameof(InitPhase)); } }
        public bool Initialized { get => initialized; private set { initialized = value; OnPropertyChanged(nameof(Initialized)); } }
        public bool UpdatingFromDB { get => updatingFromDB; private set { updatingFromDB = value; OnPropertyChanged(nameof(UpdatingFromDB)); } }

        #endregion

        #region Init and benches

        private List<Bench> selectBenchList = new();

        /// <summary>
        /// The benches in the local database (the Advanced tab lists them).
        /// </summary>
        public List<Bench> SelectBenchList { get => selectBenchList; private set { selectBenchList = value; OnPropertyChanged(nameof(SelectBenchList)); } }

        public void SetSelectBenchList() => SelectBenchList = Query(ctx => ctx.Bench.AsNoTracking().OrderBy(b => b.BenchId).ToList());

        /// <summary>
        /// Every run in the local database.
        /// </summary>
        public List<Run> LocalRuns => Query(ctx => ctx.Run.AsNoTracking().ToList());

        /// <summary>
        /// Opens the database, gives this machine its bench the first time, loads the bench list
        /// and finds the run the bench left open. UpdatingFromDB is set meanwhile.
        /// </summary>
        public async Task CallInitQueriesAndInitializeSelectLists()
        {
            UpdatingFromDB = true;
            StorageAbstractionLayer.InInitDataFromDB = true;
            try
            {
                Interbase.PreviousCacheRefresh = Interbase.LastCacheRefresh;
                Interbase.LastCacheRefresh = Now();
                // Starts collecting the program's log messages for the database.
                _ = LoggingAbstractionLayer.Instance;
                var bench = await WriteAsync(ctx =>
                {
                    var own = ctx.Bench.OrderBy(b => b.BenchId).LastOrDefault(b => b.MachineName == Environment.MachineName);
                    if (own == null)
                    {
                        own = new Bench { Name = Environment.MachineName, MachineName = Environment.MachineName };
                        Store(ctx, own, true);
                    }
                    return own;
                });
                SetSelectBenchList();
                (InitRun, InitPhase) = GetCrashedRunByBench(bench);
                Initialized = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Critical("Init queries on the local database failed", ex, "DATABASE");
            }
            finally
            {
                StorageAbstractionLayer.InInitDataFromDB = false;
                UpdatingFromDB = false;
            }
        }

        public static Bench GetBenchById(int? benchId) => Query(ctx => ctx.Bench.AsNoTracking().FirstOrDefault(b => b.BenchId == benchId));

        public static Bench GetLastBenchByMachineName(string machineName) =>
            Query(ctx => ctx.Bench.AsNoTracking().OrderBy(b => b.BenchId).LastOrDefault(b => b.MachineName == machineName));

        public Task UpdateBenchAsync(Bench bench) => StoreAsync(bench, false);

        public void UpdateBenchAutobenchVersion(Bench bench)
        {
            bench.LastAutobenchVersion = AutobenchVersion;
            _ = UpdateBenchAsync(bench);
        }

        #endregion

        #region Devices

        private static IQueryable<Device> FullDevices(interfaceContext ctx) =>
            ctx.Device.AsNoTracking().Include(d => d.DeviceType).Include(d => d.Brand).Include(d => d.DevicePropertyValue).ThenInclude(v => v.Property);

        public static Task<Device> GetDeviceByDeviceId(int deviceId) => QueryAsync(ctx => FullDevices(ctx).FirstOrDefault(d => d.DeviceId == deviceId));

        /// <summary>
        /// The local database is the cache, so this is the same lookup as GetDeviceByDeviceId.
        /// </summary>
        public static Task<Device> CacheFirstGetDeviceByDeviceId(int deviceId) => GetDeviceByDeviceId(deviceId);

        public static Task<List<Device>> GetDeviceListByTypeBenchAndBrand(int deviceTypeId, int benchId, int brandId) =>
            QueryAsync(ctx => FullDevices(ctx).Where(d => d.DeviceTypeId == deviceTypeId && d.BenchId == benchId && d.BrandId == brandId).ToList());

        public static Task UpdateDeviceAsync(Device device) => StoreAsync(device, false);

        /// <summary>
        /// The device's row: by its DeviceId, else by serial number, else by name and nickname on
        /// its bench. A device the database does not know yet is added from its own properties.
        /// </summary>
        public static async Task<Device> GetDeviceFromIDevice(IDeviceBase device)
        {
            int deviceId = await WriteAsync(ctx => FindOrAddDevice(ctx, device).DeviceId);
            return await GetDeviceByDeviceId(deviceId);
        }

        private static Device FindOrAddDevice(interfaceContext ctx, IDeviceBase device)
        {
            var found = device.DeviceId != null
                ? ctx.Device.FirstOrDefault(d => d.DeviceId == device.DeviceId)
                : !string.IsNullOrEmpty(device.SerialNumber)
                    ? ctx.Device.FirstOrDefault(d => d.SerialNumber == device.SerialNumber && d.Name == device.Name)
                    : ctx.Device.FirstOrDefault(d => d.Name == device.Name && d.Nickname == device.Nickname && d.BenchId == device.BenchId);
            if (found != null)
                return found;
            var added = new Device { DateLastSeen = Now() };
            CopyDevice(ctx, device, added);
            Store(ctx, added, true);
            return added;
        }

        /// <summary>
        /// Copies the device's identity onto its row; its type and brand rows are added when new.
        /// </summary>
        private static void CopyDevice(interfaceContext ctx, IDeviceBase device, Device row)
        {
            row.Name = device.Name;
            row.Nickname = device.Nickname;
            row.SerialNumber = device.SerialNumber;
            row.AssetNumber = device.AssetNumber;
            row.Model = device.Model;
            row.BenchId = device.BenchId;
            row.ControllerId = device.ControllerId;
            var type = device.DeviceTypeId > 0
                ? ctx.DeviceType.Find(device.DeviceTypeId) ?? new DeviceType { DeviceTypeId = device.DeviceTypeId, Type = device.DeviceType }
                : string.IsNullOrEmpty(device.DeviceType) ? null
                : ctx.DeviceType.FirstOrDefault(t => t.Type == device.DeviceType) ?? new DeviceType { Type = device.DeviceType };
            if (type != null && ctx.Entry(type).State == EntityState.Detached)
                Store(ctx, type, true);
            row.DeviceTypeId = type?.DeviceTypeId;
            if (device.BrandId > 0 && ctx.Brand.Find(device.BrandId) == null)
                Store(ctx, new Brand { BrandId = device.BrandId, Name = device.BrandName }, true);
            row.BrandId = device.BrandId > 0 ? device.BrandId : null;
        }

        /// <summary>
        /// Writes the device's identity to its row, marks it seen now, and gives the device the
        /// row's DeviceId.
        /// </summary>
        public async Task RegisterUpdateDevice(IDeviceBase device)
        {
            var row = await WriteAsync(ctx =>
            {
                var row = FindOrAddDevice(ctx, device);
                CopyDevice(ctx, device, row);
                row.DateLastSeen = Now();
                Store(ctx, row, false);
                return row;
            });
            device.DeviceId = row.DeviceId;
            device.DeviceTypeId = row.DeviceTypeId ?? device.DeviceTypeId;
        }

        /// <summary>
        /// The device's saved properties by name; empty for a device without a DeviceId.
        /// </summary>
        public Task<Dictionary<string, string>> GetDeviceProperties(IDeviceBase device) => QueryAsync(ctx =>
            ctx.DevicePropertyValue.AsNoTracking().Where(v => v.DeviceId == device.DeviceId).Include(v => v.Property)
                .ToList().GroupBy(v => v.Property.Name).ToDictionary(g => g.Key, g => g.Last().Value));

        /// <summary>
        /// Saves one named property value of the device; the property is added when new.
        /// </summary>
        public Task UpdateDevicePropertyValue(IDeviceBase device, string propertyName, string value) => WriteAsync(ctx =>
        {
            if (device.DeviceId == null)
            {
                AuditLogger.Warning($"Property {propertyName} of {device.Nickname} not saved: the device has no DeviceId", "DATABASE");
                return false;
            }
            var property = FindOrAddProperty(ctx, propertyName);
            var row = ctx.DevicePropertyValue.FirstOrDefault(v => v.DeviceId == device.DeviceId && v.PropertyId == property.PropertyId);
            if (row == null)
                ctx.DevicePropertyValue.Add(new DevicePropertyValue { DeviceId = device.DeviceId.Value, PropertyId = property.PropertyId, Value = value });
            else
                row.Value = value;
            ctx.SaveChanges();
            return true;
        });

        internal static Property FindOrAddProperty(interfaceContext ctx, string name)
        {
            var property = ctx.Property.FirstOrDefault(p => p.Name == name);
            if (property == null)
            {
                property = new Property { Name = name };
                ctx.Property.Add(property);
                ctx.SaveChanges();
            }
            return property;
        }

        /// <summary>
        /// The PID's row on the bench, added when the bench has none for it yet.
        /// </summary>
        public Task<Device> GetPIDForBench(Bench bench, IPid pid)
        {
            pid.BenchId = bench.BenchId;
            return GetDeviceFromIDevice(pid);
        }

        #endregion

        #region Projects and tests

        public static Client GetClientById(int? clientId, bool fromServer = true) => Query(ctx => ctx.Client.AsNoTracking().FirstOrDefault(c => c.ClientId == clientId));

        public static Contract GetContractById(int? contractId, bool fromServer = true) => Query(ctx => ctx.Contract.AsNoTracking().FirstOrDefault(c => c.ContractId == contractId));

        public static Project GetProjectById(int? projectId, bool fromServer = true) =>
            Query(ctx => ctx.Project.AsNoTracking().Include(p => p.ProjectType).FirstOrDefault(p => p.ProjectId == projectId));

        public static ProjectType GetProjectTypeById(int projectTypeId) => Query(ctx => ctx.ProjectType.AsNoTracking().FirstOrDefault(t => t.ProjectTypeId == projectTypeId));

        public static Employee GetEmployeeById(int? employeeId) => Query(ctx => ctx.Employee.AsNoTracking().FirstOrDefault(e => e.EmployeeId == employeeId));

        public static TestType GetTestTypeById(int? testTypeId) => Query(ctx => ctx.TestType.AsNoTracking().FirstOrDefault(t => t.TestTypeId == testTypeId));

        public static Test GetTestById(int? testId, bool fromServer = true) =>
            Query(ctx => ctx.Test.AsNoTracking().Include(t => t.TestType).FirstOrDefault(t => t.TestId == testId));

        /// <summary>
        /// The test with its type and properties, its samples down to the prepared samples, its
        /// chips and its property values.
        /// </summary>
        public static Test GetFullTestById(int? testId) => Query(ctx => ctx.Test.AsNoTrackingWithIdentityResolution()
            .Include(t => t.TestType).ThenInclude(t => t.TestTypeProperty).ThenInclude(p => p.Property)
            .Include(t => t.TestSample).ThenInclude(s => s.TargetSample).ThenInclude(s => s.PreparedSample)
            .Include(t => t.TestChip).ThenInclude(c => c.Chip)
            .Include(t => t.TestPropertyValue).ThenInclude(v => v.Property).ThenInclude(p => p.Unit).ThenInclude(u => u.UnitType)
            .AsSplitQuery().FirstOrDefault(t => t.TestId == testId));

        public static Task<List<TestSample>> GetUpdatedTestSamples(Test test) => QueryAsync(ctx => ctx.TestSample.AsNoTrackingWithIdentityResolution()
            .Where(s => s.TestId == test.TestId).Include(s => s.TargetSample).ThenInclude(s => s.PreparedSample).ToList());

        #endregion

        #region Runs and phases

        public static RunType GetRunTypeById(int? runTypeId) => Query(ctx => ctx.RunType.AsNoTracking().FirstOrDefault(t => t.RunTypeId == runTypeId));

        public static RunResultType GetRunResultTypeById(int? runResultTypeId) => Query(ctx => ctx.RunResultType.AsNoTracking().FirstOrDefault(t => t.RunResultTypeId == runResultTypeId));

        public static PhaseType GetPhaseTypeById(int? phaseTypeId) => Query(ctx => ctx.PhaseType.AsNoTracking().FirstOrDefault(t => t.PhaseTypeId == phaseTypeId));

        /// <summary>
        /// Phase types of the test type and those of every test type, by id; all of them when no
        /// test type is given.
        /// </summary>
        public static Dictionary<int, string> GetPhaseTypeListByTestTypeId(int? testTypeId) => Query(ctx => ctx.PhaseType.AsNoTracking()
            .Where(t => testTypeId == null || t.TestTypeId == null || t.TestTypeId == testTypeId).OrderBy(t => t.PhaseTypeId).ToDictionary(t => t.PhaseTypeId, t => t.Type));

        /// <summary>
        /// The test's name and the number its next run gets, e.g. "Viscosity-3".
        /// </summary>
        public static string GetRunName(Test test)
        {
            if (test == null)
                return $"Run {DateTime.Now:yyyy-MM-dd HH:mm}";
            return $"{test.Name}-{Query(ctx => ctx.Run.Count(r => r.TestId == test.TestId)) + 1}";
        }

        /// <summary>
        /// Starts a run on the bench, with its first phase (and operator). A run without a name is
        /// named after its test.
        /// </summary>
        public async Task<Run> GetNewRunAndPhase(string runName = null, Test test = null, Bench selectedBench = null,
            RunType runType = null, PhaseType phaseType = null, Employee employee = null)
        {
            var run = new Run
            {
                Name = runName ?? GetRunName(test),
                TestId = test?.TestId,
                RunTypeId = runType?.RunTypeId,
                BenchId = selectedBench?.BenchId,
                DateTimeStart = Now(),
            };
            if (!await StoreAsync(run, true))
                return null;
            SAL.OnGotNewRunId(0, run.RunId);
            run.Test = test;
            run.RunType = runType;
            run.Phase.Add(await GetNewPhase(run, phaseType, employee));
            return run;
        }

        /// <summary>
        /// Starts a phase of the type on the run, with the employee as its operator.
        /// </summary>
        public static async Task<Phase> GetNewPhase(Run run, PhaseType phaseType, Employee employee)
        {
            var phase = new Phase { RunId = run.RunId, PhaseTypeId = phaseType?.PhaseTypeId, DateTimeStart = Now(), AutobenchVersion = AutobenchVersion };
            await WriteAsync(ctx => { Store(ctx, phase, true); return phase; });
            Instance.SAL.OnGotNewPhaseId(0, phase.PhaseId);
            phase.PhaseType = phaseType;
            var phaseOperator = await SetNewPhaseOperator(phase, employee);
            if (phaseOperator != null)
                phase.PhaseOperator.Add(phaseOperator);
            return phase;
        }

        /// <summary>
        /// Adds the employee as an operator of the phase; null when there is no employee.
        /// </summary>
        public static async Task<PhaseOperator> SetNewPhaseOperator(Phase phase, Employee employee)
        {
            if (phase == null || employee == null)
                return null;
            var phaseOperator = new PhaseOperator { PhaseId = phase.PhaseId, EmployeeId = employee.EmployeeId, DateTimeStart = Now() };
            if (!await StoreAsync(phaseOperator, true))
                return null;
            phaseOperator.Employee = employee;
            return phaseOperator;
        }

        public static async Task<Phase> EndPhase(Phase phase)
        {
            phase.DateTimeEnd = Now();
            await StoreAsync(phase, false);
            return phase;
        }

        /// <summary>
        /// Records the program's version on the phase.
        /// </summary>
        public static void LogPhaseAutobenchVersion(int? phaseId)
        {
            if (phaseId is not > 0)
                return;
            Write(ctx => ctx.Phase.Where(p => p.PhaseId == phaseId).ExecuteUpdate(s => s.SetProperty(p => p.AutobenchVersion, AutobenchVersion)));
        }

        /// <summary>
        /// Ends the open phase and the run with its outcome, and records on each of the run's chips
        /// what becomes of it.
        /// </summary>
        public static Task<bool> FinishRun(Run run, Phase phase, bool? isSuccessful, RunResultType runResultType, FinishRunChipOption runChipFinishStatus) => WriteAsync(ctx =>
        {
            try
            {
                var now = Now();
                if (phase != null && phase.DateTimeEnd == null)
                {
                    phase.DateTimeEnd = now;
                    ctx.Phase.Where(p => p.PhaseId == phase.PhaseId).ExecuteUpdate(s => s.SetProperty(p => p.DateTimeEnd, now));
                }
                run.DateTimeEnd = now;
                run.IsSuccessful = isSuccessful;
                run.RunResultTypeId = runResultType?.RunResultTypeId;
                int updated = ctx.Run.Where(r => r.RunId == run.RunId).ExecuteUpdate(s => s
                    .SetProperty(r => r.DateTimeEnd, now).SetProperty(r => r.IsSuccessful, isSuccessful).SetProperty(r => r.RunResultTypeId, run.RunResultTypeId));
                ctx.RunChip.Where(c => c.RunId == run.RunId).ExecuteUpdate(s => s.SetProperty(c => c.FinishStatus, runChipFinishStatus.ToString()));
                return updated == 1;
            }
            catch (Exception ex)
            {
                ErrorLogger.Critical($"Failed to finish run {run?.RunId}", ex, "DATABASE");
                return false;
            }
        });

        /// <summary>
        /// Opens a finished run again.
        /// </summary>
        public static Task<bool> ResumeRun(Run run) => WriteAsync(ctx => ctx.Run.Where(r => r.RunId == run.RunId)
            .ExecuteUpdate(s => s.SetProperty(r => r.DateTimeEnd, (long?)null).SetProperty(r => r.IsSuccessful, (bool?)null)) == 1);

        /// <summary>
        /// The last run the bench left open, with its open phase (either may be null).
        /// </summary>
        public static (Run, Phase) GetCrashedRunByBench(Bench bench) => Query(ctx =>
        {
            var run = ctx.Run.AsNoTrackingWithIdentityResolution().Where(r => r.BenchId == bench.BenchId && r.DateTimeEnd == null)
                .Include(r => r.RunType).Include(r => r.RunSample).ThenInclude(s => s.PreparedSample).Include(r => r.RunPropertyValue)
                .Include(r => r.Phase).ThenInclude(p => p.PhaseOperator).ThenInclude(o => o.Employee)
                .OrderBy(r => r.RunId).AsSplitQuery().LastOrDefault();
            return (run, run?.Phase.Where(p => p.DateTimeEnd == null).OrderBy(p => p.PhaseId).LastOrDefault());
        });

        public List<RunChip> GetRunChipsForRun(int? runId) => Query(ctx => ctx.RunChip.AsNoTrackingWithIdentityResolution().Where(c => c.RunId == runId)
            .Include(c => c.Chip).ThenInclude(c => c.Wafer).ThenInclude(w => w.FabricationRound).Include(c => c.Chip).ThenInclude(c => c.ChipCarrier).ToList());

        public static Task<bool> InsertRunChip(RunChip runChip) => StoreAsync(runChip, true);

        public static Task<bool> UpdateChip(Chip chip) => StoreAsync(chip, false);

        public static Task<bool> InsertOrUpdateRunPropertyValues(ICollection<RunPropertyValue> runPropertyValues) => WriteAsync(ctx =>
        {
            foreach (var value in runPropertyValues)
            {
                var row = ctx.RunPropertyValue.AsNoTracking().FirstOrDefault(v => v.RunId == value.RunId && v.PropertyId == value.PropertyId);
                if (row != null)
                    value.RunPropertyValueId = row.RunPropertyValueId;
                Store(ctx, value, row == null);
            }
            return true;
        });

        #endregion

        #region Recipes

        /// <summary>
        /// The run's record of the recipe; a new, unsaved one when the run has not run it yet.
        /// </summary>
        public static RunRecipe GetRunRecipeById(int runId, int recipeId) =>
            Query(ctx => ctx.RunRecipe.AsNoTracking().FirstOrDefault(r => r.RunId == runId && r.RecipeId == recipeId))
            ?? new RunRecipe { RunId = runId, RecipeId = recipeId, Status = "New" };

        public static Task<bool> InsertOrUpdateRunRecipe(RunRecipe runRecipe) => WriteAsync(ctx =>
        {
            bool exists = ctx.RunRecipe.Any(r => r.RunId == runRecipe.RunId && r.RecipeId == runRecipe.RecipeId);
            Store(ctx, runRecipe, !exists);
            return true;
        });

        private static IQueryable<Recipe> FullRecipes(interfaceContext ctx) => ctx.Recipe.AsNoTrackingWithIdentityResolution()
            .Include(r => r.RecipeDeviceType).ThenInclude(d => d.DeviceType)
            .Include(r => r.RecipePhase).ThenInclude(p => p.PhaseType)
            .Include(r => r.RecipePhase).ThenInclude(p => p.RecipeStep).ThenInclude(s => s.RecipeStepType)
            .Include(r => r.RecipePhase).ThenInclude(p => p.RecipeStep).ThenInclude(s => s.RecipeStepPropertyValue).ThenInclude(v => v.Property).ThenInclude(p => p.Unit).ThenInclude(u => u.UnitType)
            .Include(r => r.RecipePhase).ThenInclude(p => p.RecipeStep).ThenInclude(s => s.RecipeStepPropertyValue).ThenInclude(v => v.Unit).ThenInclude(u => u.UnitType)
            .AsSplitQuery();

        /// <summary>
        /// The recipes of the test type and those of every test type, complete with phases, steps
        /// and property values; all recipes when no test type is given.
        /// </summary>
        public static Task<List<Recipe>> GetRecipeList(int? testTypeId) => QueryAsync(ctx => FullRecipes(ctx)
            .Where(r => testTypeId == null || r.TestTypeId == null || r.TestTypeId == testTypeId).OrderBy(r => r.Name).ToList());

        public static Recipe GetCompleteRecipeById(int recipeId) => Query(ctx => FullRecipes(ctx).FirstOrDefault(r => r.RecipeId == recipeId));

        public static Property GetPropertyById(int propertyId) =>
            Query(ctx => ctx.Property.AsNoTracking().Include(p => p.Unit).ThenInclude(u => u.UnitType).FirstOrDefault(p => p.PropertyId == propertyId));

        public static Unit GetUnitById(int? unitId) => Query(ctx => ctx.Unit.AsNoTracking().Include(u => u.UnitType).FirstOrDefault(u => u.UnitId == unitId));

        public static UnitType GetUnitTypeById(int unitTypeId) => Query(ctx => ctx.UnitType.AsNoTracking().FirstOrDefault(t => t.UnitTypeId == unitTypeId));

        #endregion

        #region Image stacks

        public static Task<string> GetLastRawImageStackName() => QueryAsync(ctx => ctx.RawImageStack.OrderBy(s => s.RawImageStackId).Select(s => s.Name).LastOrDefault());

        internal static Task<RawImageStack> InsertRawImageStack(RawImageStack stack) => WriteAsync(ctx => { Store(ctx, stack, true); return stack; });

        #endregion
    }
}

namespace DB_Connection
{
    /// <summary>
    /// The container under the name some callers import it by.
    /// </summary>
    public class DatabaseContainer : CalsaLin.DatabaseContainer
    {
    }
}
