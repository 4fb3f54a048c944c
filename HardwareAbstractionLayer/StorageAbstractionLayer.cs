/*
 * Copies a batch of FileStorage records into a cache database context. For each incoming record it
 * loads the cached copy by id, overwrites the fields that differ, and saves once at the end if
 * anything changed. It then collects each kind of linked child collection from the non-null
 * records and hands it to the matching UpdateCache_ method, passing "FileStorage" as the origin.
 * The originType argument skips the one child kind that the caller names, so a caller that names
 * its own kind is not called back for it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Linq;
using System.Runtime;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using GeneralServices;
using PortalWebServer.Api.Data;
using System.Reflection.Metadata;
using PortalWebServer.Api.Data.Entities;


namespace CalsaLin
{
    public partial class StorageAbstractionLayer
    {

        ///////////////////////////////////////////////////////////////////////////////
        //  INSIDE COPY FOR FILESTORAGE ELEMENTS
        //  Copy INTO CacheDb
        public static void UpdateCache_FileStorage(interfaceContext cacheDb, ICollection<FileStorage> incoming, string? originType = null)
        {
            // Returns without logging when the input is null, empty, or a single null entry. A
            // list that holds nulls among real records passes this check, so those nulls reach the
            // loop below.
            if (incoming == null || incoming?.Count == 0 || incoming?.Count == 1 && incoming.First() == null)
                return;
            // The logged count includes any null entries still in the collection.
            AuditLogger.Info("Updating " + incoming.Count + " fileStorage in " + cacheDb.dbfile, category: "GENERAL");
            // One flag covers the whole batch, so a change to any record causes a single save
            // after the loop.
            bool saveRequired = false;
            foreach (var item in incoming)
            {
                try
                {
                    // A null item throws here when its FileStorageId is read. The catch below logs
                    // it and moves on to the next item.
                    FileStorage cacheObj = GetCache_FileStorage(cacheDb, item.FileStorageId);
                    // Id fields are compared by value, and any difference is copied over and marks
                    // the batch for saving.
                    if (cacheObj.FileTypeId != item.FileTypeId)
                    {
                        cacheObj.FileTypeId = item.FileTypeId;
                        saveRequired = true;
                    }
                    if (cacheObj.S3BucketId != item.S3BucketId)
                    {
                        cacheObj.S3BucketId = item.S3BucketId;
                        saveRequired = true;
                    }
                    // Names are compared under the invariant culture ignoring case. A cached
                    // "Report.pdf" and an incoming "REPORT.PDF" count as equal, so the cached
                    // casing stays and no save is triggered.
                    if (!String.Equals(cacheObj.Name, item.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        cacheObj.Name = item.Name;
                        saveRequired = true;
                    }
                    // Prefix follows the same rule as Name. An incoming null differs from any
                    // non-null cached value, so it overwrites it: a cached "a/" becomes null.
                    if (!String.Equals(cacheObj.Prefix, item.Prefix, StringComparison.InvariantCultureIgnoreCase))
                    {
                        cacheObj.Prefix = item.Prefix;
                        saveRequired = true;
                    }
                    // Bucket is copied only when the incoming value is non-null, so unlike Name
                    // and Prefix a missing bucket never clears the cached one.
                    if (item != null && item.Bucket != null && !String.Equals(cacheObj.Bucket, item.Bucket, StringComparison.InvariantCultureIgnoreCase))
                    {
                        cacheObj.Bucket = item.Bucket;
                        saveRequired = true;
                    }

                }
                catch (Exception ex)
                {
                    // The null-conditional access keeps this log call from throwing for a null
                    // item. Only the failing item is skipped, and fields already assigned on its
                    // cached object stay assigned.
                    ErrorLogger.Critical($"Error updating FileStorage {item?.FileStorageId}", ex, category: "CACHE");
                    continue;
                }
            }
            // Saving happens before any child updater runs, so child work starts after the parent
            // rows have been written.
            if (saveRequired)
                cacheDb.SaveChanges();
            // Nulls are removed here so the child lambdas below can read navigation collections
            // without dereferencing a null record.
            incoming = incoming.Where(x => x != null).ToList();

            // Each block has the same shape. It skips the kind named by originType, gathers that
            // child collection from every record that has one, flattens the collections, and drops
            // duplicates with Distinct under the element type's equality. It then passes the
            // result on, tagged with "FileStorage" as its origin.
            if (originType != "BenchFileStorage" && incoming.Any(x => x.BenchFileStorage != null))
            {
                // A child entry linked from two records in this batch appears once after Distinct,
                // so the updater sees it once.
                UpdateCache_BenchFileStorage(cacheDb, incoming.Where(x => x.BenchFileStorage != null).SelectMany(x => x.BenchFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ChipDesignFileStorage" && incoming.Any(x => x.ChipDesignFileStorage != null))
            {
                UpdateCache_ChipDesignFileStorage(cacheDb, incoming.Where(x => x.ChipDesignFileStorage != null).SelectMany(x => x.ChipDesignFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ChipFileStorage" && incoming.Any(x => x.ChipFileStorage != null))
            {
                UpdateCache_ChipFileStorage(cacheDb, incoming.Where(x => x.ChipFileStorage != null).SelectMany(x => x.ChipFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ChipLayerFileStorage" && incoming.Any(x => x.ChipLayerFileStorage != null))
            {
                UpdateCache_ChipLayerFileStorage(cacheDb, incoming.Where(x => x.ChipLayerFileStorage != null).SelectMany(x => x.ChipLayerFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ClientFileStorage" && incoming.Any(x => x.ClientFileStorage != null))
            {
                UpdateCache_ClientFileStorage(cacheDb, incoming.Where(x => x.ClientFileStorage != null).SelectMany(x => x.ClientFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ContractFileStorage" && incoming.Any(x => x.ContractFileStorage != null))
            {
                UpdateCache_ContractFileStorage(cacheDb, incoming.Where(x => x.ContractFileStorage != null).SelectMany(x => x.ContractFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "DeviceCalibrationFileStorage" && incoming.Any(x => x.DeviceCalibrationFileStorage != null))
            {
                UpdateCache_DeviceCalibrationFileStorage(cacheDb, incoming.Where(x => x.DeviceCalibrationFileStorage != null).SelectMany(x => x.DeviceCalibrationFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "DeviceFileStorage" && incoming.Any(x => x.DeviceFileStorage != null))
            {
                UpdateCache_DeviceFileStorage(cacheDb, incoming.Where(x => x.DeviceFileStorage != null).SelectMany(x => x.DeviceFileStorage).Distinct().ToList(), "FileStorage");
            }
            // Notes are treated like the other link collections, with no special handling.
            if (originType != "FileStorageNote" && incoming.Any(x => x.FileStorageNote != null))
            {
                UpdateCache_FileStorageNote(cacheDb, incoming.Where(x => x.FileStorageNote != null).SelectMany(x => x.FileStorageNote).Distinct().ToList(), "FileStorage");
            }
            if (originType != "MaskFileStorage" && incoming.Any(x => x.MaskFileStorage != null))
            {
                UpdateCache_MaskFileStorage(cacheDb, incoming.Where(x => x.MaskFileStorage != null).SelectMany(x => x.MaskFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "PhaseFileStorage" && incoming.Any(x => x.PhaseFileStorage != null))
            {
                UpdateCache_PhaseFileStorage(cacheDb, incoming.Where(x => x.PhaseFileStorage != null).SelectMany(x => x.PhaseFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "PreparedSampleFileStorage" && incoming.Any(x => x.PreparedSampleFileStorage != null))
            {
                UpdateCache_PreparedSampleFileStorage(cacheDb, incoming.Where(x => x.PreparedSampleFileStorage != null).SelectMany(x => x.PreparedSampleFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "ProjectFileStorage" && incoming.Any(x => x.ProjectFileStorage != null))
            {
                UpdateCache_ProjectFileStorage(cacheDb, incoming.Where(x => x.ProjectFileStorage != null).SelectMany(x => x.ProjectFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "RunFileStorage" && incoming.Any(x => x.RunFileStorage != null))
            {
                UpdateCache_RunFileStorage(cacheDb, incoming.Where(x => x.RunFileStorage != null).SelectMany(x => x.RunFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "SampleFileStorage" && incoming.Any(x => x.SampleFileStorage != null))
            {
                UpdateCache_SampleFileStorage(cacheDb, incoming.Where(x => x.SampleFileStorage != null).SelectMany(x => x.SampleFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "SampleSDSFileStorage" && incoming.Any(x => x.SampleSDSFileStorage != null))
            {
                UpdateCache_SampleSDSFileStorage(cacheDb, incoming.Where(x => x.SampleSDSFileStorage != null).SelectMany(x => x.SampleSDSFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "TargetSampleFileStorage" && incoming.Any(x => x.TargetSampleFileStorage != null))
            {
                UpdateCache_TargetSampleFileStorage(cacheDb, incoming.Where(x => x.TargetSampleFileStorage != null).SelectMany(x => x.TargetSampleFileStorage).Distinct().ToList(), "FileStorage");
            }
            if (originType != "TestFileStorage" && incoming.Any(x => x.TestFileStorage != null))
            {
                UpdateCache_TestFileStorage(cacheDb, incoming.Where(x => x.TestFileStorage != null).SelectMany(x => x.TestFileStorage).Distinct().ToList(), "FileStorage");
            }
            // This is the last child kind. Nothing is saved after the child updaters return, so
            // any persistence of their changes is left to those methods.
            if (originType != "WaferFileStorage" && incoming.Any(x => x.WaferFileStorage != null))
            {
                UpdateCache_WaferFileStorage(cacheDb, incoming.Where(x => x.WaferFileStorage != null).SelectMany(x => x.WaferFileStorage).Distinct().ToList(), "FileStorage");
            }
        }
    }
}
