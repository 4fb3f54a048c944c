#nullable disable
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// Customer at the top of the client, contract, project and test chain.
    /// </summary>
    public class Client
    {
        public int ClientId { get; set; }
        public string Name { get; set; }
    }

    public class Contract
    {
        public int ContractId { get; set; }
        public int ClientId { get; set; }
        public Client Client { get; set; }
        public string Name { get; set; }
    }

    public class ProjectType
    {
        public int ProjectTypeId { get; set; }
        public string Type { get; set; }
    }

    public class Project
    {
        public int ProjectId { get; set; }
        public int ContractId { get; set; }
        public Contract Contract { get; set; }
        public int ProjectTypeId { get; set; }
        public ProjectType ProjectType { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Employee of a project, recorded when an operator works on it.
    /// </summary>
    public class ProjectRole
    {
        public int ProjectRoleId { get; set; }
        public int ProjectId { get; set; }
        public int EmployeeId { get; set; }
    }

    public class TestType
    {
        public int TestTypeId { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Whether a chip of a finished run may go on into another run of this test type.
        /// </summary>
        public bool IsChipReusable { get; set; }
        public ICollection<TestTypeProperty> TestTypeProperty { get; set; } = new List<TestTypeProperty>();
    }

    /// <summary>
    /// A property the runs or tests of a test type carry; the operator fills in those marked
    /// IsOperatorValue, and must unless IsOptional.
    /// </summary>
    public class TestTypeProperty
    {
        public int TestTypePropertyId { get; set; }
        public int TestTypeId { get; set; }
        public int PropertyId { get; set; }
        public Property Property { get; set; }
        public bool IsOptional { get; set; }
        public bool IsOperatorValue { get; set; }
    }

    public class Test
    {
        public int TestId { get; set; }
        public string Name { get; set; }
        public int ProjectId { get; set; }
        public Project Project { get; set; }
        public int? TestTypeId { get; set; }
        public TestType TestType { get; set; }
        public ObservableCollection<TestSample> TestSample { get; set; } = new();
        public ICollection<TestChip> TestChip { get; set; } = new List<TestChip>();
        public ICollection<TestPropertyValue> TestPropertyValue { get; set; } = new List<TestPropertyValue>();
        /// <summary>
        /// Set when the test has notes newer than the last refresh from the database.
        /// </summary>
        [NotMapped]
        public bool IsNewTestNotes { get; set; }
    }

    /// <summary>
    /// Value of one of the test type's properties for a test; the display side converts it to the
    /// selected units.
    /// </summary>
    public class TestPropertyValue : INotifyPropertyChanged
    {
        public int TestPropertyValueId { get; set; }
        public int TestId { get; set; }
        public int PropertyId { get; set; }
        public Property Property { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// The stored value (base units) in the currently selected units of its unit type.
        /// </summary>
        [NotMapped]
        public double? CurrentNumericValue => double.TryParse(Value, out var v)
            ? CalsaLin.Units.ConvertUnitFromBase(v, Property?.Unit?.UnitType?.Type) : null;

        [NotMapped]
        public string CurrentUnitSymbol => CalsaLin.Units.GetCurrentSymbolForDimension(Property?.Unit?.UnitType?.Type);

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class Sample : IScannable
    {
        public int SampleId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The sample a test asks for; prepared samples are made from it.
    /// </summary>
    public class TargetSample
    {
        public int TargetSampleId { get; set; }
        public string Name { get; set; }
        public ICollection<PreparedSample> PreparedSample { get; set; } = new List<PreparedSample>();
        public ICollection<TargetSampleIngredient> TargetSampleIngredient { get; set; } = new List<TargetSampleIngredient>();
        [NotMapped]
        public bool IsNewSampleNotes { get; set; }
    }

    public class TargetSampleIngredient
    {
        public int TargetSampleIngredientId { get; set; }
        public int TargetSampleId { get; set; }
        public TargetSample TargetSample { get; set; }
        public int SampleId { get; set; }
        public Sample Sample { get; set; }
    }

    public class PreparedSample : IScannable
    {
        public int PreparedSampleId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Unix time the sample was prepared.
        /// </summary>
        public long? DatePrepared { get; set; }
        public int TargetSampleId { get; set; }
        public TargetSample TargetSample { get; set; }
        public ICollection<PreparedSampleIngredient> PreparedSampleIngredient { get; set; } = new List<PreparedSampleIngredient>();
        /// <summary>
        /// Set when the current run already uses this prepared sample.
        /// </summary>
        [NotMapped]
        public bool IsPreparedSampleInUse { get; set; }
    }

    public class PreparedSampleIngredient
    {
        public int PreparedSampleIngredientId { get; set; }
        public int PreparedSampleId { get; set; }
        public PreparedSample PreparedSample { get; set; }
        public int SampleId { get; set; }
        public Sample Sample { get; set; }
    }

    public class TestSample
    {
        public int TestSampleId { get; set; }
        public int TestId { get; set; }
        public int TargetSampleId { get; set; }
        public TargetSample TargetSample { get; set; }
    }

    public class TestChip
    {
        public int TestChipId { get; set; }
        public int TestId { get; set; }
        public Test Test { get; set; }
        public int ChipId { get; set; }
        public Chip Chip { get; set; }
    }
}
