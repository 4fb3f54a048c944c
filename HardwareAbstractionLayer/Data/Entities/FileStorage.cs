/*
 * Maps stored files and the link tables that tie each file to the objects it belongs to.
 * FileStorage holds where a file lives, and Uri joins bucket, prefix and name into one path. Every
 * link class extends FileStorageLink, so it carries FileStorageId and the FileStorage, and adds
 * one owner id, with a navigation property where the owner type has one. Its composite primary key
 * of owner id and file id allows each pairing only once. FileStorage lists each link kind as a
 * collection, plus the notes on the file.
 */
#nullable disable
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace PortalWebServer.Api.Data.Entities
{
    /// <summary>
    /// A stored file: its name and prefix within a bucket. Link records tie it to the objects it
    /// belongs to.
    /// </summary>
    public class FileStorage
    {
        public int FileStorageId { get; set; }
        public int? FileTypeId { get; set; }
        /// <summary>
        /// Uri reads the Bucket text, not this id.
        /// </summary>
        public int? S3BucketId { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// Uri treats a null Bucket, Prefix or Name as empty: with Bucket "b", Prefix "p" and Name
        /// "f.csv" it gives b/p/f.csv on Linux and uses backslashes on Windows. Path.Combine drops
        /// every part before a rooted one, so a Prefix starting with a slash leaves the bucket out.
        /// </summary>
        public string Bucket { get; set; }

        /// <summary>
        /// Where the file is found: bucket, prefix and name joined as a path.
        /// </summary>
        [NotMapped]
        public string Uri => Path.Combine(Bucket ?? "", Prefix ?? "", Name ?? "");

        /// <summary>
        /// None of these collections is initialised, so each one is null until it is set or loaded.
        /// </summary>
        public ICollection<BenchFileStorage> BenchFileStorage { get; set; }
        public ICollection<ChipDesignFileStorage> ChipDesignFileStorage { get; set; }
        public ICollection<ChipFileStorage> ChipFileStorage { get; set; }
        public ICollection<ChipLayerFileStorage> ChipLayerFileStorage { get; set; }
        public ICollection<ClientFileStorage> ClientFileStorage { get; set; }
        public ICollection<ContractFileStorage> ContractFileStorage { get; set; }
        public ICollection<DeviceCalibrationFileStorage> DeviceCalibrationFileStorage { get; set; }
        public ICollection<DeviceFileStorage> DeviceFileStorage { get; set; }
        public ICollection<MaskFileStorage> MaskFileStorage { get; set; }
        public ICollection<PhaseFileStorage> PhaseFileStorage { get; set; }
        public ICollection<PreparedSampleFileStorage> PreparedSampleFileStorage { get; set; }
        public ICollection<ProjectFileStorage> ProjectFileStorage { get; set; }
        public ICollection<RunFileStorage> RunFileStorage { get; set; }
        public ICollection<SampleFileStorage> SampleFileStorage { get; set; }
        public ICollection<SampleSDSFileStorage> SampleSDSFileStorage { get; set; }
        public ICollection<TargetSampleFileStorage> TargetSampleFileStorage { get; set; }
        public ICollection<TestFileStorage> TestFileStorage { get; set; }
        public ICollection<WaferFileStorage> WaferFileStorage { get; set; }
        /// <summary>
        /// Notes on this file; FileStorageNote is a note link, keyed with the note id first, not a
        /// FileStorageLink.
        /// </summary>
        public ICollection<FileStorageNote> FileStorageNote { get; set; }
    }

    /// <summary>
    /// What every file link holds.
    /// </summary>
    public abstract class FileStorageLink
    {
        /// <summary>
        /// The file half of every link's composite key.
        /// </summary>
        public int FileStorageId { get; set; }
        public FileStorage FileStorage { get; set; }
    }

    /// <summary>
    /// Keyed by bench then file: a bench may have many files and a file many benches, but each pair
    /// is stored once.
    /// </summary>
    [PrimaryKey(nameof(BenchId), nameof(FileStorageId))]
    public class BenchFileStorage : FileStorageLink
    {
        public int BenchId { get; set; }
        public Bench Bench { get; set; }
    }

    [PrimaryKey(nameof(ChipDesignId), nameof(FileStorageId))]
    public class ChipDesignFileStorage : FileStorageLink
    {
        public int ChipDesignId { get; set; }
        public ChipDesign ChipDesign { get; set; }
    }

    [PrimaryKey(nameof(ChipId), nameof(FileStorageId))]
    public class ChipFileStorage : FileStorageLink
    {
        public int ChipId { get; set; }
        public Chip Chip { get; set; }
    }

    [PrimaryKey(nameof(ChipLayerId), nameof(FileStorageId))]
    public class ChipLayerFileStorage : FileStorageLink
    {
        /// <summary>
        /// Only the id, with no navigation property; the DeviceCalibration, Mask and SampleSDS
        /// links are the same.
        /// </summary>
        public int ChipLayerId { get; set; }
    }

    [PrimaryKey(nameof(ClientId), nameof(FileStorageId))]
    public class ClientFileStorage : FileStorageLink
    {
        public int ClientId { get; set; }
        public Client Client { get; set; }
    }

    [PrimaryKey(nameof(ContractId), nameof(FileStorageId))]
    public class ContractFileStorage : FileStorageLink
    {
        public int ContractId { get; set; }
        public Contract Contract { get; set; }
    }

    [PrimaryKey(nameof(DeviceCalibrationId), nameof(FileStorageId))]
    public class DeviceCalibrationFileStorage : FileStorageLink
    {
        public int DeviceCalibrationId { get; set; }
    }

    [PrimaryKey(nameof(DeviceId), nameof(FileStorageId))]
    public class DeviceFileStorage : FileStorageLink
    {
        /// <summary>
        /// The same Device row that a connected device is matched to by DeviceId.
        /// </summary>
        public int DeviceId { get; set; }
        public Device Device { get; set; }
    }

    [PrimaryKey(nameof(MaskId), nameof(FileStorageId))]
    public class MaskFileStorage : FileStorageLink
    {
        public int MaskId { get; set; }
    }

    [PrimaryKey(nameof(PhaseId), nameof(FileStorageId))]
    public class PhaseFileStorage : FileStorageLink
    {
        public int PhaseId { get; set; }
        public Phase Phase { get; set; }
    }

    [PrimaryKey(nameof(PreparedSampleId), nameof(FileStorageId))]
    public class PreparedSampleFileStorage : FileStorageLink
    {
        public int PreparedSampleId { get; set; }
        public PreparedSample PreparedSample { get; set; }
    }

    [PrimaryKey(nameof(ProjectId), nameof(FileStorageId))]
    public class ProjectFileStorage : FileStorageLink
    {
        public int ProjectId { get; set; }
        public Project Project { get; set; }
    }

    [PrimaryKey(nameof(RunId), nameof(FileStorageId))]
    public class RunFileStorage : FileStorageLink
    {
        public int RunId { get; set; }
        public Run Run { get; set; }
    }

    [PrimaryKey(nameof(SampleId), nameof(FileStorageId))]
    public class SampleFileStorage : FileStorageLink
    {
        public int SampleId { get; set; }
        public Sample Sample { get; set; }
    }

    [PrimaryKey(nameof(SampleSDSId), nameof(FileStorageId))]
    public class SampleSDSFileStorage : FileStorageLink
    {
        public int SampleSDSId { get; set; }
    }

    [PrimaryKey(nameof(TargetSampleId), nameof(FileStorageId))]
    public class TargetSampleFileStorage : FileStorageLink
    {
        public int TargetSampleId { get; set; }
        public TargetSample TargetSample { get; set; }
    }

    [PrimaryKey(nameof(TestId), nameof(FileStorageId))]
    public class TestFileStorage : FileStorageLink
    {
        public int TestId { get; set; }
        public Test Test { get; set; }
    }

    [PrimaryKey(nameof(WaferId), nameof(FileStorageId))]
    public class WaferFileStorage : FileStorageLink
    {
        /// <summary>
        /// Not nullable here, unlike Chip.WaferId, because the wafer id is half of the key.
        /// </summary>
        public int WaferId { get; set; }
        public Wafer Wafer { get; set; }
    }
}
