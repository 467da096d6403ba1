using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;

namespace DorneNo.Common.Services
{
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        /// Retrieves all purchase requete app statuses from storage table. Query can be filtered to specific requestRowKey and/or appRowKey
        /// </summary>
        /// <param name="requestRowKey">Specific purchase requestRowKey on what to filter the statuses, or null to retrieves all requests</param>
        /// <param name="appRowKey">Specific purchase appRowKey on what to filter the statuses, or null to retrieves all requests</param>
        /// <returns>List of all retrieved request app statuses</returns>
        public async Task<List<PurchaseRequestAppStatusEntity>> GetPurchaseRequestAppStatusesAsync(string? requestRowKey = null, string? appRowKey = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<PurchaseRequestAppStatusEntity>();

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    // Initialization is lazy. If it leaves no table client, the null check below
                    // returns an empty result instead of throwing.
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return empty list
                if (tableServiceClient == null) return resultList;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_APP_STATUSES_TABLE_NAME);

                // Both keys must be present and not INVALID_ROWKEY to use the narrowest query. A
                // key equal to INVALID_ROWKEY is treated like a missing one, so the lookup falls
                // through to a broader branch, and possibly to the full table.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request app statuses matching request row key and app row key
                    await foreach (var requestAppStatusPage in tableClient.QueryAsync<PurchaseRequestAppStatusEntity>(request => request.PartitionKey == requestRowKey && request.RequestRowKey == requestRowKey && request.AppRowKey == appRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestAppStatusPage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request app statuses matching partition and request row keys
                    await foreach (var requestAppStatusPage in tableClient.QueryAsync<PurchaseRequestAppStatusEntity>(request => request.PartitionKey == requestRowKey && request.RequestRowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestAppStatusPage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request app statuses for app row key
                    await foreach (var requestAppStatusPage in tableClient.QueryAsync<PurchaseRequestAppStatusEntity>(request => request.AppRowKey == appRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestAppStatusPage.Values);
                    }
                }
                else
                {
                    // fetch all purchase request app statuses
                    await foreach (var requestAppStatusPage in tableClient.QueryAsync<PurchaseRequestAppStatusEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestAppStatusPage.Values);
                    }
                }
            }
            catch (RequestFailedException rfe)
            {
                // Storage failures are logged and swallowed. Callers get whatever was gathered
                // before the failure, which may be a partial list. Other exception types still
                // propagate.
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return resultList;
        }

        /// <summary>
        /// Retrieves all purchase requete app statuses from storage table. Query can be filtered to specific requestRowKey and/or deviceRowKey
        /// </summary>
        /// <param name="requestRowKey">Specific purchase requestRowKey on what to filter the statuses, or null to retrieves all requests</param>
        /// <param name="deviceRowKey">Specific device row key on what to filter the statuses, or null to retrieves all requests</param>
        /// <returns>List of all retrieved request device statuses</returns>
        public async Task<List<PurchaseRequestDeviceStatusEntity>> GetPurchaseRequestDeviceStatusesAsync(string? requestRowKey = null, string? deviceRowKey = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<PurchaseRequestDeviceStatusEntity>();

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return empty list
                if (tableServiceClient == null) return resultList;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_DEVICE_STATUSES_TABLE_NAME);

                // The device status table is partitioned by device row key, unlike the app status
                // table, which is partitioned by request. When both keys are given, the device key
                // picks the partition and the request key narrows it.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request device statuses matching partition key, request row key and device row key
                    await foreach (var requestDeviceStatusPage in tableClient.QueryAsync<PurchaseRequestDeviceStatusEntity>(request => request.PartitionKey == deviceRowKey && request.RequestRowKey == requestRowKey && request.DeviceRowKey == deviceRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestDeviceStatusPage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request device statuses matching partition key and device row key
                    await foreach (var requestDeviceStatusPage in tableClient.QueryAsync<PurchaseRequestDeviceStatusEntity>(request => request.PartitionKey == deviceRowKey && request.DeviceRowKey == deviceRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestDeviceStatusPage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request device statuses matching selected request row key
                    await foreach (var requestDeviceStatusPage in tableClient.QueryAsync<PurchaseRequestDeviceStatusEntity>(request => request.RequestRowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestDeviceStatusPage.Values);
                    }
                }
                else
                {
                    // fetch all purchase request device statuses
                    await foreach (var requestDeviceStatusPage in tableClient.QueryAsync<PurchaseRequestDeviceStatusEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(requestDeviceStatusPage.Values);
                    }
                }
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return resultList;
        }

        /// <summary>
        /// Retrieves all purchase requested apps from storage table. Query can be filtered to specific purchaseRequestAppRowKey
        /// </summary>
        /// <param name="purchaseRequestAppRowKey">Specific purchase request row key on what to filter the apps, or null to retrieves all apps across all requests</param>
        /// <param name="displayName">Display name on which to filter a search</param>
        /// <returns>List of all retrieved purchased requests</returns>
        public async Task<List<RequestedAppEntity>> GetPurchaseRequestAppsAsync(string? purchaseRequestAppRowKey = null, string? displayName = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<RequestedAppEntity>();

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return empty list
                if (tableServiceClient == null) return resultList;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_APPS_TABLE_NAME);

                // Requested apps are stored with PartitionKey equal to RowKey, so the row key
                // alone locates the entity. A valid row key takes precedence over displayName,
                // which is then ignored.
                if (!string.IsNullOrEmpty(purchaseRequestAppRowKey) && purchaseRequestAppRowKey != INVALID_ROWKEY)
                {
                    // fetch purchase request app matching row key
                    await foreach (var purchaseRequestPage in tableClient.QueryAsync<RequestedAppEntity>(app => app.PartitionKey == purchaseRequestAppRowKey && app.RowKey == purchaseRequestAppRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(purchaseRequestPage.Values);
                    }
                }
                else
                {
                    // There is no bearing on why we would or would not also build a search by request name, as this would pivot queries. Search by display name takes precedence
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        // Prefix search works as a range query: match values that are at least the
                        // lowercased name and below the name with its last character bumped by
                        // one. For "abc" the range is "abc" up to but not including "abd", so
                        // "abc" and "abcde" match and "abd" does not.
                        var lastChar = displayName.LastOrDefault();
                        // Adding one to the last character gives the exclusive upper bound of the
                        // range, so "c" becomes "d".
                        char nextLastChar = (char)(lastChar + 1); // This sets the last char to the next char in line (i.e. c to d). In our case, the next char will become our upper bound 
                        // The upper bound keeps every character but the last, then appends the
                        // bumped one: "abc" gives "abd", and a single "x" gives "y".
                        var endPattern = displayName.Substring(0, (displayName.Length - 1)) + nextLastChar.ToString();
                        // Using lower because table storage doesn't support a "Contains"
                        var odataFilter = TableClient.CreateQueryFilter($"(DisplayNameSearchable ne '' and DisplayNameSearchable ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchable lt {endPattern.ToLower(CultureInfo.CurrentCulture)}) or (DisplayNameSearchableFr ne '' and DisplayNameSearchableFr ge {displayName.ToLower(CultureInfo.CurrentCulture)} and DisplayNameSearchableFr lt {endPattern.ToLower(CultureInfo.CurrentCulture)})");

                        // The filter checks both DisplayNameSearchable and
                        // DisplayNameSearchableFr, so a hit on either column returns the app. The
                        // "ne ''" guards keep rows with an empty column out of the range. Both
                        // bounds are lowercased with the current culture, so stored searchable
                        // values must be lowercase for matches to line up. CreateQueryFilter
                        // quotes and escapes the interpolated values.
                        await foreach (var purchaseRequestPage in tableClient.QueryAsync<RequestedAppEntity>(odataFilter, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            resultList.AddRange(purchaseRequestPage.Values);
                        }
                    }
                    else
                    {
                        // fetch all purchase requested apps
                        await foreach (var requestedAppsPage in tableClient.QueryAsync<RequestedAppEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                        {
                            resultList.AddRange(requestedAppsPage.Values);
                        }
                    }
                }
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return resultList;
        }

        /// <summary>
        /// Saves purchase request to storage table
        /// </summary>
        /// <param name="request">Purchase request to save</param>
        /// <returns>True if successful, otherwise false</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<bool> SavePurchaseRequestAsync(PurchaseRequestEntity request, CancellationToken cancellationToken = default)
        {
            // A null entity throws before any storage work. Storage failures below return false
            // instead.
            ArgumentNullException.ThrowIfNull(request);

            var result = false;

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return false
                if (tableServiceClient == null) return result;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUESTS_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {request.RowKey} with purchase request submitted by {request.RequestorId}");

                // Merge upsert inserts a new row or updates an existing one. It only overwrites
                // the properties present on the entity and leaves other stored columns unchanged.
                await tableClient.UpsertEntityAsync(request, TableUpdateMode.Merge, cancellationToken).ConfigureAwait(false);

                // Reached only when the upsert did not throw, so true means storage accepted the
                // write.
                result = true;
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            // False covers both an uninitialized service and a logged storage failure; callers
            // cannot tell the two apart.
            return result;
        }

        /// <summary>
        /// Saves requested app to storage table
        /// </summary>
        /// <param name="requestedApp">Requested app to save</param>
        /// <returns>True if successful, otherwise false</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<bool> SavePurchaseRequestAppAsync(RequestedAppEntity requestedApp, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(requestedApp);

            var result = false;

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return false
                if (tableServiceClient == null) return result;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_APPS_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {requestedApp.RowKey} with purchase request app {requestedApp.DisplayName}");

                await tableClient.UpsertEntityAsync(requestedApp, TableUpdateMode.Merge, cancellationToken).ConfigureAwait(false);

                result = true;
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves purchase request app status to storage table
        /// </summary>
        /// <param name="requestAppStatus">Request app status to save</param>
        /// <returns>True if successful, otherwise false</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<bool> SavePurchaseRequestAppStatusAsync(PurchaseRequestAppStatusEntity requestAppStatus, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(requestAppStatus);

            var result = false;

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return false
                if (tableServiceClient == null) return result;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_APP_STATUSES_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {requestAppStatus.RowKey} for purchase request {requestAppStatus.RequestRowKey} and app {requestAppStatus.AppRowKey}");

                await tableClient.UpsertEntityAsync(requestAppStatus, TableUpdateMode.Merge, cancellationToken).ConfigureAwait(false);

                result = true;
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return result;
        }

        /// <summary>
        /// Saves purchase request device status to storage table
        /// </summary>
        /// <param name="requestDeviceStatus">Request device status to save</param>
        /// <returns>True if successful, otherwise false</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public async Task<bool> SavePurchaseRequestDeviceStatusAsync(PurchaseRequestDeviceStatusEntity requestDeviceStatus, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(requestDeviceStatus);

            var result = false;

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return false
                if (tableServiceClient == null) return result;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(PURCHASE_REQUEST_DEVICE_STATUSES_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {requestDeviceStatus.RowKey} for purchase request {requestDeviceStatus.RequestRowKey} and device {requestDeviceStatus.DeviceRowKey}");

                await tableClient.UpsertEntityAsync(requestDeviceStatus, TableUpdateMode.Merge, cancellationToken).ConfigureAwait(false);

                result = true;
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return result;
        }

        /// <summary>
        /// Retrieves all scope tags from storage table. Query can be filtered to specific scopeTagRowKey or scopeTagName
        /// </summary>
        /// <param name="scopeTagRowKey">Specific scope tag row key on what to filter the scope tags, or null to retrieves all scope tags</param>
        /// <param name="tagName">Scope tag name on which to filter a search</param>
        /// <returns>List of all retrieved scope tags</returns>
        public async Task<List<ScopeTagEntity>> GetScopeTagsAsync(string? scopeTagRowKey = null, string? tagName = null, CancellationToken cancellationToken = default)
        {
            var resultList = new List<ScopeTagEntity>();

            try
            {
                // Ensure we are initialized
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If we haven't been initialized, just return empty list
                if (tableServiceClient == null) return resultList;

                // Reference to our table
                var tableClient = tableServiceClient.GetTableClient(SCOPE_TAGS_TABLE_NAME);

                // Scope tags also use PartitionKey equal to RowKey. A valid row key wins over
                // tagName.
                if (!string.IsNullOrEmpty(scopeTagRowKey) && scopeTagRowKey != INVALID_ROWKEY)
                {
                    // fetch scope tags matching row key. We could use GetEntity, but with a AsPages approach it will be easier to support additional filtering
                    await foreach (var scopeTagPage in tableClient.QueryAsync<ScopeTagEntity>(scopeTag => scopeTag.PartitionKey == scopeTagRowKey && scopeTag.RowKey == scopeTagRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(scopeTagPage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(tagName))
                {
                    // fetch scope tags matching name
                    tagName = tagName.ToLower(CultureInfo.CurrentCulture);
                    // Scope tag keys are looked up by the lowercased tag name, so this is an
                    // exact-name match, not a prefix search. Tags must have been stored under
                    // lowercase keys for this to find them.
                    await foreach (var scopeTagPage in tableClient.QueryAsync<ScopeTagEntity>(scopeTag => scopeTag.PartitionKey == tagName && scopeTag.RowKey == tagName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(scopeTagPage.Values);
                    }
                }
                else
                {
                    // fetch all scope tags
                    await foreach (var scopeTagPage in tableClient.QueryAsync<ScopeTagEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(scopeTagPage.Values);
                    }
                }
            }
            catch (RequestFailedException rfe)
            {
                logger.LogErrorMessage(rfe, rfe.Message);
            }

            return resultList;
        }
    }
}
