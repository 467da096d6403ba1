using Azure;
using Azure.Data.Tables;
using Lumagate.Data.TableStorage;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System.Linq.Expressions;

namespace DorneNo.Common.Services
{
    /// <summary>
    /// Defines a class that saves app information into an Azure storage account table.
    /// </summary>
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        /// Gets the supported instances of the <see cref="AppTokenLocationAssignmentEntity"/>.
        /// </summary>
        /// <param name="assignmentRowKey">Optional property defining the specific location assignment row key.</param>
        /// <param name="locationRowKey">Optional property defining the specific location row key.</param>
        /// <param name="appTokenRowKey">Optional property defining the specific VPP token row key.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns>The list of instances of the <see cref="AppTokenLocationAssignmentEntity"/> class supported by the storage container.</returns>
        public async Task<List<AppTokenLocationAssignmentEntity>> GetAppTokenLocationAssignmentsAsync(string? assignmentRowKey = null, string? locationRowKey = null, string? appTokenRowKey = null, CancellationToken cancellationToken = default)
        {
            // The caller always receives a list and never null. It is empty when storage is
            // unavailable or the first request fails. If a later page fails, it holds only the
            // rows read so far.
            var resultList = new List<AppTokenLocationAssignmentEntity>();

            try
            {
                // Initialization happens lazily on first use. If it fails to produce a client, the
                // method returns without querying.
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // A missing client after initialization means storage is unavailable, and the
                // method reports "nothing found" instead of throwing.
                if (this.tableServiceClient == null)
                {
                    return resultList;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TOKEN_LOCATION_ASSIGNMENTS_TABLE_NAME);

                // When both the token key and the assignment key are usable, the token row key
                // serves as the partition key, so this is a single point lookup. This branch takes
                // priority over every other combination, and locationRowKey is ignored here.
                if (!string.IsNullOrEmpty(appTokenRowKey) && appTokenRowKey != AzureStorageService.INVALID_ROWKEY && !string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != AzureStorageService.INVALID_ROWKEY)
                {
                    // Return the actual assignment the caller wants.
                    Expression<Func<AppTokenLocationAssignmentEntity, bool>> filter = (assignment) => assignment.PartitionKey == appTokenRowKey && assignment.RowKey == assignmentRowKey;
                    // All pages are drained so that results beyond the service's per-response
                    // limit are included.
                    await foreach (var page in tableClient.QueryAsync(filter, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appTokenRowKey) && appTokenRowKey != AzureStorageService.INVALID_ROWKEY)
                {
                    // Return all the assignments for the specific token row key.
                    Expression<Func<AppTokenLocationAssignmentEntity, bool>> filter = (assignment) => assignment.PartitionKey == appTokenRowKey && (assignment.AppTokenRowKey == appTokenRowKey || assignment.VppTokenRowKey == appTokenRowKey);

                    await foreach (var page in tableClient.QueryAsync(filter, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != AzureStorageService.INVALID_ROWKEY)
                    {
                        // Only a point lookup on both PartitionKey and RowKey avoids a full table
                        // scan, so the partition key is derived from the assignment row key
                        // itself.
                        string partitionKey = string.Empty;
                        if (assignmentRowKey.Contains('_', StringComparison.OrdinalIgnoreCase))
                        {
                            // For keys of the form "partition_rest", the text before the first
                            // underscore, trimmed, is used as the partition key. For example, "p1
                            // _x_y" gives "p1".
                            partitionKey = assignmentRowKey.Split("_", StringSplitOptions.None).First().Trim();
                        }
                        else
                        {
                            // Keys without an underscore are treated as a partition key followed
                            // by a row part of equal length, so the first half is taken. For
                            // example, "abcd1234" (length 8) gives partition key "abcd". For an
                            // odd length such as 7, integer division keeps the first 3 characters.
                            partitionKey = assignmentRowKey[..(assignmentRowKey.Length / 2)];
                        }

                        // Return only the specific assignment row requested by the caller.
                        Expression<Func<AppTokenLocationAssignmentEntity, bool>> filter = (assignment) => assignment.PartitionKey == partitionKey && assignment.RowKey == assignmentRowKey;
                        await foreach (var page in tableClient.QueryAsync(filter, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            resultList.AddRange(page.Values);
                        }
                    }
                    else if (!string.IsNullOrEmpty(locationRowKey) && locationRowKey != AzureStorageService.INVALID_ROWKEY)
                    {
                        // Return only the assignments that involve the specific location the caller is interested in.
                        Expression<Func<AppTokenLocationAssignmentEntity, bool>> filter = (assignment) => assignment.LocationRowKey == locationRowKey;
                        await foreach (var page in tableClient.QueryAsync(filter, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            resultList.AddRange(page.Values);
                        }
                    }
                    else
                    {
                        // With no usable key, every row in the table is read. An empty string and
                        // INVALID_ROWKEY both count as "no key".
                        await foreach (var page in tableClient.QueryAsync<AppTokenLocationAssignmentEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            resultList.AddRange(page.Values);
                        }
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // Only RequestFailedException is logged and swallowed. Cancellation and other
                // exceptions still propagate to the caller.
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="app">The instance of the <see cref="AppEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppAsync(AppEntity app, CancellationToken cancellationToken = default)
        {
            // A null argument throws before any storage work. Storage failures, by contrast, are
            // reported through the false return value.
            ArgumentNullException.ThrowIfNull(app, nameof(app));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                // Apps are written to the primary apps table, while BackupAppAsync writes the same
                // entity type to a separate backup table.
                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APPS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {app.RowKey} with details for app {app.DisplayName}");

                // The upsert inserts the row or replaces the existing one, matched on PartitionKey
                // and RowKey.
                await tableClient.UpsertEntityAsync(app, cancellationToken: cancellationToken).ConfigureAwait(false);
                // The flag is set only after the service accepts the write, so any failure leaves
                // it false.
                result = true;
            }
            catch (RequestFailedException ex)
            {
                // Failures are logged rather than thrown, so callers must check the returned flag.
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified list of instances of the <see cref="AppEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appList">The list of instances of the <see cref="AppEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppListAsync(IEnumerable<AppEntity> appList, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appList, nameof(appList));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APPS_TABLE_NAME);

                // Azure Table transactions accept at most 100 operations, and all of them must
                // share one partition key, so the list is submitted per partition in groups of 100.
                var batches = appList.GroupBy(a => a.PartitionKey).SelectMany(g => g.SplitIntoSets(100));
                foreach (var batch in batches)
                {
                    var batchActions = new List<TableTransactionAction>();
                    // UpsertMerge keeps the stored properties that the entity does not set. This
                    // differs from the single-entity save, which uses the default upsert mode.
                    batchActions.AddRange(batch.Select(e => new TableTransactionAction(TableTransactionActionType.UpsertMerge, e)));

                    // Each group is atomic on its own, but the groups are not atomic together. If
                    // a later group fails, the earlier groups stay committed and the method
                    // returns false.
                    await tableClient.SubmitTransactionAsync(batchActions, cancellationToken).ConfigureAwait(false);
                    // The count is taken from the caller's enumerable again for every batch, so a
                    // lazily built sequence is re-enumerated once per batch.
                    this.logger.LogInformationMessage($"Submitted {batch.Count()} rows to update of {appList.Count()}");
                }

                // The method reports success only after every group has been submitted. An empty
                // list submits nothing and still returns true.
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppEntity"/> class to the underlying apps backup Azure Storage table.
        /// </summary>
        /// <param name="app">The instance of the <see cref="AppEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> BackupAppAsync(AppEntity app, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(app, nameof(app));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                // The same entity keys are reused in the backup table, so repeated backups of an
                // app overwrite the previous backup row instead of adding history.
                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.BACKUP_APPS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {app.RowKey} with details for app {app.DisplayName}");

                await tableClient.UpsertEntityAsync(app, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppTokenEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appToken">The instance of the <see cref="AppTokenEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTokenEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppTokenAsync(AppTokenEntity appToken, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appToken, nameof(appToken));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TOKENS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {appToken.RowKey} with app token {appToken.DisplayName}");

                // The token row is matched on its PartitionKey and RowKey, so saving again with
                // the same keys overwrites the earlier row.
                await tableClient.UpsertEntityAsync(appToken, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppTokenLocationAssignmentEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appTokenLocationAssignment">The instance of the <see cref="AppTokenLocationAssignmentEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTokenLocationAssignmentEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppTokenLocationAssignmentEntityAsync(AppTokenLocationAssignmentEntity appTokenLocationAssignment, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appTokenLocationAssignment, nameof(appTokenLocationAssignment));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                // Saved rows must use the token row key as PartitionKey to be found by the
                // token-based lookups in GetAppTokenLocationAssignmentsAsync.
                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TOKEN_LOCATION_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {appTokenLocationAssignment.RowKey} with details for app token location {appTokenLocationAssignment.LocationRowKey}");

                await tableClient.UpsertEntityAsync(appTokenLocationAssignment, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppTagEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appTag">The instance of the <see cref="AppTagEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTagEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppTagAsync(AppTagEntity appTag, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appTag, nameof(appTag));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TAGS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {appTag.RowKey} with details for app tag {appTag.DisplayName}");

                // Tags are matched on their PartitionKey and RowKey, so a tag with the same keys
                // replaces the existing one.
                await tableClient.UpsertEntityAsync(appTag, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppTagAssignmentEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appTagAssignment">The instance of the <see cref="AppTagAssignmentEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTagAssignmentEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppTagAssignmentAsync(AppTagAssignmentEntity appTagAssignment, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appTagAssignment, nameof(appTagAssignment));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TAG_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {appTagAssignment.RowKey} with assignment for app tag row {appTagAssignment.TagRowKey} and app row key {appTagAssignment.AppRowKey}");

                // The assignment is stored under its own keys. TagRowKey and AppRowKey are only
                // logged here and are not used for addressing.
                await tableClient.UpsertEntityAsync(appTagAssignment, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves the specified instance of the <see cref="AppLocationAssignmentEntity"/> class to the underlying Azure Storage table.
        /// </summary>
        /// <param name="appLocationAssignment">The instance of the <see cref="AppLocationAssignmentEntity"/> class to save into the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppLocationAssignmentEntity"/> is saved correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> SaveAppLocationAssignmentEntityAsync(AppLocationAssignmentEntity appLocationAssignment, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appLocationAssignment, nameof(appLocationAssignment));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_LOCATION_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogInformationMessage($"Updating row {appLocationAssignment.RowKey} with details for location {appLocationAssignment.LocationRowKey}");

                // Location assignments go to a table separate from the token location assignments.
                await tableClient.UpsertEntityAsync(appLocationAssignment, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Deletes the specified instance of the <see cref="AppTagEntity"/> class from the underlying Azure Storage table.
        /// </summary>
        /// <param name="tag">The instance of the <see cref="AppTagEntity"/> class to delete from the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTagEntity"/> is deleted correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> DeleteAppTagAsync(AppTagEntity tag, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(tag, nameof(tag));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TAGS_TABLE_NAME);

                // Deletions are logged at warning level so they stand out from routine updates.
                this.logger.LogWarningMessage($"Deleting row {tag.RowKey} for app tag {tag.DisplayName}");

                // Only PartitionKey and RowKey identify the row to delete. The other properties of
                // the tag are not compared.
                await tableClient.DeleteEntityAsync(tag.PartitionKey, tag.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                // A failed delete is logged and reported as false. The row may or may not still
                // exist.
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Deletes the specified instance of the <see cref="AppTagAssignmentEntity"/> class from the underlying Azure Storage table.
        /// </summary>
        /// <param name="tag">The instance of the <see cref="AppTagAssignmentEntity"/> class to delete from the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTagAssignmentEntity"/> is deleted correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> DeleteAppTagAssignmentAsync(AppTagAssignmentEntity tag, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(tag, nameof(tag));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TAG_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogWarningMessage($"Deleting row {tag.RowKey} for app tag assignment {tag.TagRowKey}");

                // The assignment row is removed by its keys alone. The tag it points to is left in
                // place.
                await tableClient.DeleteEntityAsync(tag.PartitionKey, tag.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Deletes the specified instance of the <see cref="AppLocationAssignmentEntity"/> class from the underlying Azure Storage table.
        /// </summary>
        /// <param name="appLocationAssignment">The instance of the <see cref="AppLocationAssignmentEntity"/> class to delete from the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppLocationAssignmentEntity"/> is deleted correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> DeleteAppLocationAssignmentAsync(AppLocationAssignmentEntity appLocationAssignment, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appLocationAssignment, nameof(appLocationAssignment));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_LOCATION_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogWarningMessage($"Deleting row {appLocationAssignment.RowKey} for app location assignment {appLocationAssignment.RowKey}");

                // Only the assignment row is deleted, and the related app and location rows
                // remain.
                await tableClient.DeleteEntityAsync(appLocationAssignment.PartitionKey, appLocationAssignment.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Deletes the specified instance of the <see cref="AppTokenLocationAssignmentEntity"/> class from the underlying Azure Storage table.
        /// </summary>
        /// <param name="appTokenLocationAssignment">The instance of the <see cref="AppTokenLocationAssignmentEntity"/> class to delete from the backing Azure Storage table.</param>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> token to cancel the operation.</param>
        /// <returns><see langword="true"/> if the <see cref="AppTokenLocationAssignmentEntity"/> is deleted correctly, <see langword="false"/> otherwise.</returns>
        public async Task<bool> DeleteAppTokenLocationAssignmentAsync(AppTokenLocationAssignmentEntity appTokenLocationAssignment, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(appTokenLocationAssignment, nameof(appTokenLocationAssignment));

            bool result = false;

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (this.tableServiceClient == null)
                {
                    return result;
                }

                var tableClient = this.tableServiceClient.GetTableClient(AzureStorageService.APP_TOKEN_LOCATION_ASSIGNMENTS_TABLE_NAME);

                this.logger.LogWarningMessage($"Deleting row {appTokenLocationAssignment.RowKey} for VPP token location assignment {appTokenLocationAssignment.RowKey}");

                // The row must be addressed with the same PartitionKey it was saved under, which
                // is the token row key for rows found by token.
                await tableClient.DeleteEntityAsync(appTokenLocationAssignment.PartitionKey, appTokenLocationAssignment.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (RequestFailedException ex)
            {
                this.logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }
    }
}
