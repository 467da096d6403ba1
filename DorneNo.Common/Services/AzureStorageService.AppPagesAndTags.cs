/*
 * Reads app, backup app and app tag rows from Azure Table Storage. Each method first initializes
 * the service from the environment if needed. If no table service client results, it returns an
 * empty result. Otherwise it picks exactly one query from its optional arguments in a fixed order
 * of precedence, and it logs and absorbs RequestFailedException. GetAppsPageAsync returns a single
 * page that the caller steers with a continuation token and page size, while the two list methods
 * drain every page into one list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Azure;
using Azure.Data.Tables;

using Lumagate.Internal.Activation;

using Microsoft.Extensions.Logging;

using DorneNo.Common.Entities;

namespace DorneNo.Common.Services;

/// <summary>
/// Service layer that exposes methods to retrieve app details from an azure storage account.
/// </summary>
public partial class AzureStorageService : IAzureStorageService
{
    /// <inheritdoc />
    public async Task<Page<AppEntity>?> GetAppsPageAsync(
        string? appRowKey = null,
        string? platform = null,
        bool skipUnlicensedApps = true,
        string? displayName = null,
        string? appTokenRowKey = null,
        string? continuationToken = null,
        int maxPageSize = 100,
        CancellationToken cancellationToken = default)
    {
        // Stays null on the missing-client path and when a request fails, so callers must treat
        // null as "no page" rather than expect an empty page.
        Page<AppEntity>? resultPage = null;
        try
        {
            // Initialization is repeated in each method so that any of them can be the first call
            // made on the service.
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return resultPage;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(APPS_TABLE_NAME);

            // Branch order sets precedence: key plus platform, then key alone, then the licensed
            // or unlicensed listings. INVALID_ROWKEY is treated like an absent key, so it falls
            // through to the listing branches. The key is matched as both PartitionKey and RowKey,
            // which makes this a point lookup.
            if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(platform))
            {
                // AsPages resumes from continuationToken, and the break stops after the first
                // page, so one call costs one request of at most maxPageSize entities. The page's
                // own ContinuationToken is what the caller passes back to get the next one.
                await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(filter: app =>
                    app.PartitionKey == appRowKey && app.RowKey == appRowKey && app.Platform == platform,
                    maxPerPage: maxPageSize, null, cancellationToken)
                    .AsPages(continuationToken, maxPageSize)
                    .ConfigureAwait(false))
                {
                    resultPage = page;
                    break;
                }
            }
            else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
            {
                await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(filter: app =>
                    app.PartitionKey == appRowKey && app.RowKey == appRowKey,
                    maxPerPage: maxPageSize, null, cancellationToken)
                    .AsPages(continuationToken, maxPageSize)
                    .ConfigureAwait(false))
                {
                    resultPage = page;
                    break;
                }
            }
            else if (skipUnlicensedApps)
            {
                if (!string.IsNullOrEmpty(displayName))
                {
                    // Turns a prefix into a half-open range by bumping the last character. For
                    // "ab" the end is "ac", so the filter ge 'ab' and lt 'ac' keeps values that
                    // begin with "ab" in ordinal string order.
                    char lastChar = displayName.LastOrDefault();
                    char nextLastChar = (char)(lastChar + 1);
                    string endPattern = displayName.Substring(0, displayName.Length - 1) + nextLastChar;

                    // Matches the prefix in either DisplayNameSearchable or
                    // DisplayNameSearchableFr, and the ne '' test drops rows whose column is
                    // empty. Both bounds are lowercased with the current culture. Single quotes
                    // are doubled, as OData string literals require.
                    string odataFilter =
                        $"LicenseCount gt 0 and ((DisplayNameSearchable ne '' and DisplayNameSearchable ge '{displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}' and DisplayNameSearchable lt '{endPattern.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}') or (DisplayNameSearchableFr ne '' and DisplayNameSearchableFr ge '{displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}' and DisplayNameSearchableFr lt '{endPattern.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}'))";

                    if (!string.IsNullOrEmpty(platform))
                    {
                        // This filter already groups the two name alternatives inside one outer
                        // parenthesis after the license test, so prepending the platform with
                        // "and" keeps the intended meaning.
                        odataFilter = $"Platform eq '{platform.Replace("'", "''")}' and " + odataFilter;
                    }

                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: odataFilter, maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(appTokenRowKey))
                {
                    // The token key is compared with both AppTokenRowKey and VppTokenId, so an app
                    // is found by either kind of token id.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: app =>
                        app.LicenseCount > 0 &&
                        (app.AppTokenRowKey == appTokenRowKey || app.VppTokenId == appTokenRowKey),
                        maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(platform))
                {
                    // Platform is the last narrowing option and is used only when neither display
                    // name nor token key is given.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: app =>
                        app.LicenseCount > 0 &&
                        app.Platform == platform,
                        maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else
                {
                    // No narrowing argument given, so every licensed app is listed, one page at a
                    // time.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                                    filter: app => app.LicenseCount > 0, maxPerPage: maxPageSize, null, cancellationToken)
                                    .AsPages(continuationToken, maxPageSize)
                                    .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
            }
            else
            {
                // Same search cases as the licensed branch, but without the LicenseCount
                // condition.
                if (!string.IsNullOrEmpty(displayName))
                {
                    char lastChar = displayName.LastOrDefault();
                    char nextLastChar = (char)(lastChar + 1);
                    string endPattern = displayName.Substring(0, displayName.Length - 1) + nextLastChar;

                    // Unlike the licensed filter, this string is a bare "(...) or (...)" with no
                    // outer grouping.
                    string odataFilter =
                        $"(DisplayNameSearchable ne '' and DisplayNameSearchable ge '{displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}' and DisplayNameSearchable lt '{endPattern.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}') or (DisplayNameSearchableFr ne '' and DisplayNameSearchableFr ge '{displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}' and DisplayNameSearchableFr lt '{endPattern.ToLower(System.Globalization.CultureInfo.CurrentCulture).Replace("'", "''")}')";

                    if (!string.IsNullOrEmpty(platform))
                    {
                        // The extra parentheses are required. Without them "Platform eq x and (A)
                        // or (B)" would parse as (platform and A) or B and return other platforms'
                        // matches on the Fr column.
                        odataFilter = $"Platform eq '{platform.Replace("'", "''")}' and (" + odataFilter + ")";
                    }

                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: odataFilter, maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(appTokenRowKey))
                {
                    // Token key matched against either column, with no license check.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: app => app.AppTokenRowKey == appTokenRowKey || app.VppTokenId == appTokenRowKey,
                        maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(platform))
                {
                    // Exact platform match over all apps, licensed or not.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(
                        filter: app => app.Platform == platform, maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
                else
                {
                    // The null filter lists the whole table. The string? cast picks the
                    // string-filter overload of QueryAsync, which a bare null could not select
                    // between the string and expression overloads.
                    await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(filter: (string?)null, maxPerPage: maxPageSize, null, cancellationToken)
                        .AsPages(continuationToken, maxPageSize)
                        .ConfigureAwait(false))
                    {
                        resultPage = page;
                        break;
                    }
                }
            }
        }
        catch (RequestFailedException ex)
        {
            // Only RequestFailedException is caught; cancellation and other exceptions still reach
            // the caller. After logging, resultPage keeps whatever it held, normally null.
            logger.LogErrorMessage(ex, ex.Message);
        }

        return resultPage;
    }

    /// <inheritdoc />
    public async Task<List<AppEntity>> GetBackupAppsAsync(
        string? appId = null,
        bool skipUnlicensedApps = true,
        CancellationToken cancellationToken = default)
    {
        // The list is returned as is on every path, so callers get an empty list rather than null
        // when there is no client or no match.
        List<AppEntity> resultList = [];
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return resultList;
            }

            // Reads the backup apps table, which holds the same AppEntity shape as the main apps
            // table.
            TableClient tableClient = tableServiceClient.GetTableClient(BACKUP_APPS_TABLE_NAME);

            // appId is used as both PartitionKey and RowKey, which gives a point lookup.
            // INVALID_ROWKEY falls through to the listing branches.
            if (!string.IsNullOrEmpty(appId) && appId != INVALID_ROWKEY)
            {
                await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(filter: app =>
                    app.PartitionKey == appId && app.RowKey == appId,
                    cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    // AsPages with no token or size drains every page, so the whole result set is
                    // held in memory at once.
                    resultList.AddRange(page.Values);
                }
            }
            else if (skipUnlicensedApps)
            {
                // Only rows with a positive LicenseCount are collected, across all pages.
                await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(filter: app => app.LicenseCount > 0,
                    cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else
            {
                // With no filter, every row of the backup table is loaded.
                await foreach (Page<AppEntity> page in tableClient.QueryAsync<AppEntity>(cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
        }
        catch (RequestFailedException ex)
        {
            // A failure during enumeration leaves the pages already added in resultList, so the
            // caller can receive a partial list with no sign of the error.
            logger.LogErrorMessage(ex, ex.Message);
        }

        return resultList;
    }

    /// <inheritdoc />
    public async Task<List<AppTagEntity>> GetAppTagsAsync(
        string? tagRowKey = null,
        string? tagName = null,
        CancellationToken cancellationToken = default)
    {
        // Empty list on every early-exit path, mirroring the backup-app method.
        List<AppTagEntity> resultList = [];
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            if (tableServiceClient is null)
            {
                return resultList;
            }

            TableClient tableClient = tableServiceClient.GetTableClient(APP_TAGS_TABLE_NAME);

            // Key plus name must both match. Only RowKey is filtered, not PartitionKey, so the
            // query is not a point lookup and can cover several partitions.
            if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(tagName))
            {
                await foreach (Page<AppTagEntity> page in tableClient.QueryAsync<AppTagEntity>(filter: appTag =>
                    appTag.RowKey == tagRowKey && appTag.DisplayName == tagName,
                    cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY)
            {
                // Key alone, again matched on RowKey only.
                await foreach (Page<AppTagEntity> page in tableClient.QueryAsync<AppTagEntity>(filter: appTag =>
                    appTag.RowKey == tagRowKey,
                    cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else if (!string.IsNullOrEmpty(tagName))
            {
                // Name alone, compared for equality with DisplayName, so only exact names match
                // and no prefix search is done.
                await foreach (Page<AppTagEntity> page in tableClient.QueryAsync<AppTagEntity>(filter: appTag =>
                    appTag.DisplayName == tagName,
                    cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
            else
            {
                // No key or name given, so every tag in the table is returned.
                await foreach (Page<AppTagEntity> page in tableClient.QueryAsync<AppTagEntity>(cancellationToken: cancellationToken)
                    .AsPages().ConfigureAwait(false))
                {
                    resultList.AddRange(page.Values);
                }
            }
        }
        catch (RequestFailedException ex)
        {
            // As in the other methods, tags gathered before the failure stay in the returned list.
            logger.LogErrorMessage(ex, ex.Message);
        }

        return resultList;
    }
}
