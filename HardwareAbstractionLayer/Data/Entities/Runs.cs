#nullable disable
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace PortalWebServer.Api.Data.Entities
{
    public class Employee
    {
        public int EmployeeId { get; set; }
        public string FirstName { get; set; }
        public string NickName { get; set; }
        public string LastName { get; set; }
    }

    public class RunType
    {
        public int RunTypeId { get; set; }
        public string Type { get; set; }
    }

    public class RunResultType
    {
        public int RunResultTypeId { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// One run of a test on a bench. Times are Unix seconds; a run without DateTimeEnd is still
    /// open.
    /// </summary>
    public class Run
    {
        public int RunId { get; set; }
        public string Name { get; set; }
        public int? TestId { get; set; }
        public Test Test { get; set; }
        public int? RunTypeId { get; set; }
        public RunType RunType { get; set; }
        public int? RunResultTypeId { get; set; }
        public int? BenchId { get; set; }
        public long DateTimeStart { get; set; }
        public long? DateTimeEnd { get; set; }
        public bool? IsSuccessful { get; set; }
        public ICollection<Phase> Phase { get; set; } = new List<Phase>();
        public ObservableCollection<RunChip> RunChip { get; set; } = new();
        public ObservableCollection<RunSample> RunSample { get; set; } = new();
        public ICollection<RunPropertyValue> RunPropertyValue { get; set; } = new List<RunPropertyValue>();
    }

    public class PhaseType
    {
        public int PhaseTypeId { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// The test type this phase type belongs to; null for phase types of every test type.
        /// </summary>
        public int? TestTypeId { get; set; }
    }

    public class Phase
    {
        public int PhaseId { get; set; }
        public int RunId { get; set; }
        public int? PhaseTypeId { get; set; }
        public PhaseType PhaseType { get; set; }
        public long DateTimeStart { get; set; }
        public long? DateTimeEnd { get; set; }
        public string AutobenchVersion { get; set; }
        public ICollection<PhaseOperator> PhaseOperator { get; set; } = new List<PhaseOperator>();
    }

    public class PhaseOperator
    {
        public int PhaseOperatorId { get; set; }
        public int PhaseId { get; set; }
        public int EmployeeId { get; set; }
        public Employee Employee { get; set; }
        public long DateTimeStart { get; set; }
    }

    public class RunChip
    {
        public int RunChipId { get; set; }
        public int RunId { get; set; }
        public Run Run { get; set; }
        public int ChipId { get; set; }
        public Chip Chip { get; set; }
        /// <summary>
        /// What became of the chip when its run finished (a FinishRunChipOption name).
        /// </summary>
        public string FinishStatus { get; set; }
    }

    public class RunSample
    {
        public int RunSampleId { get; set; }
        public int RunId { get; set; }
        public Run Run { get; set; }
        public int PreparedSampleId { get; set; }
        public PreparedSample PreparedSample { get; set; }
        /// <summary>
        /// Set when the prepared sample was already on the run before it was added again.
        /// </summary>
        [NotMapped]
        public bool IsExistingAvailable { get; set; }
    }

    public class RunPropertyValue
    {
        public int RunPropertyValueId { get; set; }
        public int RunId { get; set; }
        public int PropertyId { get; set; }
        public string Value { get; set; }
    }
}
