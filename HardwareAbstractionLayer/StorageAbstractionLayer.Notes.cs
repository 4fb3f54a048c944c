/*
 * Merges a batch of incoming Note entities into the cache database context by copying changed
 * field values onto the matching cached records, then saves once. It then goes through the link
 * collections each note carries, one per kind of linked record, and passes each non-empty set to
 * that kind's own cache updater. The originType argument names the updater that made the call, and
 * the link set leading back to that updater is skipped. Each onward call passes nameof(Note) as
 * its origin, so the called updater can skip notes in the same way.
 */
using GeneralServices;
using Microsoft.EntityFrameworkCore;
using PortalWebServer.Api.Data;
using PortalWebServer.Api.Data.Entities;
using System.Text.Json;

namespace CalsaLin
{
	public partial class StorageAbstractionLayer
	{
		/// <summary>
		/// originType is compared with the names of the link types below. A caller that is itself a
		/// link updater passes its own type name so that its collection is not sent back to it.
		/// </summary>
		public static void UpdateCache_Note(interfaceContext cacheDb, ICollection<Note> incoming, string? originType = null)
		{
			// A batch holding only a single null element is treated the same as an empty batch. A
			// larger batch may still contain nulls; those are dropped before the link step.
			if (incoming == null || incoming.Count == 0 || (incoming.Count == 1 && incoming.First() is null)) return;
			AuditLogger.Info($"Updating {incoming.Count} note in {cacheDb.dbfile}");
			// All field changes across the batch are gathered so that SaveChanges runs at most
			// once.
			bool requiresSave = false;
			foreach (var item in incoming)
			{
				try
				{
					// The cached record is looked up by NoteId, and its fields are changed in
					// place.
					Note? cached = GetCache_Note(cacheDb, item.NoteId);
					// A null EmployeeId, EditedNoteId or DateTime on the incoming note never
					// clears the cached value; only a differing non-null value replaces it.
					if (item is not null && item.EmployeeId != null && cached.EmployeeId != item.EmployeeId) { cached.EmployeeId = item.EmployeeId; requiresSave = true; }
					if (item is not null && item.EditedNoteId != null && cached.EditedNoteId != item.EditedNoteId) { cached.EditedNoteId = item.EditedNoteId; requiresSave = true; }
					// The text is compared ignoring case, so cached "Hello" against incoming
					// "hello" counts as equal and the cached casing is kept. An incoming null text
					// against non-null cached text counts as different and overwrites it.
					if (!String.Equals(cached.Text, item.Text, StringComparison.InvariantCultureIgnoreCase)) { cached.Text = item.Text; requiresSave = true; }
					if (item is not null && item.DateTime != null && cached.DateTime != item.DateTime) { cached.DateTime = item.DateTime; requiresSave = true; }
				}
				catch (Exception ex)
				{
					// A failure is logged and the loop moves on to the next item. Changes already
					// made to earlier items stay pending and are still saved.
					ErrorLogger.Critical($"Error updating Note {item?.NoteId}", ex, "CACHE", true);
				}
			}
			// This save covers only the Note field changes; it runs before any link collections
			// are passed on.
			if (requiresSave)
			{
				cacheDb.SaveChanges();
			}
			// Null items are removed so that the link checks below can read x.BenchNote and the
			// other collections without a null check.
			incoming = incoming.Where(x => x != null).ToList();


			// Ensure Subconstruct types are updated if a full entity is included.
			if (originType != nameof(BenchNote) && incoming.Any(x => x.BenchNote != null))
			{
				// Each block flattens the matching collection from every note into one list and
				// removes repeated entries with Distinct before calling the updater for that link
				// type. For example, two notes sharing one WaferNote entry produce a single entry.
				UpdateCache_BenchNote(cacheDb, incoming.Where(x => x.BenchNote != null).SelectMany(x => x.BenchNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(ChipNote) && incoming.Any(x => x.ChipNote != null))
			{
				UpdateCache_ChipNote(cacheDb, incoming.Where(x => x.ChipNote != null).SelectMany(x => x.ChipNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(ClientNote) && incoming.Any(x => x.ClientNote != null))
			{
				UpdateCache_ClientNote(cacheDb, incoming.Where(x => x.ClientNote != null).SelectMany(x => x.ClientNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(ContractNote) && incoming.Any(x => x.ContractNote != null))
			{
				UpdateCache_ContractNote(cacheDb, incoming.Where(x => x.ContractNote != null).SelectMany(x => x.ContractNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(DeviceCalibrationNote) && incoming.Any(x => x.DeviceCalibrationNote != null))
			{
				UpdateCache_DeviceCalibrationNote(cacheDb, incoming.Where(x => x.DeviceCalibrationNote != null).SelectMany(x => x.DeviceCalibrationNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(DeviceNote) && incoming.Any(x => x.DeviceNote != null))
			{
				UpdateCache_DeviceNote(cacheDb, incoming.Where(x => x.DeviceNote != null).SelectMany(x => x.DeviceNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(FabricationRoundNote) && incoming.Any(x => x.FabricationRoundNote != null))
			{
				UpdateCache_FabricationRoundNote(cacheDb, incoming.Where(x => x.FabricationRoundNote != null).SelectMany(x => x.FabricationRoundNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(FileStorageNote) && incoming.Any(x => x.FileStorageNote != null))
			{
				UpdateCache_FileStorageNote(cacheDb, incoming.Where(x => x.FileStorageNote != null).SelectMany(x => x.FileStorageNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(FormationNote) && incoming.Any(x => x.FormationNote != null))
			{
				UpdateCache_FormationNote(cacheDb, incoming.Where(x => x.FormationNote != null).SelectMany(x => x.FormationNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(GeologyNote) && incoming.Any(x => x.GeologyNote != null))
			{
				UpdateCache_GeologyNote(cacheDb, incoming.Where(x => x.GeologyNote != null).SelectMany(x => x.GeologyNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(ImageStorageNote) && incoming.Any(x => x.ImageStorageNote != null))
			{
				UpdateCache_ImageStorageNote(cacheDb, incoming.Where(x => x.ImageStorageNote != null).SelectMany(x => x.ImageStorageNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(PhaseNote) && incoming.Any(x => x.PhaseNote != null))
			{
				UpdateCache_PhaseNote(cacheDb, incoming.Where(x => x.PhaseNote != null).SelectMany(x => x.PhaseNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(PreparedSampleNote) && incoming.Any(x => x.PreparedSampleNote != null))
			{
				UpdateCache_PreparedSampleNote(cacheDb, incoming.Where(x => x.PreparedSampleNote != null).SelectMany(x => x.PreparedSampleNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(ProjectNote) && incoming.Any(x => x.ProjectNote != null))
			{
				UpdateCache_ProjectNote(cacheDb, incoming.Where(x => x.ProjectNote != null).SelectMany(x => x.ProjectNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(RawImageStackNote) && incoming.Any(x => x.RawImageStackNote != null))
			{
				UpdateCache_RawImageStackNote(cacheDb, incoming.Where(x => x.RawImageStackNote != null).SelectMany(x => x.RawImageStackNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(RunNote) && incoming.Any(x => x.RunNote != null))
			{
				UpdateCache_RunNote(cacheDb, incoming.Where(x => x.RunNote != null).SelectMany(x => x.RunNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(SampleNote) && incoming.Any(x => x.SampleNote != null))
			{
				UpdateCache_SampleNote(cacheDb, incoming.Where(x => x.SampleNote != null).SelectMany(x => x.SampleNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(TargetSampleNote) && incoming.Any(x => x.TargetSampleNote != null))
			{
				UpdateCache_TargetSampleNote(cacheDb, incoming.Where(x => x.TargetSampleNote != null).SelectMany(x => x.TargetSampleNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(TestNote) && incoming.Any(x => x.TestNote != null))
			{
				UpdateCache_TestNote(cacheDb, incoming.Where(x => x.TestNote != null).SelectMany(x => x.TestNote).Distinct().ToList(), nameof(Note));
			}
			if (originType != nameof(WaferNote) && incoming.Any(x => x.WaferNote != null))
			{
				UpdateCache_WaferNote(cacheDb, incoming.Where(x => x.WaferNote != null).SelectMany(x => x.WaferNote).Distinct().ToList(), nameof(Note));
			}
		}	
	}
}
