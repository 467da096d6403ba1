/*
 * Looks up device rows in the devices table of Azure Table Storage and returns them as one list,
 * setting up the storage connection first if it is not ready yet. The criteria are checked in a
 * fixed order, and only the first one that is present decides which single query runs. For the
 * platform-specific criteria, one query runs per platform value. Every query is read page by page
 * and appended to the same list. A storage request failure is logged and ends the search, and the
 * method then returns whatever rows were already collected.
 */
using Azure;
using Azure.Data.Tables;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System.Globalization;

namespace DorneNo.Common.Services
{
    public partial class AzureStorageService : IAzureStorageService
    {
        #region public methods

        /// <summary>
        /// Builds the result by walking a nested if/else ladder, so at most one criterion is used
        /// per call. The order is: managedDeviceId, deviceRowKey, locationRowKey and serialNumber,
        /// each paired with platforms; then displayName, with or without platforms; then
        /// serialNumber, deviceRowKey, locationRowKey and managedDeviceId on their own; then
        /// platforms alone; and last, the raw odataFilter. odataFilter only affects the displayName
        /// branch and the final fallback. The properties argument is passed to every query as the
        /// select list.
        /// </summary>
        public async Task<List<DeviceEntity>> GetDevicesAsync(string? deviceRowKey = null,
            IEnumerable<string>? platforms = null,
            string? managedDeviceId = null,
            string? serialNumber = null,
            string? displayName = null,
            string? locationRowKey = null,
            string odataFilter = "ManagedDeviceId ne ''",
            IEnumerable<string>? properties = null,
            CancellationToken cancellationToken = default)
        {
            // One list collects rows across all platforms and pages. It is also what the catch
            // path returns, so a caller may receive partial results.
            List<DeviceEntity> resultList = [];
            // Turning a null platforms into an empty sequence lets the first branch call Any()
            // without its own null test.
            platforms ??= [];

            try
            {
                // The service sets itself up lazily on first use. Callers do not need to
                // initialise it before searching.
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If setup could not produce a table service client, the caller gets an empty list
                // instead of an exception.
                if (tableServiceClient == null)
                {
                    return resultList;
                }

                TableClient client = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);
                // A managedDeviceId equal to INVALID_ROWKEY counts as absent, just like an empty
                // one. In that case the ladder moves on to the next criterion.
                if (!string.IsNullOrEmpty(managedDeviceId) && managedDeviceId != INVALID_ROWKEY &&                    
                    platforms.Any())
                {
                    // Each platform is used as a PartitionKey, so every query stays inside one
                    // partition. Duplicate platform values repeat the query, and matching rows are
                    // then added more than once.
                    foreach (string platform in platforms)
                    {
                        // Enumerating AsPages makes the SDK follow continuation tokens, so all
                        // matching pages are read, not just the first.
                        await foreach (Azure.Page<DeviceEntity> page in client
                            .QueryAsync<DeviceEntity>(
                                device => device.PartitionKey == platform &&
                                          device.ManagedDeviceId == managedDeviceId,
                                select: properties,
                                cancellationToken: cancellationToken)
                            .AsPages()
                            .ConfigureAwait(false))
                        {
                            resultList.AddRange(page.Values);
                        }
                    }
                }
                else
                {
                    // Pairing a PartitionKey with a RowKey makes each per-platform query a lookup
                    // of at most one row.
                    if (!string.IsNullOrEmpty(deviceRowKey) && platforms != null && platforms.Any())
                    {
                        foreach (string platform in platforms)
                        {
                            await foreach (Azure.Page<DeviceEntity> page in client
                                .QueryAsync<DeviceEntity>(
                                    device => device.PartitionKey == platform &&
                                              device.RowKey == deviceRowKey,
                                    select: properties,
                                    cancellationToken: cancellationToken)
                                .AsPages()
                                .ConfigureAwait(false))
                            {
                                resultList.AddRange(page.Values);
                            }
                        }
                    }
                    else
                    {
                        // Finds devices tied to a location, limited to the given platforms, with
                        // one partition-scoped query per platform.
                        if (!string.IsNullOrEmpty(locationRowKey) && platforms != null && platforms.Any())
                        {
                            foreach (string platform in platforms)
                            {
                                await foreach (Azure.Page<DeviceEntity> page in client
                                    .QueryAsync<DeviceEntity>(
                                        device => device.PartitionKey == platform &&
                                                  device.LocationRowKey == locationRowKey,
                                        select: properties,
                                        cancellationToken: cancellationToken)
                                    .AsPages()
                                    .ConfigureAwait(false))
                                {
                                    resultList.AddRange(page.Values);
                                }
                            }
                        }
                        else
                        {                            
                            // Reached only when managedDeviceId, deviceRowKey and locationRowKey
                            // are all absent (or managedDeviceId is INVALID_ROWKEY) and platforms
                            // is not empty.
                            if (!string.IsNullOrEmpty(serialNumber) && platforms != null && platforms.Any())
                            {
                                // The match below is exact and case-sensitive, so the input is
                                // uppercased first. It only finds rows whose SerialNumber is
                                // stored in uppercase.
                                serialNumber = serialNumber.ToUpper(CultureInfo.CurrentCulture);
                                foreach (string platform in platforms)
                                {
                                    await foreach (Azure.Page<DeviceEntity> page in client
                                        .QueryAsync<DeviceEntity>(
                                            device => device.PartitionKey == platform &&
                                                      device.SerialNumber == serialNumber,
                                            select: properties,
                                            cancellationToken: cancellationToken)
                                        .AsPages()
                                        .ConfigureAwait(false))
                                    {
                                        resultList.AddRange(page.Values);
                                    }
                                }
                            }
                            else
                            {
                                // displayName becomes a prefix search: a range query built by hand
                                // as an OData string. The other branches use typed lambda filters
                                // instead.
                                if (!string.IsNullOrEmpty(displayName))
                                {
                                    // The end of the range is the prefix with its last character
                                    // bumped by one. For example, "abc" gives lastChar 'c',
                                    // nextLastChar 'd' and endPattern "abd". The range ge "abc"
                                    // and lt "abd" then matches every value that starts with
                                    // "abc". displayName is known to be non-empty here, so [0..^1]
                                    // is always valid.
                                    char lastChar = displayName.LastOrDefault();
                                    char nextLastChar = (char)(lastChar + 1);
                                    string endPattern = displayName[0..^1] + nextLastChar.ToString();
                                    // The same prefix is tried against three columns, joined by
                                    // or. DisplayNameSearchable is compared in lowercase;
                                    // SerialNumber and AssetTag in uppercase. The ne '' terms keep
                                    // empty values out of each range. Every literal goes through
                                    // EscapeFilterValue so that quotes in the input cannot end the
                                    // string early.
                                    string displayNameFilter = $"(DisplayNameSearchable ne '' and " +
                                                               $"DisplayNameSearchable ge '{EscapeFilterValue(displayName.ToLower(CultureInfo.CurrentCulture))}' and " +
                                                               $"DisplayNameSearchable lt '{EscapeFilterValue(endPattern.ToLower(CultureInfo.CurrentCulture))}') or " +
                                                               $"(SerialNumber ne '' and " +
                                                               $"SerialNumber ge '{EscapeFilterValue(displayName.ToUpper(CultureInfo.CurrentCulture))}' and " +
                                                               $"SerialNumber lt '{EscapeFilterValue(endPattern.ToUpper(CultureInfo.CurrentCulture))}') or " +
                                                               $"(AssetTag ne '' and " +
                                                               $"AssetTag ge '{EscapeFilterValue(displayName.ToUpper(CultureInfo.CurrentCulture))}' and " +
                                                               $"AssetTag lt '{EscapeFilterValue(endPattern.ToUpper(CultureInfo.CurrentCulture))}')";
                                    // With platforms, the prefix filter is run once per partition.
                                    // Without them, it becomes a single query across partitions.
                                    if (platforms != null && platforms.Any())
                                    {
                                        foreach (string platform in platforms)
                                        {
                                            // Platform and prefix terms are joined by and, with
                                            // the prefix group in parentheses. This way its or
                                            // branches all stay limited to this PartitionKey.
                                            string platformOdataFilter = $"PartitionKey eq '{EscapeFilterValue(platform)}'" 
                                                                         + $" and ({displayNameFilter})";
                                            string queryFilter;
                                            if (!string.IsNullOrEmpty(odataFilter))
                                            {
                                                // Callers' odataFilter is placed first and both filters
                                                // are wrapped in parentheses, so the or terms in
                                                // either cannot leak past the and.
                                                queryFilter = $"({odataFilter}) and ({platformOdataFilter})";
                                            }
                                            else
                                            {
                                                // An empty odataFilter leaves only the platform and
                                                // prefix conditions.
                                                queryFilter = platformOdataFilter;
                                            }
                                            await foreach (Azure.Page<DeviceEntity> page in client
                                                .QueryAsync<DeviceEntity>(
                                                    queryFilter,
                                                    select: properties, 
                                                    cancellationToken: cancellationToken)
                                                .AsPages()
                                                .ConfigureAwait(false))
                                            {
                                                resultList.AddRange(page.Values);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Without platforms, the caller's filter is extended by
                                        // appending to it. With the default filter, the result
                                        // reads "ManagedDeviceId ne '' and (…prefix ranges…)".
                                        if (!string.IsNullOrEmpty(odataFilter))
                                        {
                                            odataFilter += $" and ({displayNameFilter})";
                                        }
                                        else
                                        {
                                            // With no caller filter, the prefix ranges alone
                                            // select the rows.
                                            odataFilter = displayNameFilter;
                                        }
                                        await foreach (Azure.Page<DeviceEntity> page in client
                                            .QueryAsync<DeviceEntity>(
                                                odataFilter,
                                                select: properties,
                                                cancellationToken: cancellationToken)
                                            .AsPages()
                                            .ConfigureAwait(false))
                                        {
                                            resultList.AddRange(page.Values);
                                        }
                                    }
                                }
                                else
                                {
                                    // The no-platform fallbacks start here. Each one filters on a
                                    // single column with no PartitionKey condition, so each query
                                    // can span every partition of the table.
                                    if (!string.IsNullOrEmpty(serialNumber))
                                    {
                                        // Uppercased for the same exact-match reason as in the
                                        // platform-scoped serial search.
                                        serialNumber = serialNumber.ToUpper(CultureInfo.CurrentCulture);
                                        await foreach (Azure.Page<DeviceEntity> page in client
                                            .QueryAsync<DeviceEntity>(
                                                device => device.SerialNumber == serialNumber,
                                                select: properties,
                                                cancellationToken: cancellationToken)
                                            .AsPages()
                                            .ConfigureAwait(false))
                                        {
                                            resultList.AddRange(page.Values);
                                        }
                                    }
                                    else
                                    {
                                        // A RowKey alone does not identify a single row. The same
                                        // RowKey may exist in several partitions, so this query
                                        // can return more than one device.
                                        if (!string.IsNullOrEmpty(deviceRowKey))
                                        {
                                            await foreach (Azure.Page<DeviceEntity> page in client
                                                .QueryAsync<DeviceEntity>(
                                                    device => device.RowKey == deviceRowKey,
                                                    select: properties,
                                                    cancellationToken: cancellationToken)
                                                .AsPages()
                                                .ConfigureAwait(false))
                                            {
                                                resultList.AddRange(page.Values);
                                            }
                                        }
                                        else
                                        {
                                            // Collects devices for a location across all platforms
                                            // in one query.
                                            if (!string.IsNullOrEmpty(locationRowKey))
                                            {
                                                await foreach (Azure.Page<DeviceEntity> page in client
                                                    .QueryAsync<DeviceEntity>(
                                                        device => device.LocationRowKey == locationRowKey,
                                                        select: properties,
                                                        cancellationToken: cancellationToken)
                                                    .AsPages()
                                                    .ConfigureAwait(false))
                                                {
                                                    resultList.AddRange(page.Values);
                                                }
                                            }
                                            else
                                            {
                                                // INVALID_ROWKEY is again treated as no value, which
                                                // sends the call on to the platform-only or
                                                // raw-filter branches.
                                                if (!string.IsNullOrEmpty(managedDeviceId) &&
                                                    managedDeviceId != INVALID_ROWKEY)
                                                {
                                                    await foreach (Azure.Page<DeviceEntity> page in client
                                                        .QueryAsync<DeviceEntity>(
                                                            device =>
                                                                device.ManagedDeviceId == managedDeviceId,
                                                            select: properties,
                                                            cancellationToken: cancellationToken)
                                                        .AsPages()
                                                        .ConfigureAwait(false))
                                                    {
                                                        resultList.AddRange(page.Values);
                                                    }
                                                }
                                                else
                                                {
                                                    // With only platforms given, every row in each
                                                    // listed partition is returned, limited only by the
                                                    // select list.
                                                    if (platforms != null && platforms.Any())
                                                    {
                                                        foreach (string platform in platforms)
                                                        {
                                                            await foreach (Azure.Page<DeviceEntity> page in client
                                                                .QueryAsync<DeviceEntity>(
                                                                    device =>
                                                                        device.PartitionKey == platform,
                                                                    select: properties,
                                                                    cancellationToken: cancellationToken)
                                                                .AsPages()
                                                                .ConfigureAwait(false))
                                                            {
                                                                resultList.AddRange(page.Values);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Final fallback when no criterion is supplied: the
                                                        // raw odataFilter is sent unchanged. With the
                                                        // default value, this returns every row whose
                                                        // ManagedDeviceId is not empty.
                                                        await foreach (Azure.Page<DeviceEntity> page in client
                                                            .QueryAsync<DeviceEntity>(
                                                                odataFilter,
                                                                select: properties,
                                                                cancellationToken: cancellationToken)
                                                            .AsPages()
                                                            .ConfigureAwait(false))
                                                        {
                                                            resultList.AddRange(page.Values);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // Only RequestFailedException is caught. Cancellation and other exceptions reach
                // the caller, while a storage error is logged and followed by returning the
                // partial list.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }
        
        #endregion

        #region private methods

        /// <summary>
        /// Doubles each single quote, which is how an apostrophe is written inside a quoted OData
        /// string literal. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeFilterValue(string value) => value.Replace("'", "''");

        #endregion
    }
}
