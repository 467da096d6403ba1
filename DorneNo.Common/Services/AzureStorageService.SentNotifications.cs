/*
 * Reads, writes and deletes table-storage rows for sent notifications and alerts. It also maps a
 * sent notification back to the entity it refers to. Every method first initializes the shared
 * table service client from the environment if needed. If the client is still null, the method
 * returns a default result: false, null or an empty list. Failed storage requests
 * (RequestFailedException) are logged and reported through those same defaults rather than thrown.
 * A sent notification points to its source through SourceEntityType, SourcePartitionKey and
 * SourceRowKey.
 */
namespace DorneNo.Common.Services;

using Azure;
using Azure.Data.Tables;
using Lumagate.Data.TableStorage;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

public partial class AzureStorageService : IAzureStorageService
{
    /// <summary>
    /// Returns true only when the delete request finished without a RequestFailedException. False
    /// means either no client was available or a failure was logged. A null alert throws before any
    /// storage work.
    /// </summary>
    public async Task<bool> DeleteAlertAsync(AlertEntity alert, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(alert, nameof(alert));

        var returnValue = false;

        try
        {
            // Lazy initialization must come before the client check below, because the client may
            // only be set by this call.
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                // Initialization left no client, so nothing is deleted and the result stays false.
                return returnValue;
            }

            var tableStoreAlerts = tableServiceClient.GetTableClient(ALERTS_TABLE_NAME);

            // Logged at warning level before the request, so the entry is written even if the
            // delete then fails.
            logger.LogWarningMessage($"Deleting row {alert.RowKey} for notification for source {alert.Title}");

            // The row is addressed only by the alert's partition and row key. No ETag is passed,
            // so the SDK's default match condition applies.
            await tableStoreAlerts.DeleteEntityAsync(alert.PartitionKey,
                                                     alert.RowKey,
                                                     cancellationToken: cancellationToken)
                                                     .ConfigureAwait(false);

            returnValue = true;
        }
        catch (RequestFailedException ex)
        {
            // The exception is swallowed after logging, and returnValue is still false because the
            // assignment below was skipped.
            logger.LogErrorMessage(ex, ex.Message);
        }

        return returnValue;
    }

    /// <summary>
    /// Resolves the entity a notification was sent about. The type name in SourceEntityType selects
    /// both the table and the entity type to read. For example, "PurchaseRequestEntity" reads
    /// PURCHASE_REQUESTS_TABLE_NAME as a PurchaseRequestEntity. A null notification, an empty type
    /// name, or a name matching none of the five branches all yield null.
    /// </summary>
    public async Task<BaseTableEntity?> GetNotificationSourceEntityAsync(SentNotificationEntity notificationEntity, CancellationToken cancellationToken = default)
    {
        // The null-conditional covers a null notificationEntity, so no argument exception is
        // thrown here, unlike the other methods.
        if (string.IsNullOrEmpty(notificationEntity?.SourceEntityType))
        {
            return null;
        }

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return null;
            }

            // The comparison is ordinal and case-sensitive against nameof, so the stored type name
            // must match the class name exactly.
            if (notificationEntity.SourceEntityType == nameof(DeployRequestEntity))
            {
                var tableStore = tableServiceClient.GetTableClient(DEPLOYMENT_REQUESTS_TABLE_NAME);

                // GetEntityAsync throws RequestFailedException when the row does not exist. A
                // missing source therefore ends in the catch below, which logs the error and
                // returns null.
                var source = await tableStore.GetEntityAsync<DeployRequestEntity>(notificationEntity.SourcePartitionKey,
                                                                                  notificationEntity.SourceRowKey,
                                                                                  cancellationToken: cancellationToken)
                                                                                   .ConfigureAwait(false);

                return source.Value;
            }
            else if (notificationEntity.SourceEntityType == nameof(DeployRequestAppStatusEntity))
            {
                var tableStore = tableServiceClient.GetTableClient(DEPLOYMENT_REQUEST_APP_STATUSES_TABLE_NAME);

                var source = await tableStore.GetEntityAsync<DeployRequestAppStatusEntity>(notificationEntity.SourcePartitionKey,
                                                                                           notificationEntity.SourceRowKey,
                                                                                           cancellationToken: cancellationToken)
                                                                                           .ConfigureAwait(false);

                return source.Value;
            }
            else if (notificationEntity.SourceEntityType == nameof(PurchaseRequestEntity))
            {
                var tableStore = tableServiceClient.GetTableClient(PURCHASE_REQUESTS_TABLE_NAME);

                var source = await tableStore.GetEntityAsync<PurchaseRequestEntity>(notificationEntity.SourcePartitionKey,
                                                                                    notificationEntity.SourceRowKey,
                                                                                    cancellationToken: cancellationToken)
                                                                                    .ConfigureAwait(false);

                return source.Value;
            }
            else if (notificationEntity.SourceEntityType == nameof(PurchaseRequestAppStatusEntity))
            {
                var tableStore = tableServiceClient.GetTableClient(PURCHASE_REQUEST_APP_STATUSES_TABLE_NAME);

                var source = await tableStore.GetEntityAsync<PurchaseRequestAppStatusEntity>(notificationEntity.SourcePartitionKey,
                                                                                             notificationEntity.SourceRowKey,
                                                                                             cancellationToken: cancellationToken)
                                                                                             .ConfigureAwait(false);

                return source.Value;
            }
            else if (notificationEntity.SourceEntityType == nameof(AlertEntity))
            {
                var tableStore = tableServiceClient.GetTableClient(ALERTS_TABLE_NAME);

                var source = await tableStore.GetEntityAsync<AlertEntity>(notificationEntity.SourcePartitionKey,
                                                                          notificationEntity.SourceRowKey,
                                                                          cancellationToken: cancellationToken)
                                                                          .ConfigureAwait(false);

                return source.Value;
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        // Reached for unrecognized type names and for logged request failures alike, so callers
        // cannot tell the two apart.
        return null;
    }

    /// <summary>
    /// Picks one of three queries, in priority order: a specific notification by key, all
    /// notifications for one source row, or the whole table. It always returns a list, never null,
    /// which is empty when no client is available.
    /// </summary>
    public async Task<List<SentNotificationEntity>> GetSentNotificationsAsync(string? sentNotificationRowKey = null, string? sourceRowKey = null, CancellationToken cancellationToken = default)
    {
        var resultList = new List<SentNotificationEntity>();

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return resultList;
            }

            var tableStoreSentNotifications = tableServiceClient.GetTableClient(SENT_NOTIFICATIONS_TABLE_NAME);

            // INVALID_ROWKEY is treated like an empty key and falls through to the source-key or
            // full-table query.
            if (!string.IsNullOrEmpty(sentNotificationRowKey) && sentNotificationRowKey != INVALID_ROWKEY)
            {
                // The same value is matched against both PartitionKey and RowKey, so this finds
                // only rows stored with equal partition and row keys.
                await foreach (var page in tableStoreSentNotifications.QueryAsync<SentNotificationEntity>(
                                                                                sentNotification => sentNotification.PartitionKey == sentNotificationRowKey &&
                                                                                                    sentNotification.RowKey == sentNotificationRowKey,
                                                                                cancellationToken: cancellationToken)
                                                                                .AsPages()
                                                                                .ConfigureAwait(false))
                {
                    // Pages are appended as they arrive. If a later page fails, the rows already
                    // added are still returned after the error is logged.
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(sourceRowKey))
            {
                // The key is lower-cased with the current culture before matching. For example,
                // "ABC" becomes "abc", so only rows whose stored SourceRowKey is lower-case can
                // match.
                sourceRowKey = sourceRowKey.ToLower(CultureInfo.CurrentCulture);

                // This filters on a non-key property, so the service has to examine the table's
                // rows rather than doing a point lookup.
                await foreach (var page in tableStoreSentNotifications.QueryAsync<SentNotificationEntity>(sentNotification => sentNotification.SourceRowKey == sourceRowKey,
                                                                                                          cancellationToken: cancellationToken)
                                                                                                          .AsPages()
                                                                                                          .ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else
            {
                // Neither key was usable, so every sent notification in the table is loaded into
                // memory.
                await foreach (var page in tableStoreSentNotifications.QueryAsync<SentNotificationEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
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
    /// Writes the notification with UpsertEntityAsync, which inserts a new row or updates the
    /// existing row with the same keys. The SDK's default update mode merges properties into that
    /// row. Returns true only if the request succeeded.
    /// </summary>
    public async Task<bool> SaveSentNotificationAsync(SentNotificationEntity sentNotification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sentNotification, nameof(sentNotification));

        var returnValue = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return returnValue;
            }

            var tableStoreSentNotifications = tableServiceClient.GetTableClient(SENT_NOTIFICATIONS_TABLE_NAME);

            // The log names the source row and type alongside the notification row, so a write can
            // be traced back to what it was about.
            logger.LogInformationMessage($"Updating row {sentNotification.RowKey} with notification for source {sentNotification.SourceRowKey} ({sentNotification.SourceEntityType})");

            // An upsert means that saving the same notification twice does not fail on the second
            // call.
            await tableStoreSentNotifications.UpsertEntityAsync(sentNotification, cancellationToken: cancellationToken).ConfigureAwait(false);

            returnValue = true;
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return returnValue;
    }

    /// <summary>
    /// Deletes a sent notification by its own partition and row key and returns true when the
    /// request succeeded. The source entity it refers to is not touched.
    /// </summary>
    public async Task<bool> DeleteSentNotificationAsync(SentNotificationEntity sentNotification, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sentNotification, nameof(sentNotification));

        var returnValue = false;

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return returnValue;
            }

            var tableStoreSentNotifications = tableServiceClient.GetTableClient(SENT_NOTIFICATIONS_TABLE_NAME);

            // Logged at warning level before the delete, including source details that are lost
            // once the row is gone.
            logger.LogWarningMessage($"Deleting row {sentNotification.RowKey} for notification for source {sentNotification.SourceRowKey} ({sentNotification.SourceEntityType})");

            await tableStoreSentNotifications.DeleteEntityAsync(sentNotification.PartitionKey,
                                                                sentNotification.RowKey,
                                                                cancellationToken: cancellationToken)
                                                                .ConfigureAwait(false);

            returnValue = true;
        }
        catch (RequestFailedException ex)
        {
            // As in the other methods, a failed request becomes a false result rather than an
            // exception.
            logger.LogErrorMessage(ex, ex.Message);
        }

        return returnValue;
    }
}
