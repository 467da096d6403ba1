/*
 * Handles the service's queue and app-table work. Two queues carry pending purchase and new
 * deployment requests, and an apps table is searched by key, platform, token or display-name
 * prefix. Each method runs InitializeFromEnvironmentAsync when IsInitialized is false, then uses
 * the shared clients that initialization sets, skipping the work while a needed client is still
 * null. Queue reads return received messages without deleting them, so a caller passes each one
 * back to the matching Remove method once it has been handled. Failures are logged rather than
 * thrown, except exception types other than RequestFailedException in GetAppsAsync.
 */
using Azure;
using Azure.Data.Tables;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System.Globalization;
using System.Text.Json;

namespace DorneNo.Common.Services;
public partial class AzureStorageService : IAzureStorageService
{
    /// <summary>
    /// Receives up to 32 messages from the deployment request queue, which is the most the queue
    /// service returns in one call. Received messages stay on the queue and are only hidden for the
    /// visibility timeout. Each returned QueueMessage keeps the PopReceipt that
    /// RemoveNewDeploymentRequestQueueItemAsync needs. The result is empty when the client is null
    /// or the receive throws.
    /// </summary>
    public async Task<List<QueueMessage>> ProcessNewDeploymentRequestQueueAsync(CancellationToken cancellationToken = default)
    {
        List<QueueMessage> queueItems = new();

        try
        {
            if (!IsInitialized)
            {
                // Initialization happens on first use, so callers need no separate setup call
                // before this method.
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (newDeploymentRequestsQueueClient is not null)
            {
                Response<QueueMessage[]> queueItemResponse =
                    await newDeploymentRequestsQueueClient.ReceiveMessagesAsync(
                        maxMessages: 32
                        , cancellationToken: cancellationToken).ConfigureAwait(false);

                foreach (QueueMessage queueItem in queueItemResponse.Value)
                {
                    try
                    {
                        // If InsertedOn is null, GetValueOrDefault logs the default DateTimeOffset
                        // rather than throwing.
                        logger.LogInformationMessage($"Processing queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}...");
                        queueItems.Add(queueItem);
                    }
                    catch (Exception ex)
                    {
                        // An item that throws while being logged or added is deleted here instead
                        // of being returned, so it will not be received again.
                        logger.LogWarningMessage($"Error deserializing deployment request queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}. Message: \n{queueItem.MessageText}");
                        logger.LogErrorMessage(ex, ex.Message);
                        // If this delete throws, the outer catch ends the loop and the method
                        // returns the items gathered before it.
                        await newDeploymentRequestsQueueClient.DeleteMessageAsync(queueItem.MessageId, queueItem.PopReceipt, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        // Returned messages are still on the queue and reappear after the visibility timeout
        // unless they are removed.
        return queueItems;
    }

    /// <summary>
    /// Sends only the entity's RowKey as the message text, so readers of the pending purchase queue
    /// get a key to look up rather than the entity. A null entity, an empty RowKey or a null queue
    /// client is logged as missing purchase details, and nothing is sent.
    /// </summary>
    public async Task AddNewPurchaseRequestToQueueAsync(
        PurchaseRequestEntity purchaseRequestEntity
        , CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(purchaseRequestEntity?.RowKey)
                && pendingPurchaseRequestsQueueClient is not null)
            {
                // The send response is discarded, and the log line follows the send, so it appears
                // only when the send did not throw.
                _ = await pendingPurchaseRequestsQueueClient.SendMessageAsync(purchaseRequestEntity.RowKey, cancellationToken).ConfigureAwait(false);

                logger.LogInformationMessage("Adding pending purchase to queue: \n" + purchaseRequestEntity.RowKey);
            }
            else
            {
                logger.LogErrorMessage("Purchase details are missing!");
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Works like the entity overload but takes the row key directly. It sends the same message
    /// text, so both overloads feed readers identically.
    /// </summary>
    public async Task AddNewPurchaseRequestToQueueAsync(
        string rowKey
        , CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(rowKey)
                && pendingPurchaseRequestsQueueClient is not null)
            {
                _ = await pendingPurchaseRequestsQueueClient.SendMessageAsync(rowKey, cancellationToken).ConfigureAwait(false);

                logger.LogInformationMessage("Adding pending purchase to queue: \n" + rowKey);
            }
            else
            {
                logger.LogErrorMessage("Purchase details are missing!");
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Pending-purchase counterpart of ProcessNewDeploymentRequestQueueAsync, with the same
    /// 32-message limit and the same hidden-not-deleted behaviour. Items are removed later through
    /// RemoveNewPurchaseRequestQueueItemAsync.
    /// </summary>
    public async Task<List<QueueMessage>> ProcessNewPurchaseRequestQueueAsync(CancellationToken cancellationToken = default)
    {
        List<QueueMessage> queueItems = new();

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (pendingPurchaseRequestsQueueClient is not null)
            {
                Response<QueueMessage[]> queueItemResponse =
                    await pendingPurchaseRequestsQueueClient.ReceiveMessagesAsync(
                        maxMessages: 32
                        , cancellationToken: cancellationToken).ConfigureAwait(false);

                foreach (QueueMessage queueItem in queueItemResponse.Value)
                {
                    try
                    {
                        logger.LogInformationMessage($"Processing queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}...");
                        queueItems.Add(queueItem);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarningMessage($"Error deserializing pending purchase queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}. Message: \n{queueItem.MessageText}");
                        logger.LogErrorMessage(ex, ex.Message);
                        // Deleting an item that failed here keeps it from being received on every
                        // later call.
                        await pendingPurchaseRequestsQueueClient.DeleteMessageAsync(queueItem.MessageId, queueItem.PopReceipt, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        return queueItems;
    }

    /// <summary>
    /// Deletes a message using the MessageId and PopReceipt from an earlier receive. If the
    /// visibility timeout ran out and the message was received again, its pop receipt has changed
    /// and the service rejects this delete. That error is caught and logged, not thrown.
    /// </summary>
    public async Task RemoveNewPurchaseRequestQueueItemAsync(QueueMessage queueItem, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // A null queueItem makes the ?. check null, which takes the else branch instead of
            // throwing.
            if (!string.IsNullOrEmpty(queueItem?.MessageId)
                && pendingPurchaseRequestsQueueClient is not null)
            {
                logger.LogInformationMessage($"Removing purchase request queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}. Message: \n{queueItem.MessageText}");
                await pendingPurchaseRequestsQueueClient.DeleteMessageAsync(queueItem.MessageId, queueItem.PopReceipt, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                logger.LogErrorMessage("Purchase queue item is missing!");
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Deployment-queue counterpart of RemoveNewPurchaseRequestQueueItemAsync. It needs the
    /// PopReceipt from the same receive that produced queueItem.
    /// </summary>
    public async Task RemoveNewDeploymentRequestQueueItemAsync(QueueMessage queueItem, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (!string.IsNullOrEmpty(queueItem?.MessageId)
                && newDeploymentRequestsQueueClient is not null)
            {
                logger.LogInformationMessage($"Removing deployment request queue item {queueItem.MessageId}, added on {queueItem.InsertedOn!.GetValueOrDefault()}. Message: \n{queueItem.MessageText}");
                await newDeploymentRequestsQueueClient.DeleteMessageAsync(queueItem.MessageId, queueItem.PopReceipt, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                logger.LogErrorMessage("Deployment request queue item is missing!");
            }
        }
        catch (Exception ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Picks exactly one query from the arguments that are set, in this order: appRowKey with
    /// platform, then appRowKey alone, then display-name prefix, appTokenRowKey, platform, or
    /// everything. skipUnlicensedApps adds a LicenseCount &gt; 0 condition to those last four.
    /// Later arguments are ignored once an earlier one is used; for example, appTokenRowKey is
    /// ignored when displayName is given. All result pages are gathered into one list.
    /// </summary>
    public async Task<List<AppEntity>> GetAppsAsync(
        string appRowKey = default
        , string platform = default
        , bool skipUnlicensedApps = true
        , string displayName = default
        , string appTokenRowKey = default
        , CancellationToken cancellationToken = default)
    {
        List<AppEntity> resultList = new();

        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            // With no table client after initialization, the method returns an empty list instead
            // of querying.
            if (tableServiceClient is null)
            {
                return resultList;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(APPS_TABLE_NAME);

            // INVALID_ROWKEY is treated like no key. PartitionKey and RowKey are both matched
            // against appRowKey, and that pair is unique in a table, so this branch and the next
            // yield at most one app.
            if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(platform))
            {
                await foreach (Page<AppEntity> page
                    in tableClient
                        .QueryAsync<AppEntity>(app => app.PartitionKey == appRowKey && app.RowKey == appRowKey && app.Platform == platform, cancellationToken: cancellationToken)
                        .AsPages()
                        .ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
            {
                await foreach (Page<AppEntity> page
                    in tableClient
                        .QueryAsync<AppEntity>(app => app.PartitionKey == appRowKey && app.RowKey == appRowKey, cancellationToken: cancellationToken)
                        .AsPages()
                        .ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (skipUnlicensedApps)
            {
                // Builds a range that matches values starting with displayName: greater than or
                // equal to the text, and less than the text with its last character raised by one.
                if (!string.IsNullOrEmpty(displayName))
                {
                    char lastChar = displayName.LastOrDefault();
                    // Example: displayName "car" gives lastChar 'r', nextLastChar 's' and
                    // endPattern "cas". The filter then accepts "car", "cargo" and "cart" but not
                    // "cas".
                    char nextLastChar = (char)(lastChar + 1);
                    string endPattern = $"{displayName[0..^1]}{nextLastChar}";

                    // CreateQueryFilter turns each interpolated value into a quoted, escaped OData
                    // literal. Both values are lowercased with the current culture before
                    // comparison. An app matches if either searchable column,
                    // DisplayNameSearchable or DisplayNameSearchableFr, is non-empty and falls in
                    // the range.
                    string odataFilter = TableClient.CreateQueryFilter($"LicenseCount gt 0 and ((DisplayNameSearchable ne '' and DisplayNameSearchable ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchable lt {endPattern.ToLower(CultureInfo.CurrentCulture)}) or (DisplayNameSearchableFr ne '' and DisplayNameSearchableFr ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchableFr lt {endPattern.ToLower(CultureInfo.CurrentCulture)}))");

                    if (!string.IsNullOrEmpty(platform))
                    {
                        // The license filter's top level is an "and", so prefixing the platform
                        // condition with "and" needs no extra parentheses.
                        odataFilter = $"{TableClient.CreateQueryFilter($"Platform eq {platform}")} and {odataFilter}";
                    }

                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(odataFilter, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appTokenRowKey))
                {
                    // A token key matches apps whose AppTokenRowKey or VppTokenId equals it, so
                    // either column can link an app to the token.
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(app => app.LicenseCount > 0 && (app.AppTokenRowKey == appTokenRowKey || app.VppTokenId == appTokenRowKey), cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(platform))
                {
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(app => app.LicenseCount > 0 && app.Platform == platform, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // No argument narrows this query beyond licensing, so it scans the table for
                    // every licensed app.
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(app => app.LicenseCount > 0, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            else
            {
                // Same branches as above, without the LicenseCount condition, so unlicensed apps
                // are included.
                if (!string.IsNullOrEmpty(displayName))
                {
                    char lastChar = displayName.LastOrDefault();
                    char nextLastChar = (char)(lastChar + 1);
                    string endPattern = $"{displayName[0..^1]}{nextLastChar}";

                    string odataFilter = TableClient.CreateQueryFilter($"(DisplayNameSearchable ne '' and DisplayNameSearchable ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchable lt {endPattern.ToLower(CultureInfo.CurrentCulture)}) or (DisplayNameSearchableFr ne '' and DisplayNameSearchableFr ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchableFr lt {endPattern.ToLower(CultureInfo.CurrentCulture)})");

                    if (!string.IsNullOrEmpty(platform))
                    {
                        // This filter has "or" at its top level, and OData "and" binds tighter
                        // than "or". Without these parentheses the platform condition would limit
                        // only the first name column.
                        odataFilter = $"{TableClient.CreateQueryFilter($"Platform eq {platform}")} and ({odataFilter})";
                    }

                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(odataFilter, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appTokenRowKey))
                {
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(app => app.AppTokenRowKey == appTokenRowKey || app.VppTokenId == appTokenRowKey, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(platform))
                {
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(app => app.Platform == platform, cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // An unfiltered query reads every row of the apps table into memory.
                    await foreach (Page<AppEntity> page
                        in tableClient
                            .QueryAsync<AppEntity>(cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }

        // Without a filtered match the list is empty; the empty case is not reported as an error.
        return resultList;
    }
}
