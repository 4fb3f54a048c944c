#nullable disable
using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data.Entities;

namespace PortalWebServer.Api.Data
{
    /// <summary>
    /// The bench's local database: a SQLite file (dbfile) holding the cached projects, runs,
    /// recipes, devices, samples, chips and notes. The link records of notes and files come into
    /// the model through the Note and FileStorage collections.
    /// </summary>
    public class interfaceContext : DbContext
    {
        /// <summary>
        /// Path of the SQLite database file.
        /// </summary>
        public readonly string dbfile;

        public interfaceContext(string dbfile)
        {
            this.dbfile = dbfile;
        }

        /// <summary>
        /// A context on another database, such as the portal's, for which the migrations are
        /// written.
        /// </summary>
        public interfaceContext(DbContextOptions<interfaceContext> options) : base(options)
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (!optionsBuilder.IsConfigured)
                optionsBuilder.UseSqlite($"Data Source={dbfile}");
        }

        /// <summary>
        /// The device types a recipe step is dispatched on (DeviceTypes of the project execution
        /// layer), under the names the devices give their type, so a device registered by its type
        /// name takes the id its steps are dispatched on.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<DeviceType>().HasData(
            new DeviceType { DeviceTypeId = 2, Type = "Virtual Pressure Sensor" }, new DeviceType { DeviceTypeId = 3, Type = "Pressure Sensor" },
            new DeviceType { DeviceTypeId = 4, Type = "Pump" }, new DeviceType { DeviceTypeId = 6, Type = "Valve" },
            new DeviceType { DeviceTypeId = 7, Type = "Light Source" }, new DeviceType { DeviceTypeId = 9, Type = "Density Viscosity Sensor" },
            new DeviceType { DeviceTypeId = 10, Type = "Microscope" }, new DeviceType { DeviceTypeId = 11, Type = "Temperature Controller" },
            new DeviceType { DeviceTypeId = 12, Type = "Camera" });

        public DbSet<Bench> Bench { get; set; }
        public DbSet<Brand> Brand { get; set; }
        public DbSet<DeviceType> DeviceType { get; set; }
        public DbSet<Device> Device { get; set; }
        public DbSet<DevicePropertyValue> DevicePropertyValue { get; set; }
        public DbSet<Property> Property { get; set; }
        public DbSet<Unit> Unit { get; set; }
        public DbSet<UnitType> UnitType { get; set; }
        public DbSet<RawImageStack> RawImageStack { get; set; }
        public DbSet<Client> Client { get; set; }
        public DbSet<Contract> Contract { get; set; }
        public DbSet<Project> Project { get; set; }
        public DbSet<ProjectType> ProjectType { get; set; }
        public DbSet<ProjectRole> ProjectRole { get; set; }
        public DbSet<Test> Test { get; set; }
        public DbSet<TestType> TestType { get; set; }
        public DbSet<TestTypeProperty> TestTypeProperty { get; set; }
        public DbSet<TestSample> TestSample { get; set; }
        public DbSet<TestChip> TestChip { get; set; }
        public DbSet<Sample> Sample { get; set; }
        public DbSet<TargetSample> TargetSample { get; set; }
        public DbSet<PreparedSample> PreparedSample { get; set; }
        public DbSet<Chip> Chip { get; set; }
        public DbSet<ChipCarrier> ChipCarrier { get; set; }
        public DbSet<ChipDesign> ChipDesign { get; set; }
        public DbSet<Wafer> Wafer { get; set; }
        public DbSet<Employee> Employee { get; set; }
        public DbSet<Run> Run { get; set; }
        public DbSet<RunType> RunType { get; set; }
        public DbSet<RunResultType> RunResultType { get; set; }
        public DbSet<RunChip> RunChip { get; set; }
        public DbSet<RunSample> RunSample { get; set; }
        public DbSet<RunPropertyValue> RunPropertyValue { get; set; }
        public DbSet<RunRecipe> RunRecipe { get; set; }
        public DbSet<Phase> Phase { get; set; }
        public DbSet<PhaseType> PhaseType { get; set; }
        public DbSet<PhaseOperator> PhaseOperator { get; set; }
        public DbSet<Recipe> Recipe { get; set; }
        public DbSet<RecipePhase> RecipePhase { get; set; }
        public DbSet<RecipeStep> RecipeStep { get; set; }
        public DbSet<RecipeStepType> RecipeStepType { get; set; }
        public DbSet<RecipeDeviceType> RecipeDeviceType { get; set; }
        public DbSet<RecipeStepPropertyValue> RecipeStepPropertyValue { get; set; }
        public DbSet<Note> Note { get; set; }
        public DbSet<FileStorage> FileStorage { get; set; }
        public DbSet<SystemLog> SystemLog { get; set; }
    }
}
