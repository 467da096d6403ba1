/*
 * Writes device records and related group, tag and assignment rows to Azure Table Storage, and
 * copies device rows between the devices table and a backup table. Each method first initializes
 * the service if it is not yet initialized. If no table service client exists after that, it
 * returns false. A RequestFailedException is logged and turned into a false result instead of
 * being thrown. The list save is the most involved path. It sorts each device into a platform
 * partition by writing a re-keyed copy and queuing the original. It then sends the writes as
 * per-partition transactions, falls back to single-row saves through SaveDeviceAsync, and finally
 * removes the queued originals through DeleteDeviceAsync.
 */
using Azure;
using Azure.Data.Tables;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace DorneNo.Common.Services;

/// <summary>
/// Service to deal with Azure Storage.
/// </summary>
public partial class AzureStorageService : IAzureStorageService
{
    #region Save Items

    /// <summary>
    /// Save a list of device records to Azure Table Storage
    /// </summary>
    /// <param name="deviceList"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task<bool> SaveDeviceListAsync(IEnumerable<DeviceEntity> deviceList, CancellationToken cancellationToken = default)
    {
        // A null list throws before any storage work. Null entries inside the list are not checked
        // and would throw on the first property read in the loop, which the storage catch below
        // does not handle.
        ArgumentNullException.ThrowIfNull(deviceList);

        // Stays false when no table client exists or when a storage request outside the per-set
        // transaction handling fails. Otherwise it is set true at the end, even if single-row
        // retries or deletions logged errors.
        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // Initialization may still leave the client null, in which case nothing is written and
            // false is returned.
            if (tableServiceClient == null)
            {
                return result;
            }

            // devicesToUpdate holds what will be written: either the caller's entity as given, or
            // a copy with a new partition key. devicesToRemoveAfterUpdatePartitionKey holds the
            // caller's originals, which keep their old partition key so DeleteDeviceAsync can
            // later address the old row.
            var devicesToUpdate = new List<DeviceEntity>();
            var devicesToRemoveAfterUpdatePartitionKey = new List<DeviceEntity>();

            // Branches are tested in order, and each device takes only the first that matches:
            // first a Platform that differs from the partition key, then a description with a GUID
            // partition key, then an AutoPilot id. Anything else is written unchanged. A device
            // whose Platform is empty or already equals its partition key moves on to the later
            // tests.
            foreach (DeviceEntity device in deviceList)
            {
                if (!string.IsNullOrEmpty(device.Platform) &&
                     device.PartitionKey != device.Platform)
                {
                    // Devices that went from MDM enrolled to ADE enrolled
                    devicesToRemoveAfterUpdatePartitionKey.Add(device);
                    // Only the properties named in this initializer reach the copy, and any other
                    // property of the entity keeps its default on it. The partition key becomes
                    // Platform. For example, a device in a GUID partition with Platform "Android"
                    // is written as Android/RowKey, and its GUID row is deleted once all writes
                    // are done.
                    var newDevice = new DeviceEntity
                    {
                        ManagedDeviceId = device.ManagedDeviceId,
                        DateCreatedUtc = device.DateCreatedUtc,
                        DepDeviceDescription = device.DepDeviceDescription,
                        DeviceNumber = device.DeviceNumber,
                        DisplayName = device.DisplayName,
                        AutoPilotDeviceId = device.AutoPilotDeviceId,
                        AzureAdDeviceId = device.AzureAdDeviceId,
                        AzureAdDeviceObjectId = device.AzureAdDeviceObjectId,
                        IsDepEnrolled = device.IsDepEnrolled,
                        AssetTag = device.AssetTag,
                        AssignedRoom = device.AssignedRoom,
                        AssignedDeviceName = device.AssignedDeviceName,
                        EnrollmentProfileRowKey = device.EnrollmentProfileRowKey,
                        EnrollmentType = device.EnrollmentType,
                        ETag = device.ETag,
                        RowKey = device.RowKey,
                        PartitionKey = device.Platform!,
                        Platform = device.Platform,
                        IgnoreInAutomation = device.IgnoreInAutomation,
                        LastSynced = device.LastSynced,
                        LocationRowKey = device.LocationRowKey,
                        LocationShortCode = device.LocationShortCode,
                        ManagementName = device.ManagementName,
                        ManagementNotes = device.ManagementNotes,
                        Model = device.Model,
                        ScopeTagReset = device.ScopeTagReset,
                        SerialNumber = device.SerialNumber,
                        Timestamp = device.Timestamp,
                        Type = device.Type,
                    };
                    devicesToUpdate.Add(newDevice);
                    logger.LogWarningMessage($"Updating {newDevice.SerialNumber} partition key from {device.PartitionKey} to {newDevice.PartitionKey}");
                }
                else
                if (!string.IsNullOrEmpty(device.DepDeviceDescription) &&
                    Guid.TryParse(device.PartitionKey, out _))
                {
                    // iPad devices report serial number as "iPad", so they can't be updated during MDM enrollment
                    if (device.DepDeviceDescription.Contains("iPad", StringComparison.OrdinalIgnoreCase) ||
                        device.DepDeviceDescription.Contains("iPod", StringComparison.OrdinalIgnoreCase) ||
                        device.DepDeviceDescription.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
                    {
                        // Update the partition key for iPad devices
                        devicesToRemoveAfterUpdatePartitionKey.Add(device);
                        // Reached only when a description is present and the partition key parses
                        // as a GUID. The description is matched case-insensitively, and the three
                        // iOS names are tested before "Mac", so a description containing both goes
                        // to "iOS". For example, "iPhone 13" in a GUID partition is copied to
                        // iOS/RowKey, and both PartitionKey and Platform on the copy are
                        // overwritten.
                        var newDevice = new DeviceEntity
                        {
                            ManagedDeviceId = device.ManagedDeviceId,
                            DateCreatedUtc = device.DateCreatedUtc,
                            DepDeviceDescription = device.DepDeviceDescription,
                            DeviceNumber = device.DeviceNumber,
                            DisplayName = device.DisplayName,
                            AutoPilotDeviceId = device.AutoPilotDeviceId,
                            AzureAdDeviceId = device.AzureAdDeviceId,
                            AzureAdDeviceObjectId = device.AzureAdDeviceObjectId,
                            IsDepEnrolled = device.IsDepEnrolled,
                            AssetTag = device.AssetTag,
                            AssignedRoom = device.AssignedRoom,
                            AssignedDeviceName = device.AssignedDeviceName,
                            EnrollmentProfileRowKey = device.EnrollmentProfileRowKey,
                            EnrollmentType = device.EnrollmentType,
                            ETag = device.ETag,
                            RowKey = device.RowKey,
                            PartitionKey = "iOS",
                            Platform = "iOS",
                            IgnoreInAutomation = device.IgnoreInAutomation,
                            LastSynced = device.LastSynced,
                            LocationRowKey = device.LocationRowKey,
                            LocationShortCode = device.LocationShortCode,
                            ManagementName = device.ManagementName,
                            ManagementNotes = device.ManagementNotes,
                            Model = device.Model,
                            ScopeTagReset = device.ScopeTagReset,
                            SerialNumber = device.SerialNumber,
                            Timestamp = device.Timestamp,
                            Type = device.Type,
                        };
                        devicesToUpdate.Add(newDevice);
                        logger.LogWarningMessage($"Updating {newDevice.SerialNumber} partition key from {device.PartitionKey} to {newDevice.PartitionKey}");
                    }
                    else
                    if (device.DepDeviceDescription.Contains("Mac", StringComparison.OrdinalIgnoreCase))
                    {
                        // Mac devices report the serial number as the manufacturer/model number, so they can't be updated during MDM enrollment
                        devicesToRemoveAfterUpdatePartitionKey.Add(device);
                        // This is a case-insensitive substring test, so any description containing
                        // those three letters in sequence, such as "iMac" or "MacBook Air", moves
                        // the row to the "Mac" partition.
                        var newDevice = new DeviceEntity
                        {
                            ManagedDeviceId = device.ManagedDeviceId,
                            DateCreatedUtc = device.DateCreatedUtc,
                            DepDeviceDescription = device.DepDeviceDescription,
                            DeviceNumber = device.DeviceNumber,
                            DisplayName = device.DisplayName,
                            AutoPilotDeviceId = device.AutoPilotDeviceId,
                            AzureAdDeviceId = device.AzureAdDeviceId,
                            AzureAdDeviceObjectId = device.AzureAdDeviceObjectId,
                            IsDepEnrolled = device.IsDepEnrolled,
                            AssetTag = device.AssetTag,
                            AssignedRoom = device.AssignedRoom,
                            AssignedDeviceName = device.AssignedDeviceName,
                            EnrollmentProfileRowKey = device.EnrollmentProfileRowKey,
                            EnrollmentType = device.EnrollmentType,
                            ETag = device.ETag,
                            RowKey = device.RowKey,
                            PartitionKey = "Mac",
                            Platform = "Mac",
                            IgnoreInAutomation = device.IgnoreInAutomation,
                            LastSynced = device.LastSynced,
                            LocationRowKey = device.LocationRowKey,
                            LocationShortCode = device.LocationShortCode,
                            ManagementName = device.ManagementName,
                            ManagementNotes = device.ManagementNotes,
                            Model = device.Model,
                            ScopeTagReset = device.ScopeTagReset,
                            SerialNumber = device.SerialNumber,
                            Timestamp = device.Timestamp,
                            Type = device.Type,
                        };
                        devicesToUpdate.Add(newDevice);
                        logger.LogWarningMessage($"Updating {newDevice.SerialNumber} partition key from {device.PartitionKey} to {newDevice.PartitionKey}");
                    }
                    else
                    {
                        // A GUID-partitioned device whose description names none of these stays in
                        // its GUID partition and is written as is. It does not go on to the
                        // AutoPilot test, because the else-if chain already matched.
                        devicesToUpdate.Add(device);
                    }
                }
                else
                if (!string.IsNullOrEmpty(device.AutoPilotDeviceId))
                {
                    // Update the partition key for any AutoPilot-detected devices
                    devicesToRemoveAfterUpdatePartitionKey.Add(device);
                    // Any device reaching this branch with an AutoPilot id is copied to the
                    // "Windows" partition and its original queued for deletion. The decision does
                    // not look at the current partition key.
                    var newDevice = new DeviceEntity
                    {
                        ManagedDeviceId = device.ManagedDeviceId,
                        DateCreatedUtc = device.DateCreatedUtc,
                        DepDeviceDescription = device.DepDeviceDescription,
                        DeviceNumber = device.DeviceNumber,
                        DisplayName = device.DisplayName,
                        AutoPilotDeviceId = device.AutoPilotDeviceId,
                        AzureAdDeviceId = device.AzureAdDeviceId,
                        AzureAdDeviceObjectId = device.AzureAdDeviceObjectId,
                        IsDepEnrolled = device.IsDepEnrolled,
                        AssetTag = device.AssetTag,
                        AssignedRoom = device.AssignedRoom,
                        AssignedDeviceName = device.AssignedDeviceName,
                        EnrollmentProfileRowKey = device.EnrollmentProfileRowKey,
                        EnrollmentType = device.EnrollmentType,
                        ETag = device.ETag,
                        RowKey = device.RowKey,
                        PartitionKey = "Windows",
                        Platform = "Windows",
                        IgnoreInAutomation = device.IgnoreInAutomation,
                        LastSynced = device.LastSynced,
                        LocationRowKey = device.LocationRowKey,
                        LocationShortCode = device.LocationShortCode,
                        ManagementName = device.ManagementName,
                        ManagementNotes = device.ManagementNotes,
                        Model = device.Model,
                        ScopeTagReset = device.ScopeTagReset,
                        SerialNumber = device.SerialNumber,
                        Timestamp = device.Timestamp,
                        Type = device.Type,
                    };
                    devicesToUpdate.Add(newDevice);
                    logger.LogWarningMessage($"Updating AutoPilot device {newDevice.SerialNumber}");
                }
                else
                {
                    // Devices matching no branch keep their partition key and are written exactly
                    // as passed in.
                    devicesToUpdate.Add(device);
                }
            }

            // All device writes and the later deletions go to this one table.
            TableClient tableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);

            // Collects the row keys of every set whose transaction threw
            // TableTransactionFailedException. Only row keys are stored, so a queued original is
            // spared from deletion whenever its row key appears here, whatever its partition.
            var rowKeysToSkip = new List<string>();

            // Transactions are maxed at 100 rows each, so we need to batch the devices into groups of 100
            var groupedBatches = devicesToUpdate.GroupBy(i => i.PartitionKey);
            // Table transactions must share one partition key, so devices are grouped by it before
            // each group is cut into sets of up to 100. For example, 250 devices bound for "iOS"
            // and 30 for "Mac" give iOS sets of 100, 100 and 50 and one Mac set of 30, which is
            // four transactions.
            foreach (var groupedBatch in groupedBatches)
            {
                logger.LogInformationMessage($"Batching {groupedBatch.Count()} devices for partition key {groupedBatch.Key}...");

                var batches = groupedBatch.SplitIntoSets(100);
                foreach (var batch in batches)
                {
                    // Break the batches down so that we can loop through the batches and only add the rows (by partition + row key) that don't already exist to the list
                    var batchActions = new List<TableTransactionAction>();
                    // Duplicates are detected only within the current set. Two copies of a row
                    // that fall into different sets of the same partition each go into their own
                    // set's transaction.
                    var deferredDuplicates = new List<DeviceEntity>();
                    foreach (DeviceEntity batchItem in batch)
                    {
                        // A transaction cannot hold two actions for the same partition and row
                        // key. A later duplicate in the same set is written on its own instead,
                        // after the batch that holds the first, so the last copy in the list lands last.
                        if (!batchActions.Where(i => i.Entity.RowKey == batchItem.RowKey && i.Entity.PartitionKey == batchItem.PartitionKey).Any())
                        {
                            // Every entity in a grouped set shares its partition key, so the test
                            // above in effect compares row keys. UpsertReplace inserts the row or
                            // replaces the whole stored entity, so stored properties this entity
                            // lacks are dropped.
                            batchActions.Add(new TableTransactionAction(TableTransactionActionType.UpsertReplace, batchItem));
                        }
                        else
                        {
                            // Update the individual row instead
                            deferredDuplicates.Add(batchItem);
                            logger.LogWarningMessage($"Already added batch item for device entity {batchItem.PartitionKey}/{batchItem.RowKey} (SN: {batchItem.SerialNumber}, Name: {batchItem.DisplayName}), saving separately...");
                        }
                    }

                    // Only TableTransactionFailedException is handled here. Any other
                    // RequestFailedException from the submit reaches the outer catch, which
                    // abandons the remaining sets and all deletions and returns false, while sets
                    // already committed stay written.
                    try
                    {
                        // Skips the call when no action was collected for this set.
                        if (batchActions.Count != 0)
                        {
                            // The count logged is the whole set, including any duplicates that
                            // are saved separately after it.
                            logger.LogInformationMessage($"Submitting batch of {batch.Count()} table rows to update of total {groupedBatch.Count()} rows...");
                            // The transaction commits either all of its rows or none of them.
                            await tableClient.SubmitTransactionAsync(batchActions, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (TableTransactionFailedException ex)
                    {
                        // In both paths below, every row key of the set is added to rowKeysToSkip,
                        // even when the single-row retries succeed. As a result, the originals of
                        // those rows are not deleted in this call.
                        if (ex.FailedTransactionActionIndex.HasValue)
                        {
                            // The index points into the submitted action list, so the entity is
                            // read from batchActions rather than batch, whose positions differ
                            // once duplicates are held back. For example, set [A, A2, B], where A2
                            // repeats A's keys, yields actions [A, B]; index 1 is B, while batch
                            // position 1 is A2.
                            ITableEntity failedEntity = batchActions.ElementAt(ex.FailedTransactionActionIndex.Value).Entity;
                            // For a duplicated row this finds the earlier copy. The
                            // null-conditional reads keep the log line working if nothing matches.
                            var matchingDevice = batch.FirstOrDefault(i => i.RowKey == failedEntity.RowKey && i.PartitionKey == failedEntity.PartitionKey);

                            logger.LogErrorMessage(ex, $"Failed to update device entity {failedEntity.PartitionKey}/{failedEntity.RowKey} (SN: {matchingDevice?.SerialNumber}, Name: {matchingDevice?.DisplayName}): {ex.Message}");
                            // The transaction is atomic, so none of its rows were written. Each
                            // row of the transaction is retried on its own.
                            foreach (TableTransactionAction action in batchActions)
                            {
                                // Every entity of the transaction is retried, including those that
                                // were not at fault. SaveDeviceAsync's return value is not
                                // checked, so a failed retry shows only in what that method logs.
                                await SaveDeviceAsync((DeviceEntity)action.Entity, false, cancellationToken).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // Without an index no row is retried, so the whole set stays unwritten
                            // apart from its deferred duplicates.
                            logger.LogErrorMessage(ex, ex.Message);
                        }

                        // Skip any batches that have already been updated and therefore would not save
                        rowKeysToSkip.AddRange(batch.Select(i => i.RowKey));
                    }

                    // Deferred duplicates are written after their set's transaction, whether it
                    // committed, failed or was skipped, so the later copy overwrites the earlier
                    // one. Their results are not checked, and their row keys never enter
                    // rowKeysToSkip.
                    foreach (DeviceEntity duplicate in deferredDuplicates)
                    {
                        await SaveDeviceAsync(duplicate, false, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // Now that we've updated the devices with a new partition key we can remove the old ones
            if (devicesToRemoveAfterUpdatePartitionKey.Count > 0)
            {
                // Deletion starts only after every set has been attempted, so an original is
                // removed only after the write of its copy was tried.
                logger.LogWarningMessage($"Removing {devicesToRemoveAfterUpdatePartitionKey.Count} devices that now have duplicate copies...");
                foreach (DeviceEntity deviceToRemove in devicesToRemoveAfterUpdatePartitionKey)
                {
                    // Matching is by row key alone. For example, if the iOS set holding row key R
                    // failed, the original of R is kept in its old GUID partition.
                    if (!rowKeysToSkip.Where(e => e == deviceToRemove.RowKey).Any())
                    {
                        // The original still carries its old partition key, so this removes the
                        // old row rather than the new copy. DeleteDeviceAsync catches its own
                        // storage errors and returns false, which is ignored here, so one failed
                        // delete does not stop the rest.
                        await DeleteDeviceAsync(deviceToRemove, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // The original stays in its old partition, and a later call can queue it
                        // again.
                        logger.LogWarningMessage($"Skipping deletion of row {deviceToRemove.PartitionKey}/{deviceToRemove.RowKey} due to failed batch update of older entity...");
                    }
                }
            }

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    #endregion Save Items

    #region Backup & Restore

    /// <summary>
    /// Make a backup copy of the devices in Azure Table Storage
    /// </summary>
    /// <returns></returns>
    public async Task<bool> BackupDeviceAsync(DeviceEntity device, CancellationToken cancellationToken = default)
    {
        // A null device throws before any storage work.
        ArgumentNullException.ThrowIfNull(device);
        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            // Writes to the backup table, not the devices table, using the entity's own partition
            // and row keys. Each device key therefore has one backup row, and a later backup of
            // the same device replaces it.
            TableClient tableClient = tableServiceClient.GetTableClient(BACKUP_DEVICES_TABLE_NAME);

            // Ensure the device serial number matches the case in Azure
            if (!string.IsNullOrEmpty(device.SerialNumber))
            {
                // The caller's entity is changed in place, so the uppercase serial stays on it
                // after the call whether or not the write succeeds. Casing follows the current
                // culture's rules.
                device.SerialNumber = device.SerialNumber.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            }

            logger.LogInformationMessage($"Backing up device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName})");

            // Replace mode makes the backup row take this entity's properties in full.
            await tableClient.UpsertEntityAsync(device, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Copies the device entities returned by GetDevicesAsync into the backup table one upsert at a
    /// time, with no transaction. A storage failure partway through stops the loop, keeps the rows
    /// already copied and returns false. Unlike BackupDeviceAsync, serial numbers are written as
    /// they were read.
    /// </summary>
    public async Task<bool> BackupDeviceTableAsync(CancellationToken cancellationToken = default)
    {
        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            TableClient backupTableClient = tableServiceClient.GetTableClient(BACKUP_DEVICES_TABLE_NAME);

            // Pull in the latest entries from storage
            List<DeviceEntity> devicesToBackup = await GetDevicesAsync(null, null, null, null, null, null, string.Empty, cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (DeviceEntity device in devicesToBackup)
            {
                logger.LogInformationMessage($"Backing up device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName})");

                // Backup rows with no counterpart in this list are left in place, since an upsert
                // only inserts or replaces.
                await backupTableClient.UpsertEntityAsync(device, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);
            }

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Restore the device table from a backup
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> RestoreDeviceTableAsync(CancellationToken cancellationToken = default)
    {
        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }
            // The whole backup table is read into memory before any row is written to the devices
            // table.
            var backupDevices = new List<DeviceEntity>();

            TableClient backupTableClient = tableServiceClient.GetTableClient(BACKUP_DEVICES_TABLE_NAME);
            // AsPages walks every page of an unfiltered query, so all backup rows are loaded
            // however many pages the service returns.
            await foreach (Page<DeviceEntity> page in backupTableClient.QueryAsync<DeviceEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
            {
                backupDevices.AddRange(page.Values);
            }

            TableClient tableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);
            foreach (DeviceEntity device in backupDevices)
            {
                logger.LogInformationMessage($"Restoring device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName})");

                // Each backup row replaces the devices-table row with the same keys, or is
                // inserted if none exists. Device rows absent from the backup stay untouched. A
                // failure partway through leaves earlier rows restored and returns false.
                await tableClient.UpsertEntityAsync(device, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);
            }

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    #endregion Backup & Restore

    /// <summary>
    /// Save the device group
    /// </summary>
    /// <param name="deviceGroup"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> SaveDeviceGroupAsync(DeviceGroupEntity deviceGroup, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceGroup);

        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            // A single upsert into the device groups table, keyed by the entity's own partition
            // and row keys. Replace mode drops any stored properties the entity lacks.
            TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUPS_TABLE_NAME);

            logger.LogInformationMessage($"Updating row {deviceGroup.RowKey} with details for group {deviceGroup.Name}");

            await tableClient.UpsertEntityAsync(deviceGroup, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Save the device tag
    /// </summary>
    /// <param name="deviceTag"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> SaveDeviceTagAsync(DeviceTagEntity deviceTag, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceTag);

        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            // Same single-upsert pattern as the group save, aimed at the device tags table.
            TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_TAGS_TABLE_NAME);

            logger.LogInformationMessage($"Updating row {deviceTag.RowKey} with details for device tag {deviceTag.DisplayName}");

            await tableClient.UpsertEntityAsync(deviceTag, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Save the device tag assignment
    /// </summary>
    /// <param name="deviceTagAssignment"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> SaveDeviceTagAssignmentAsync(DeviceTagAssignmentEntity deviceTagAssignment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceTagAssignment);

        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            // One row per assignment, written in replace mode under its own keys. The tag and
            // device row keys it holds are not checked against their tables here.
            TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_TAG_ASSIGNMENTS_TABLE_NAME);

            logger.LogInformationMessage($"Updating row {deviceTagAssignment.RowKey} with assignment for device tag row {deviceTagAssignment.TagRowKey} and device row key {deviceTagAssignment.DeviceRowKey}");

            await tableClient.UpsertEntityAsync(deviceTagAssignment, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Save the device group assignment
    /// </summary>
    /// <param name="deviceGroupAssignment"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> SaveDeviceGroupAssignmentAsync(DeviceGroupAssignmentEntity deviceGroupAssignment, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceGroupAssignment);

        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            // Written in replace mode under the assignment's own keys. The device row key it holds
            // is not checked against the devices table here.
            TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUP_ASSIGNMENTS_TABLE_NAME);

            logger.LogInformationMessage($"Updating row {deviceGroupAssignment.RowKey} with details for device row {deviceGroupAssignment.DeviceRowKey}");

            await tableClient.UpsertEntityAsync(deviceGroupAssignment, TableUpdateMode.Replace, cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Remove the device from table storage
    /// </summary>
    /// <param name="device"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task<bool> DeleteDeviceAsync(DeviceEntity device, CancellationToken cancellationToken = default)
    {
        // A null device throws before any storage work.
        ArgumentNullException.ThrowIfNull(device);
        var result = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return result;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);

            logger.LogWarningMessage($"Deleting device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName})...");

            // Only the partition and row keys are sent. No ETag is passed, so the delete does not
            // check the stored row's version.
            await tableClient.DeleteEntityAsync(device.PartitionKey, device.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);

            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }
}
