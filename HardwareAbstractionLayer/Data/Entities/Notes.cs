/*
 * Maps notes and the link tables that attach each note to the objects it is about. Note holds the
 * text, author, time and the id of the note it revises, with one collection for each link kind.
 * Every link extends NoteLink and is keyed by note id, then owner id. It adds the owner's id, a
 * navigation property where the owner type has one, and a LookupObjectId returning that id, so all
 * link kinds can be handled alike through INoteLookup. NoteLink's IsEditable and IsSelected are
 * unstored flags that raise PropertyChanged when set.
 */
#nullable disable
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// A note; link records tie it to the objects it is about, and EditedNoteId to the note it
    /// revises. DateTime is Unix seconds.
    /// </summary>
    public class Note
    {
        public int NoteId { get; set; }
        /// <summary>
        /// Nullable, so a note can be stored without an author.
        /// </summary>
        public int? EmployeeId { get; set; }
        public Employee Employee { get; set; }
        /// <summary>
        /// Points to the revised note by id only; there is no navigation property for it.
        /// </summary>
        public int? EditedNoteId { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Null when no time is recorded; inside Note this name hides the System.DateTime type, so
        /// code here must write System.DateTime to mean the type.
        /// </summary>
        public long? DateTime { get; set; }
        /// <summary>
        /// None of the link collections is initialised, so each is null until it is set or loaded.
        /// </summary>
        public ICollection<BenchNote> BenchNote { get; set; }
        public ICollection<ChipNote> ChipNote { get; set; }
        public ICollection<ClientNote> ClientNote { get; set; }
        public ICollection<ContractNote> ContractNote { get; set; }
        public ICollection<DeviceCalibrationNote> DeviceCalibrationNote { get; set; }
        public ICollection<DeviceNote> DeviceNote { get; set; }
        public ICollection<FabricationRoundNote> FabricationRoundNote { get; set; }
        public ICollection<FileStorageNote> FileStorageNote { get; set; }
        public ICollection<FormationNote> FormationNote { get; set; }
        public ICollection<GeologyNote> GeologyNote { get; set; }
        public ICollection<ImageStorageNote> ImageStorageNote { get; set; }
        public ICollection<PhaseNote> PhaseNote { get; set; }
        public ICollection<PreparedSampleNote> PreparedSampleNote { get; set; }
        public ICollection<ProjectNote> ProjectNote { get; set; }
        public ICollection<RawImageStackNote> RawImageStackNote { get; set; }
        public ICollection<RunNote> RunNote { get; set; }
        public ICollection<SampleNote> SampleNote { get; set; }
        public ICollection<TargetSampleNote> TargetSampleNote { get; set; }
        public ICollection<TestNote> TestNote { get; set; }
        public ICollection<WaferNote> WaferNote { get; set; }
    }

    /// <summary>
    /// A note's link to one object, as the note dialog lists it: LookupObjectId is the object's id.
    /// </summary>
    public interface INoteLookup
    {
        Note Note { get; set; }
        int NoteId { get; set; }
        bool IsEditable { get; set; }
        bool IsSelected { get; set; }
        /// <summary>
        /// The id of the object at the other end of the link, whatever kind that object is.
        /// </summary>
        int LookupObjectId { get; }
    }

    /// <summary>
    /// What every note link holds; the dialog's ticks and locks are not stored.
    /// </summary>
    public abstract class NoteLink : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the two unstored flags; each starts false.
        /// </summary>
        private bool isEditable;
        private bool isSelected;

        public int NoteId { get; set; }
        public Note Note { get; set; }
        /// <summary>
        /// Each set raises PropertyChanged even when the value is unchanged, so bound views always
        /// refresh; NotMapped keeps the flag out of the table.
        /// </summary>
        [NotMapped]
        public bool IsEditable { get => isEditable; set { isEditable = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEditable))); } }
        [NotMapped]
        public bool IsSelected { get => isSelected; set { isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); } }
        /// <summary>
        /// Each link returns its own owner id here, which lets NoteLink's public members implement
        /// INoteLookup with no other code in the subclasses.
        /// </summary>
        public abstract int LookupObjectId { get; }

        /// <summary>
        /// Null while nothing is subscribed, hence the null-conditional invoke in both setters.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Keyed by note then bench: one note may be about many benches and a bench may have many
    /// notes, but each pair is stored once.
    /// </summary>
    [PrimaryKey(nameof(NoteId), nameof(BenchId))]
    public class BenchNote : NoteLink, INoteLookup
    {
        public int BenchId { get; set; }
        public Bench Bench { get; set; }
        public override int LookupObjectId => BenchId;
    }

    [PrimaryKey(nameof(NoteId), nameof(ChipId))]
    public class ChipNote : NoteLink, INoteLookup
    {
        public int ChipId { get; set; }
        public Chip Chip { get; set; }
        public override int LookupObjectId => ChipId;
    }

    [PrimaryKey(nameof(NoteId), nameof(ClientId))]
    public class ClientNote : NoteLink, INoteLookup
    {
        public int ClientId { get; set; }
        public Client Client { get; set; }
        public override int LookupObjectId => ClientId;
    }

    [PrimaryKey(nameof(NoteId), nameof(ContractId))]
    public class ContractNote : NoteLink, INoteLookup
    {
        public int ContractId { get; set; }
        public Contract Contract { get; set; }
        public override int LookupObjectId => ContractId;
    }

    /// <summary>
    /// No navigation property, as in the Formation, Geology and ImageStorage links; only the id is
    /// kept.
    /// </summary>
    [PrimaryKey(nameof(NoteId), nameof(DeviceCalibrationId))]
    public class DeviceCalibrationNote : NoteLink, INoteLookup
    {
        public int DeviceCalibrationId { get; set; }
        public override int LookupObjectId => DeviceCalibrationId;
    }

    [PrimaryKey(nameof(NoteId), nameof(DeviceId))]
    public class DeviceNote : NoteLink, INoteLookup
    {
        public int DeviceId { get; set; }
        public Device Device { get; set; }
        public override int LookupObjectId => DeviceId;
    }

    [PrimaryKey(nameof(NoteId), nameof(FabricationRoundId))]
    public class FabricationRoundNote : NoteLink, INoteLookup
    {
        public int FabricationRoundId { get; set; }
        public FabricationRound FabricationRound { get; set; }
        public override int LookupObjectId => FabricationRoundId;
    }

    /// <summary>
    /// The same row type that FileStorage lists under its notes.
    /// </summary>
    [PrimaryKey(nameof(NoteId), nameof(FileStorageId))]
    public class FileStorageNote : NoteLink, INoteLookup
    {
        public int FileStorageId { get; set; }
        public FileStorage FileStorage { get; set; }
        public override int LookupObjectId => FileStorageId;
    }

    [PrimaryKey(nameof(NoteId), nameof(FormationId))]
    public class FormationNote : NoteLink, INoteLookup
    {
        public int FormationId { get; set; }
        public override int LookupObjectId => FormationId;
    }

    [PrimaryKey(nameof(NoteId), nameof(GeologyId))]
    public class GeologyNote : NoteLink, INoteLookup
    {
        public int GeologyId { get; set; }
        public override int LookupObjectId => GeologyId;
    }

    [PrimaryKey(nameof(NoteId), nameof(ImageStorageId))]
    public class ImageStorageNote : NoteLink, INoteLookup
    {
        public int ImageStorageId { get; set; }
        public override int LookupObjectId => ImageStorageId;
    }

    [PrimaryKey(nameof(NoteId), nameof(PhaseId))]
    public class PhaseNote : NoteLink, INoteLookup
    {
        public int PhaseId { get; set; }
        public Phase Phase { get; set; }
        public override int LookupObjectId => PhaseId;
    }

    [PrimaryKey(nameof(NoteId), nameof(PreparedSampleId))]
    public class PreparedSampleNote : NoteLink, INoteLookup
    {
        public int PreparedSampleId { get; set; }
        public PreparedSample PreparedSample { get; set; }
        public override int LookupObjectId => PreparedSampleId;
    }

    [PrimaryKey(nameof(NoteId), nameof(ProjectId))]
    public class ProjectNote : NoteLink, INoteLookup
    {
        public int ProjectId { get; set; }
        public Project Project { get; set; }
        public override int LookupObjectId => ProjectId;
    }

    /// <summary>
    /// Lets notes be attached to a saved frame stack or snapshot.
    /// </summary>
    [PrimaryKey(nameof(NoteId), nameof(RawImageStackId))]
    public class RawImageStackNote : NoteLink, INoteLookup
    {
        public int RawImageStackId { get; set; }
        public RawImageStack RawImageStack { get; set; }
        public override int LookupObjectId => RawImageStackId;
    }

    [PrimaryKey(nameof(NoteId), nameof(RunId))]
    public class RunNote : NoteLink, INoteLookup
    {
        public int RunId { get; set; }
        public Run Run { get; set; }
        public override int LookupObjectId => RunId;
    }

    [PrimaryKey(nameof(NoteId), nameof(SampleId))]
    public class SampleNote : NoteLink, INoteLookup
    {
        public int SampleId { get; set; }
        public Sample Sample { get; set; }
        public override int LookupObjectId => SampleId;
    }

    [PrimaryKey(nameof(NoteId), nameof(TargetSampleId))]
    public class TargetSampleNote : NoteLink, INoteLookup
    {
        public int TargetSampleId { get; set; }
        public TargetSample TargetSample { get; set; }
        public override int LookupObjectId => TargetSampleId;
    }

    [PrimaryKey(nameof(NoteId), nameof(TestId))]
    public class TestNote : NoteLink, INoteLookup
    {
        public int TestId { get; set; }
        public Test Test { get; set; }
        public override int LookupObjectId => TestId;
    }

    [PrimaryKey(nameof(NoteId), nameof(WaferId))]
    public class WaferNote : NoteLink, INoteLookup
    {
        public int WaferId { get; set; }
        public Wafer Wafer { get; set; }
        /// <summary>
        /// For a WaferNote with WaferId 12, LookupObjectId is 12.
        /// </summary>
        public override int LookupObjectId => WaferId;
    }
}
