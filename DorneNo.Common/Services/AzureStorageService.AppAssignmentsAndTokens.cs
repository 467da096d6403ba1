/*
 * Reads app-to-tag assignments, app-to-location assignments and app tokens from Azure Table
 * Storage as partial members of the storage service. Each method initializes the service from the
 * environment when it is not yet initialized, returns an empty list if there is still no table
 * service client, picks one query filter from its arguments in a fixed priority order, and gathers
 * every result page into one list. Any argument equal to INVALID_ROWKEY is treated like null or
 * empty. A RequestFailedException is logged rather than thrown, so callers receive whatever pages
 * were gathered before the failure.
 */
using Azure;
using Azure.Data.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorneNo.Common.Entities;

namespace DorneNo.Common.Services
{
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        /// Branch priority: app and assignment keys together give a lookup by partition and row
        /// key; the app key alone scans that app's partition; the assignment key alone derives the
        /// partition from itself; the tag key alone filters across all partitions; with none, the
        /// whole table is returned. A tag key is ignored whenever a valid app or assignment key is
        /// also passed.
        /// </summary>
        public async Task<List<AppTagAssignmentEntity>> GetAppTagAssignmentsAsync(string assignmentRowKey = null,
            string tagRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<AppTagAssignmentEntity>();
            try
            {
                // This check runs on every call. The client can still be null after
                // initialization, which is why the next step guards against it.
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // An empty list here looks the same to the caller as a query with no matches.
                if (tableServiceClient == null) return resultList;

                var appTagAssignmentsTable = tableServiceClient.GetTableClient(APP_TAG_ASSIGNMENTS_TABLE_NAME);

                if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
                {
                    await foreach (Page<AppTagAssignmentEntity> page in appTagAssignmentsTable.QueryAsync<AppTagAssignmentEntity>(
                        appTagAssignment => appTagAssignment.PartitionKey == appRowKey && appTagAssignment.RowKey == assignmentRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        // AsPages walks the service's result pages, and each page's values are
                        // appended, so the list holds every match regardless of page size.
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // Besides the partition, rows must have AppRowKey equal to the app key. A row
                    // in that partition whose AppRowKey differs is left out.
                    await foreach (Page<AppTagAssignmentEntity> page in appTagAssignmentsTable.QueryAsync<AppTagAssignmentEntity>(
                        appTagAssignment => appTagAssignment.PartitionKey == appRowKey && appTagAssignment.AppRowKey == appRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
                {
                    // The partition key is recovered from the assignment key itself. With an
                    // underscore, the trimmed text before the first one is used, so "app1_tag9"
                    // gives "app1". Without one, the first Length / 2 characters are used, so
                    // "abcdef" gives "abc" and a 7-character key gives its first 3.
                    string partitionKey = string.Empty;
                    if (assignmentRowKey.Contains('_', StringComparison.OrdinalIgnoreCase))
                    {
                        partitionKey = assignmentRowKey.Split("_").First().Trim();
                    }
                    else
                    {
                        partitionKey = assignmentRowKey.Substring(0, assignmentRowKey.Length / 2);
                    }

                    await foreach (Page<AppTagAssignmentEntity> page in appTagAssignmentsTable.QueryAsync<AppTagAssignmentEntity>(
                        appTagAssignment => appTagAssignment.PartitionKey == partitionKey && appTagAssignment.RowKey == assignmentRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY)
                {
                    // This filter names no partition key, so the query runs across every partition
                    // of the table.
                    await foreach (Page<AppTagAssignmentEntity> page in appTagAssignmentsTable.QueryAsync<AppTagAssignmentEntity>(
                        appTagAssignment => appTagAssignment.TagRowKey == tagRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    //Get all app tag assignments
                    await foreach (Page<AppTagAssignmentEntity> page in appTagAssignmentsTable.QueryAsync<AppTagAssignmentEntity>(
                        (string)null, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // Only storage request failures are caught. Cancellation and other exceptions
                // still propagate to the caller.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }

        /// <summary>
        /// Follows the same branch order and key handling as the tag-assignment query, but against
        /// the location-assignments table, with LocationRowKey in place of TagRowKey.
        /// </summary>
        public async Task<List<AppLocationAssignmentEntity>> GetAppLocationAssignmentsAsync(string assignmentRowKey = null,
            string locationRowKey = null, string appRowKey = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<AppLocationAssignmentEntity>();
            try
            {
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient == null) return resultList;

                var appLocationAssignmentsTable = tableServiceClient.GetTableClient(APP_LOCATION_ASSIGNMENTS_TABLE_NAME);

                // When both keys are valid, the app key serves as the partition key and the
                // assignment key as the row key.
                if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
                {
                    await foreach (Page<AppLocationAssignmentEntity> page in appLocationAssignmentsTable.QueryAsync<AppLocationAssignmentEntity>(
                        appLocationAssignment => appLocationAssignment.PartitionKey == appRowKey && appLocationAssignment.RowKey == assignmentRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // The app key must match both the partition key and the row's AppRowKey
                    // property.
                    await foreach (Page<AppLocationAssignmentEntity> page in appLocationAssignmentsTable.QueryAsync<AppLocationAssignmentEntity>(
                        appLocationAssignment => appLocationAssignment.PartitionKey == appRowKey && appLocationAssignment.AppRowKey == appRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
                {
                    // The partition is derived as in the tag-assignment query: the text before the
                    // first underscore, or else the first half of the key (integer division).
                    string partitionKey = string.Empty;
                    if (assignmentRowKey.Contains('_', StringComparison.OrdinalIgnoreCase))
                    {
                        partitionKey = assignmentRowKey.Split("_").First().Trim();
                    }
                    else
                    {
                        partitionKey = assignmentRowKey.Substring(0, assignmentRowKey.Length / 2);
                    }

                    await foreach (Page<AppLocationAssignmentEntity> page in appLocationAssignmentsTable.QueryAsync<AppLocationAssignmentEntity>(
                        appLocationAssignment => appLocationAssignment.PartitionKey == partitionKey && appLocationAssignment.RowKey == assignmentRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(locationRowKey) && locationRowKey != INVALID_ROWKEY)
                {
                    // A filter on LocationRowKey alone has no partition constraint and so crosses
                    // all partitions.
                    await foreach (Page<AppLocationAssignmentEntity> page in appLocationAssignmentsTable.QueryAsync<AppLocationAssignmentEntity>(
                        appLocationAssignment => appLocationAssignment.LocationRowKey == locationRowKey,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    //Get all app location assignments
                    await foreach (Page<AppLocationAssignmentEntity> page in appLocationAssignmentsTable.QueryAsync<AppLocationAssignmentEntity>(
                        (string)null, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // Failures are logged and swallowed; results gathered before the error are still
                // returned below.
                logger.LogErrorMessage(ex, ex.Message);
            }

            // The list is empty when there is no client, no match, or a failure before the first
            // page.
            return resultList;
        }

        /// <summary>
        /// A valid token id is used as both partition key and row key, so a lookup matches at most
        /// one entity. With no id, every token in the table is returned.
        /// </summary>
        public async Task<List<AppTokenEntity>> GetAppTokensAsync(string tokenId = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<AppTokenEntity>();
            try
            {
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient == null) return resultList;

                var appTokensTable = tableServiceClient.GetTableClient(APP_TOKENS_TABLE_NAME);

                if (!string.IsNullOrEmpty(tokenId) && tokenId != INVALID_ROWKEY)
                {
                    // Even a single-entity lookup goes through the paged query, so it yields a
                    // list of zero or one tokens rather than throwing when nothing matches.
                    await foreach (Page<AppTokenEntity> page in appTokensTable.QueryAsync<AppTokenEntity>(
                        vppToken => vppToken.PartitionKey == tokenId && vppToken.RowKey == tokenId,
                        cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    //Get all app tokens
                    await foreach (Page<AppTokenEntity> page in appTokensTable.QueryAsync<AppTokenEntity>(
                        (string)null, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // As with the assignment queries, only request failures are caught and logged
                // here.
                logger.LogErrorMessage(ex, ex.Message);
            }

            // The caller cannot tell an empty result from a missing client or a logged failure.
            return resultList;
        }
    }
}
