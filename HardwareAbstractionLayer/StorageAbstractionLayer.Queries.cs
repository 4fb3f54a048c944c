using GeneralServices;
using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data;
using PortalWebServer.Api.Data.Entities;
using StorageAbstractionLayerPortal;

namespace CalsaLin
{
	/// <summary>
	/// The cache side of storage: finding or adding the cached rows the merges update, merging
	/// link records, notes and their links, chips, samples and project roles, all in the local
	/// database.
	/// </summary>
	public partial class StorageAbstractionLayer
	{
		#region Flags

		/// <summary>
		/// True while the init queries load the database.
		/// </summary>
		public static bool InInitDataFromDB { get; set; }

		/// <summary>
		/// True while the note dialog is open.
		/// </summary>
		public static bool IsNotesBeingEdited { get; set; }

		/// <summary>
		/// Requests from the operator for the uploads to the portal, which is not part of this
		/// program; nothing here acts on them.
		/// </summary>
		public static bool LogVerificationRequested { get; set; }
		public static bool OrphanedImageFilesStacksRequested { get; set; }

		/// <summary>
		/// Cancels the lookups that are waiting for the database.
		/// </summary>
		public static CancellationTokenSource ApiCancellationSource { get; } = new();

		/// <summary>
		/// Raised when cached chip design files were merged.
		/// </summary>
		public static event EventHandler ChipDesignFilesChanged;

		/// <summary>
		/// Raised with the id a new run or phase got in the database.
		/// </summary>
		public event EventHandler<NewIdInsertedEventArgs> GotNewRunId;
		public event EventHandler<NewIdInsertedEventArgs> GotNewPhaseId;

		internal void OnGotNewRunId(int localId, int databaseId) => GotNewRunId?.Invoke(this, new NewIdInsertedEventArgs(localId, databaseId));
		internal void OnGotNewPhaseId(int localId, int databaseId) => GotNewPhaseId?.Invoke(this, new NewIdInsertedEventArgs(localId, databaseId));

		#endregion

		#region Cache merges

		/// <summary>
		/// The tracked cache row of the file; a new one is added when the cache has none.
		/// </summary>
		public static FileStorage GetCache_FileStorage(interfaceContext cacheDb, int fileStorageId)
			=> cacheDb.FileStorage.Find(fileStorageId) ?? cacheDb.FileStorage.Add(new FileStorage { FileStorageId = fileStorageId }).Entity;

		public static Note GetCache_Note(interfaceContext cacheDb, int noteId)
			=> cacheDb.Note.Find(noteId) ?? cacheDb.Note.Add(new Note { NoteId = noteId }).Entity;

		/// <summary>
		/// Merges the files or notes the links carry first (unless the call came from that merge),
		/// then adds the link records the cache does not hold yet, one at a time so that a link
		/// whose object is not cached is logged and skipped.
		/// </summary>
		private static void UpdateCache_Links<T>(interfaceContext cacheDb, List<T> incoming, string originType) where T : class, new()
		{
			if (incoming == null || incoming.Count == 0)
				return;
			if (originType != nameof(FileStorage) && incoming.FirstOrDefault() is FileStorageLink)
				UpdateCache_FileStorage(cacheDb, incoming.Cast<FileStorageLink>().Select(x => x.FileStorage).Where(x => x != null).Distinct().ToList(), typeof(T).Name);
			if (originType != nameof(Note) && incoming.FirstOrDefault() is NoteLink)
				UpdateCache_Note(cacheDb, incoming.Cast<NoteLink>().Select(x => x.Note).Where(x => x != null).Distinct().ToList(), typeof(T).Name);
			var keys = cacheDb.Model.FindEntityType(typeof(T)).FindPrimaryKey().Properties;
			foreach (var item in incoming)
			{
				var keyValues = keys.Select(k => k.PropertyInfo.GetValue(item)).ToArray();
				if (cacheDb.Set<T>().Find(keyValues) != null)
					continue;
				var row = new T();
				var entry = cacheDb.Entry(row);
				entry.CurrentValues.SetValues(item);
				entry.State = EntityState.Added;
				try
				{
					cacheDb.SaveChanges();
				}
				catch (Exception ex)
				{
					ErrorLogger.Critical($"Error updating {typeof(T).Name} {string.Join("/", keyValues)}", ex, "CACHE");
					entry.State = EntityState.Detached;
				}
			}
			if (typeof(T).Name == nameof(ChipDesignFileStorage))
				ChipDesignFilesChanged?.Invoke(null, EventArgs.Empty);
		}

		public static void UpdateCache_BenchFileStorage(interfaceContext cacheDb, List<BenchFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ChipDesignFileStorage(interfaceContext cacheDb, List<ChipDesignFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ChipFileStorage(interfaceContext cacheDb, List<ChipFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ChipLayerFileStorage(interfaceContext cacheDb, List<ChipLayerFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ClientFileStorage(interfaceContext cacheDb, List<ClientFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ContractFileStorage(interfaceContext cacheDb, List<ContractFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_DeviceCalibrationFileStorage(interfaceContext cacheDb, List<DeviceCalibrationFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_DeviceFileStorage(interfaceContext cacheDb, List<DeviceFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_MaskFileStorage(interfaceContext cacheDb, List<MaskFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_PhaseFileStorage(interfaceContext cacheDb, List<PhaseFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_PreparedSampleFileStorage(interfaceContext cacheDb, List<PreparedSampleFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ProjectFileStorage(interfaceContext cacheDb, List<ProjectFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_RunFileStorage(interfaceContext cacheDb, List<RunFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_SampleFileStorage(interfaceContext cacheDb, List<SampleFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_SampleSDSFileStorage(interfaceContext cacheDb, List<SampleSDSFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_TargetSampleFileStorage(interfaceContext cacheDb, List<TargetSampleFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_TestFileStorage(interfaceContext cacheDb, List<TestFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_WaferFileStorage(interfaceContext cacheDb, List<WaferFileStorage> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_BenchNote(interfaceContext cacheDb, List<BenchNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ChipNote(interfaceContext cacheDb, List<ChipNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ClientNote(interfaceContext cacheDb, List<ClientNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ContractNote(interfaceContext cacheDb, List<ContractNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_DeviceCalibrationNote(interfaceContext cacheDb, List<DeviceCalibrationNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_DeviceNote(interfaceContext cacheDb, List<DeviceNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_FabricationRoundNote(interfaceContext cacheDb, List<FabricationRoundNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_FileStorageNote(interfaceContext cacheDb, List<FileStorageNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_FormationNote(interfaceContext cacheDb, List<FormationNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_GeologyNote(interfaceContext cacheDb, List<GeologyNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ImageStorageNote(interfaceContext cacheDb, List<ImageStorageNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_PhaseNote(interfaceContext cacheDb, List<PhaseNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_PreparedSampleNote(interfaceContext cacheDb, List<PreparedSampleNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_ProjectNote(interfaceContext cacheDb, List<ProjectNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_RawImageStackNote(interfaceContext cacheDb, List<RawImageStackNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_RunNote(interfaceContext cacheDb, List<RunNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_SampleNote(interfaceContext cacheDb, List<SampleNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_TargetSampleNote(interfaceContext cacheDb, List<TargetSampleNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_TestNote(interfaceContext cacheDb, List<TestNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);
		public static void UpdateCache_WaferNote(interfaceContext cacheDb, List<WaferNote> incoming, string originType) => UpdateCache_Links(cacheDb, incoming, originType);

		#endregion

		#region Notes

		/// <summary>
		/// The note link type of the object (a device counts as a Device) and the object's id.
		/// </summary>
		private static (Type LinkType, string IdName, int? Id) NoteTarget(object obj)
		{
			string name = obj is IDeviceBase ? nameof(Device) : obj?.GetType().Name;
			var linkType = typeof(Note).Assembly.GetType($"{typeof(Note).Namespace}.{name}Note");
			var id = obj?.GetType().GetProperty(name + "Id")?.GetValue(obj) as int?;
			return (linkType, name + "Id", id);
		}

		private static List<INoteLookup> LinksOf<T>(interfaceContext ctx, string idName, int id) where T : NoteLink =>
			ctx.Set<T>().AsNoTracking().Where(l => EF.Property<int>(l, idName) == id).Include(l => l.Note).ThenInclude(n => n.Employee)
				.OrderBy(l => l.NoteId).AsEnumerable().Cast<INoteLookup>().ToList();

		/// <summary>
		/// The notes on the object, each through its link, with the note's author; empty for an
		/// object that takes no notes.
		/// </summary>
		public static ICollection<INoteLookup> GetNotesForObject(object obj)
		{
			var (linkType, idName, id) = NoteTarget(obj);
			if (linkType == null || id == null)
				return new List<INoteLookup>();
			using var ctx = DatabaseContainer.NewContext();
			return (List<INoteLookup>)typeof(StorageAbstractionLayer).GetMethod(nameof(LinksOf), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
				.MakeGenericMethod(linkType).Invoke(null, [ctx, idName, id.Value]);
		}

		/// <summary>
		/// A new, unsaved note on the object, revising the edited note when one is given; null for
		/// an object that takes no notes.
		/// </summary>
		public static Task<INoteLookup> CreateNewNoteLookup(object obj, Note editedNote)
		{
			var (linkType, idName, id) = NoteTarget(obj);
			if (linkType == null || id == null)
				return Task.FromResult<INoteLookup>(null);
			var lookup = (INoteLookup)Activator.CreateInstance(linkType);
			linkType.GetProperty(idName).SetValue(lookup, id.Value);
			lookup.Note = new Note { DateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), EditedNoteId = editedNote?.NoteId };
			return Task.FromResult(lookup);
		}

		/// <summary>
		/// Ticks the lookups whose link to the selected note is already saved.
		/// </summary>
		public static void CheckIfLookupAlreadyExists(INoteLookup selectedNote, IEnumerable<INoteLookup> lookups)
		{
			if (selectedNote?.Note == null || selectedNote.Note.NoteId == 0)
				return;
			using var ctx = DatabaseContainer.NewContext();
			foreach (var lookup in lookups)
			{
				var keys = ctx.Model.FindEntityType(lookup.GetType()).FindPrimaryKey().Properties
					.Select(k => k.Name == nameof(INoteLookup.NoteId) ? selectedNote.Note.NoteId : k.PropertyInfo.GetValue(lookup)).ToArray();
				if (ctx.Find(lookup.GetType(), keys) != null)
					lookup.IsSelected = true;
			}
		}

		/// <summary>
		/// Saves the note, then the links to it that are not saved yet.
		/// </summary>
		public static void SaveReferenceNotes(IEnumerable<INoteLookup> lookups, Note note)
		{
			DatabaseContainer.Write(ctx =>
			{
				DatabaseContainer.Store(ctx, note, note.NoteId == 0);
				foreach (var lookup in lookups)
				{
					lookup.NoteId = note.NoteId;
					var keys = ctx.Model.FindEntityType(lookup.GetType()).FindPrimaryKey().Properties.Select(k => k.PropertyInfo.GetValue(lookup)).ToArray();
					if (ctx.Find(lookup.GetType(), keys) == null)
						DatabaseContainer.Store(ctx, lookup, true);
				}
				return true;
			});
		}

		#endregion

		#region Chips, samples, projects

		private static IQueryable<Chip> FullChips(interfaceContext ctx) => ctx.Chip.AsNoTrackingWithIdentityResolution()
			.Include(c => c.Wafer).ThenInclude(w => w.FabricationRound).Include(c => c.ChipCarrier).Include(c => c.ChipStatusType);

		public static Task<Chip> GetChip(long chipId, CancellationToken token) => TaskHandlingLib.Run(() =>
		{
			using var ctx = DatabaseContainer.NewContext();
			return FullChips(ctx).FirstOrDefault(c => c.ChipId == chipId);
		}, token);

		/// <summary>
		/// The chips the test of the project has been given.
		/// </summary>
		public static List<Chip> GetAvailableChips(int testId, int projectId) => AvailableChips(testId, projectId, c => true);

		public static List<Chip> GetAvailableChipsForWafer(int testId, int projectId, int waferId) => AvailableChips(testId, projectId, c => c.WaferId == waferId);

		public static List<Chip> GetAvailableChipsForChipCarrier(int testId, int projectId, int chipCarrierId) => AvailableChips(testId, projectId, c => c.ChipCarrierId == chipCarrierId);

		private static List<Chip> AvailableChips(int testId, int projectId, System.Linq.Expressions.Expression<Func<Chip, bool>> filter)
		{
			using var ctx = DatabaseContainer.NewContext();
			var chipIds = ctx.TestChip.Where(t => t.TestId == testId && t.Test.ProjectId == projectId).Select(t => t.ChipId);
			return FullChips(ctx).Where(c => chipIds.Contains(c.ChipId)).Where(filter).OrderBy(c => c.ChipId).ToList();
		}

		/// <summary>
		/// The design's files; files named "thumbnail…" are its pictures.
		/// </summary>
		public static List<ChipDesignFileStorage> GetChipDesignFiles(int? chipDesignId)
		{
			using var ctx = DatabaseContainer.NewContext();
			return ctx.Set<ChipDesignFileStorage>().AsNoTracking().Where(f => f.ChipDesignId == chipDesignId).Include(f => f.FileStorage).ToList();
		}

		/// <summary>
		/// The cached link of the run and chip: the saved one, or this one once saved.
		/// </summary>
		public static RunChip MakeNewRunChipInCache(RunChip runChip)
		{
			return DatabaseContainer.Write(ctx =>
			{
				var cached = ctx.RunChip.AsNoTracking().Include(c => c.Chip).FirstOrDefault(c => c.RunId == runChip.RunId && c.ChipId == runChip.ChipId);
				if (cached != null)
					return cached;
				DatabaseContainer.Store(ctx, runChip, true);
				return runChip;
			});
		}

		/// <summary>
		/// Saves the prepared sample onto the run; null when it cannot be saved.
		/// </summary>
		public static async Task<RunSample> AddNewRunSample(RunSample runSample)
		{
			try
			{
				return await DatabaseContainer.WriteAsync(ctx =>
				{
					DatabaseContainer.Store(ctx, runSample, true);
					return runSample;
				});
			}
			catch (Exception ex)
			{
				ErrorLogger.Error($"Failed to save Prepared Sample {runSample.PreparedSampleId} on Run {runSample.RunId}", ex, "DATABASE");
				return null;
			}
		}

		/// <summary>
		/// Deletes the prepared sample's row from its run.
		/// </summary>
		public static void RemoveRunSample(RunSample runSample) =>
			DatabaseContainer.Write(ctx => ctx.RunSample.Where(s => s.RunSampleId == runSample.RunSampleId).ExecuteDelete());

		/// <summary>
		/// Records that the employee works on the project, once.
		/// </summary>
		public static void SaveProjectRole(int? projectId, int? employeeId)
		{
			if (projectId == null || employeeId == null)
				return;
			DatabaseContainer.Write(ctx =>
			{
				bool isNew = !ctx.ProjectRole.Any(r => r.ProjectId == projectId && r.EmployeeId == employeeId);
				if (isNew)
					DatabaseContainer.Store(ctx, new ProjectRole { ProjectId = projectId.Value, EmployeeId = employeeId.Value }, true);
				return isNew;
			});
		}

		#endregion

		#region Units, recipes, measurements

		/// <summary>
		/// The first unit of the unit type named like the units type; null when there is none.
		/// </summary>
		public static int? GetUnitIdFromUnitsType(Units.Type unitsType)
		{
			using var ctx = DatabaseContainer.NewContext();
			string typeName = unitsType.ToString();
			return ctx.Unit.Where(u => u.UnitType.Type == typeName).OrderBy(u => u.UnitId).Select(u => (int?)u.UnitId).FirstOrDefault();
		}

		/// <summary>
		/// The recipes are kept in the local database itself, so bringing them up to date means
		/// making sure the database and its tables exist.
		/// </summary>
		public static Task UpdateRecipeDB() => TaskHandlingLib.Run(() => { using var ctx = DatabaseContainer.NewContext(); return true; });

		/// <summary>
		/// A negative id, unique to this session, from which measurements logged before the
		/// database gives them ids are numbered.
		/// </summary>
		public static long GetNegTestMeasurementId() => -DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

		#endregion
	}
}

namespace StorageAbstractionLayerPortal
{
	/// <summary>
	/// The id a run or phase had before it was saved (0 for a new one) and the id the database
	/// gave it.
	/// </summary>
	public class NewIdInsertedEventArgs(int localId, int databaseId) : EventArgs
	{
		public int LocalId { get; } = localId;
		public int DatabaseId { get; } = databaseId;
	}
}
