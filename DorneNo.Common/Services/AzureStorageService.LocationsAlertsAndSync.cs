/*
 * Copies Azure Table Storage data from a remote account into the local account held in
 * tableServiceClient, and reads and writes location and alert rows in that local account. Each
 * method first calls InitializeFromEnvironmentAsync when IsInitialized is false, then returns
 * false or an empty list if tableServiceClient is still null. Storage errors raised as
 * RequestFailedException are logged and not rethrown, so callers get false or a possibly partial
 * list instead. Both sync methods read a remote table page by page, group its rows by partition
 * key and write them locally in upsert-replace transactions of up to 100 rows.
 */
namespace DorneNo.Common.Services;

using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;

public partial class AzureStorageService : IAzureStorageService
{
    /// <summary>
    /// Copies every remote table except the configuration table and the names excluded below.
    /// Failures on single tables or transaction sets are logged and skipped, so true means the pass
    /// ran to the end, not that every row was copied. False comes from an empty connection string,
    /// a null local client, or a RequestFailedException outside the per-table handlers, such as
    /// while listing remote tables.
    /// </summary>
    public async Task<bool> SyncDataFromSourceViaConnectionStringAsync(string storageConnectionString, CancellationToken cancellationToken = default)
    {
        bool isSuccess = false;

        if (string.IsNullOrEmpty(storageConnectionString))
        {
            logger.LogWarningMessage("No connection string passed, skipping import...");
            return isSuccess;
        }

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return false;
            }

            // The suffix is appended only when the string has none, and TrimEnd avoids a doubled
            // separator: "AccountName=a;AccountKey=b;" becomes
            // "AccountName=a;AccountKey=b;EndpointSuffix=core.windows.net".
            if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
            {
                storageConnectionString = storageConnectionString.TrimEnd(';') + ";EndpointSuffix=core.windows.net";
            }

            TableServiceClient remoteTableServiceClient = new TableServiceClient(storageConnectionString);
            List<TableItem> remoteTables = new List<TableItem>();

            await foreach (var page in remoteTableServiceClient.QueryAsync(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
            {
                remoteTables.AddRange(page.Values);
            }

            // Matching ignores case. Names starting with the configuration table name are left to
            // SyncConfigurationFromSourceViaConnectionStringAsync. Any name merely containing
            // "history" or "instances" is also dropped, so a table called "OrderHistory" would not
            // be copied.
            remoteTables = remoteTables.Where(i => !i.Name.StartsWith(CONFIGURATION_TABLE_NAME, StringComparison.OrdinalIgnoreCase) &&
                                                   !i.Name.StartsWith("AzureWebJobs", StringComparison.OrdinalIgnoreCase) &&
                                                   !i.Name.Contains("history", StringComparison.OrdinalIgnoreCase) &&
                                                   !i.Name.Contains("instances", StringComparison.OrdinalIgnoreCase)).ToList();

            // All local tables are created in a first pass before any rows are copied. A creation
            // failure is only logged, so the copy pass may then fail for that table and log again
            // in its own handler.
            foreach (TableItem remoteTable in remoteTables)
            {
                var localTableClient = tableServiceClient.GetTableClient(remoteTable.Name);
                try
                {
                    logger.LogWarningMessage("Creating local table " + remoteTable.Name);
                    await localTableClient.CreateIfNotExistsAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (RequestFailedException ex)
                {
                    logger.LogErrorMessage(ex, ex.Message);
                }
            }

            // Each table has its own try block, so a failure while reading or writing one table
            // does not stop the rest.
            foreach (TableItem remoteTable in remoteTables)
            {
                try
                {
                    var localTableClient = tableServiceClient.GetTableClient(remoteTable.Name);
                    var remoteTableClient = remoteTableServiceClient.GetTableClient(remoteTable.Name);

                    // The whole remote table is loaded into memory before anything is written
                    // locally.
                    List<TableEntity> resultList = new List<TableEntity>();
                    await foreach (var page in remoteTableClient.QueryAsync<TableEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }

                    // Grouping is needed because a table transaction may only hold entities with
                    // one partition key. The set size of 100 in SplitIntoSets matches the service
                    // limit on actions per transaction.
                    var groupedBatches = resultList.GroupBy(i => i.PartitionKey);
                    foreach (var groupedBatch in groupedBatches)
                    {
                        logger.LogInformationMessage($"Batching {groupedBatch.Count()} entities for partition key {groupedBatch.Key} in table {remoteTable.Name}");
                        var batches = groupedBatch.SplitIntoSets(100);
                        foreach (var batch in batches)
                        {
                            List<TableTransactionAction> batchActions = new List<TableTransactionAction>();
                            foreach (TableEntity batchItem in batch)
                            {
                                // A transaction may not touch the same entity twice, so a repeated
                                // key in this set is skipped with a warning. Every row in the
                                // group shares one partition key, so the match effectively
                                // compares RowKey, and repeats in different sets are not detected.
                                if (!batchActions.Select(i => i.Entity).Where(i => i.RowKey == batchItem.RowKey && i.PartitionKey == batchItem.PartitionKey).Any())
                                {
                                    // UpsertReplace overwrites the whole local entity, so
                                    // properties missing from the remote row are dropped. Local
                                    // rows that no longer exist remotely are never deleted.
                                    batchActions.Add(new TableTransactionAction(TableTransactionActionType.UpsertReplace, batchItem));
                                }
                                else
                                {
                                    logger.LogWarningMessage($"Already added batch item for {batchItem.PartitionKey}/{batchItem.RowKey} from table {remoteTable.Name}");
                                }
                            }
                            try
                            {
                                if (batchActions.Count != 0)
                                {
                                    logger.LogInformationMessage($"Submitting {batch.Count()} rows to update of {groupedBatch.Count()}");
                                    // The response is not inspected. A transaction is
                                    // all-or-nothing, so one failing action means none of this set
                                    // is written.
                                    Response<IReadOnlyList<Response>>? response = await localTableClient.SubmitTransactionAsync(batchActions, cancellationToken).ConfigureAwait(false);
                                }

                            }
                            catch (TableTransactionFailedException ex)
                            {
                                // The failed index points into batchActions, which maps to the
                                // offending entity. If the service gives no index, nothing is
                                // logged for this set.
                                if (ex.FailedTransactionActionIndex is not null)
                                {
                                    ITableEntity failedEntity = batchActions.ElementAt((int)ex.FailedTransactionActionIndex).Entity;
                                    logger.LogErrorMessage(ex, $"Failed to update entity {failedEntity.PartitionKey}/{failedEntity.RowKey}: {ex.Message}");
                                }
                            }
                            catch (RequestFailedException ex)
                            {
                                // Any other request failure for this set is logged and the loop
                                // moves on to the next set.
                                logger.LogErrorMessage(ex, ex.Message);
                            }
                        }
                    }

                }
                catch (RequestFailedException ex)
                {
                    logger.LogErrorMessage(ex, ex.Message);
                }

            }
            // This is reached even when tables or sets failed above, because those errors were
            // handled inside the loop.
            isSuccess = true;

        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return isSuccess;
    }

    /// <summary>
    /// Copies only the configuration table, using the same paging, grouping and 100-row
    /// upsert-replace transactions as SyncDataFromSourceViaConnectionStringAsync. It then loads the
    /// local configuration, clears AppAuthGrantedDate and saves it. True means those steps finished
    /// without an unhandled RequestFailedException.
    /// </summary>
    public async Task<bool> SyncConfigurationFromSourceViaConnectionStringAsync(string storageConnectionString, CancellationToken cancellationToken = default)
    {
        bool isSuccess = false;

        if (string.IsNullOrEmpty(storageConnectionString))
        {
            logger.LogWarningMessage("No connection string passed, skipping import...");
            return isSuccess;
        }

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return false;
            }

            // Same rule as the data sync: a missing EndpointSuffix is appended after trailing
            // semicolons are removed.
            if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
            {
                storageConnectionString = storageConnectionString.TrimEnd(';') + ";EndpointSuffix=core.windows.net";
            }

            TableServiceClient remoteTableServiceClient = new TableServiceClient(storageConnectionString);

            // The copy has its own handler, so the configuration is still loaded and
            // AppAuthGrantedDate cleared even when the copy fails.
            try
            {
                var localTableClient = tableServiceClient.GetTableClient(CONFIGURATION_TABLE_NAME);
                var remoteTableClient = remoteTableServiceClient.GetTableClient(CONFIGURATION_TABLE_NAME);

                List<TableEntity> resultList = new List<TableEntity>();
                await foreach (var page in remoteTableClient.QueryAsync<TableEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }

                var groupedBatches = resultList.GroupBy(i => i.PartitionKey);
                foreach (var groupedBatch in groupedBatches)
                {
                    logger.LogInformationMessage($"Batching {groupedBatch.Count()} entities for partition key {groupedBatch.Key} in table {CONFIGURATION_TABLE_NAME}");
                    var batches = groupedBatch.SplitIntoSets(100);
                    foreach (var batch in batches)
                    {
                        List<TableTransactionAction> batchActions = new List<TableTransactionAction>();
                        foreach (TableEntity batchItem in batch)
                        {
                            // Within a set the partition key is shared, so this skips repeated
                            // RowKeys, which a transaction would reject.
                            if (!batchActions.Select(i => i.Entity).Where(i => i.RowKey == batchItem.RowKey && i.PartitionKey == batchItem.PartitionKey).Any())
                            {
                                batchActions.Add(new TableTransactionAction(TableTransactionActionType.UpsertReplace, batchItem));
                            }
                            else
                            {
                                logger.LogWarningMessage($"Already added batch item for {batchItem.PartitionKey}/{batchItem.RowKey} from table {CONFIGURATION_TABLE_NAME}");
                            }
                        }
                        try
                        {
                            if (batchActions.Count != 0)
                            {
                                logger.LogInformationMessage($"Submitting {batch.Count()} rows to update of {groupedBatch.Count()}");
                                Response<IReadOnlyList<Response>>? response = await localTableClient.SubmitTransactionAsync(batchActions, cancellationToken).ConfigureAwait(false);
                            }

                        }
                        catch (TableTransactionFailedException ex)
                        {
                            // The entity is logged only when the service reports which action
                            // failed; the whole set is rejected either way.
                            if (ex.FailedTransactionActionIndex is not null)
                            {
                                ITableEntity failedEntity = batchActions.ElementAt((int)ex.FailedTransactionActionIndex).Entity;
                                logger.LogErrorMessage(ex, $"Failed to update entity {failedEntity.PartitionKey}/{failedEntity.RowKey}: {ex.Message}");
                            }
                        }
                        catch (RequestFailedException ex)
                        {
                            logger.LogErrorMessage(ex, ex.Message);
                        }
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                logger.LogErrorMessage(ex, ex.Message);
            }

            // Runs after the copy so that a grant date copied from the source does not stay in the
            // local configuration. The return value of SaveConfigurationAsync is not checked
            // before isSuccess is set.
            ConfigurationEntity config = await GetConfigurationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            config.AppAuthGrantedDate = null;
            await SaveConfigurationAsync(config, cancellationToken).ConfigureAwait(false);
            isSuccess = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return isSuccess;
    }

    #region Locations

    /// <summary>
    /// Exports all locations from the storage account
    /// </summary>
    /// <param name="locationRowKey">Optional filter location row key</param>
    /// <param name="locationShortCode">Optional filter location short code</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>List of locations</returns>
    public async Task<List<LocationEntity>> GetLocationsAsync(string? locationRowKey = null, string? locationShortCode = null, string? displayName = null, CancellationToken cancellationToken = default)
    {
        // The list is returned as-is on failure, so an error partway through paging can yield
        // partial results rather than an empty list.
        List<LocationEntity> resultList = new List<LocationEntity>();

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return resultList;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(LOCATIONS_TABLE_NAME);
            // Only the first non-empty filter is used, in this order: row key, short code, display
            // name, then no filter. The row-key query matches PartitionKey and RowKey both equal
            // to the key, so it only finds locations stored with the two keys equal. A key equal
            // to INVALID_ROWKEY is ignored and falls through to the next filter.
            if (!string.IsNullOrEmpty(locationRowKey) && locationRowKey != INVALID_ROWKEY)
            {
                await foreach (var page in tableClient.QueryAsync<LocationEntity>(location => location.PartitionKey == locationRowKey && location.RowKey == locationRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(locationShortCode)) 
            {
                // The short code is uppercased with the current culture before an exact match, so
                // "abc" finds rows stored as "ABC" but not rows stored in lower case.
                locationShortCode = locationShortCode.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                await foreach (var page in tableClient.QueryAsync<LocationEntity>(location => location.ShortCode == locationShortCode!, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(displayName))
            {
                // The display name must match the stored value exactly, including case.
                await foreach (var page in tableClient.QueryAsync<LocationEntity>(location => location.DisplayName == displayName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else
            {
                // With no usable filter, every location in the table is read page by page.
                await foreach (var page in tableClient.QueryAsync<LocationEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return resultList;
    }

    /// <summary>
    /// Saves the location and updates the storage
    /// </summary>
    /// <param name="location"></param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>True if successful</returns>
    public async Task<bool> SaveLocationAsync(LocationEntity location, CancellationToken cancellationToken = default)
    {
        // The null check is outside the try block, so ArgumentNullException reaches the caller
        // instead of being logged.
        _ = location ?? throw new ArgumentNullException(nameof(location));

        bool result = false;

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

            TableClient tableClient = tableServiceClient.GetTableClient(LOCATIONS_TABLE_NAME);

            logger.LogInformationMessage("Updating row " + location.RowKey + " with details for location " + location.DisplayName);
            // UpsertEntityAsync defaults to merge mode, so properties missing from this entity
            // stay unchanged on an existing row. The sync methods, by contrast, replace whole
            // rows.
            await tableClient.UpsertEntityAsync(location, cancellationToken: cancellationToken).ConfigureAwait(false);
            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Deletes the location
    /// </summary>
    /// <param name="location"></param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>True if successful</returns>
    public async Task<bool> DeleteLocationAsync(LocationEntity location, CancellationToken cancellationToken = default)
    {
        // A null location throws before initialization, so no storage call is made.
        _ = location ?? throw new ArgumentNullException(nameof(location));

        bool result = false;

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

            TableClient tableClient = tableServiceClient.GetTableClient(LOCATIONS_TABLE_NAME);

            logger.LogWarningMessage("Deleting row " + location.RowKey + " for location " + location.DisplayName);
            // Only PartitionKey and RowKey are used, and no ETag is passed, so the row is deleted
            // regardless of concurrent changes.
            await tableClient.DeleteEntityAsync(location.PartitionKey, location.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return result;
    }

    #endregion

    #region Alert

    /// <summary>
    /// Exports alerts
    /// </summary>
    /// <param name="alertRowKey">Optional filter for specific alert</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>List of alerts</returns>
    public async Task<List<AlertEntity>> GetAlertsAsync(string? alertRowKey = null, CancellationToken cancellationToken = default)
    {
        // As with locations, an error during paging is logged and whatever was read so far is
        // returned.
        List<AlertEntity> resultList = new List<AlertEntity>();

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient == null)
            {
                return resultList;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(ALERTS_TABLE_NAME);
            // The single-alert lookup needs PartitionKey and RowKey both equal to alertRowKey. An
            // empty key or INVALID_ROWKEY returns every alert instead.
            if (!string.IsNullOrEmpty(alertRowKey) && alertRowKey != INVALID_ROWKEY)
            {
                await foreach (var page in tableClient.QueryAsync<AlertEntity>(alert => alert.PartitionKey == alertRowKey && alert.RowKey == alertRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else
            {
                await foreach (var page in tableClient.QueryAsync<AlertEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return resultList;
    }

    /// <summary>
    /// Updates the existing alert
    /// </summary>
    /// <param name="alert">Alert to action</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>True on success</returns>
    public async Task<bool> SaveAlertAsync(AlertEntity alert, CancellationToken cancellationToken = default)
    {
        // Thrown before the try block, so a null alert surfaces as an exception, not a false
        // result.
        _ = alert ?? throw new ArgumentNullException(nameof(alert));

        bool result = false;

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

            TableClient tableClient = tableServiceClient.GetTableClient(ALERTS_TABLE_NAME);

            logger.LogInformationMessage("Updating row " + alert.RowKey + " with notification for alert " + alert.Title);
            // Merge-mode upsert: creates the alert if absent, otherwise updates only the
            // properties this entity carries.
            await tableClient.UpsertEntityAsync(alert, cancellationToken: cancellationToken).ConfigureAwait(false);
            result = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return result;
    }

    #endregion
}
