using Azure;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using Microsoft.Extensions.Configuration;
using Lumagate.Internal.Activation;
using System.Net.Http;
using Microsoft.Kiota.Abstractions.Authentication;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using System.Linq.Expressions;
using System.Collections;

namespace DorneNo.Common.Services
{


    /// <summary>
    /// Provides methods to retrieve and manage devices registered in an Azure storage backend.
    /// </summary>
    /// <remarks>AzureStorageService encapsulates the logic required to query, filter, and enumerate device
    /// information stored in Azure. It supports searching by various criteria such as device identifier, platform,
    /// serial number, location, and more. All methods are asynchronous and support cancellation via a CancellationToken.
    /// Network connectivity to Azure Storage is required for all operations; ensure that the service is properly
    /// configured with valid Azure credentials before use.</remarks>
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        /// Retrieves a page of devices from the devices table that match the specified criteria.
        /// </summary>
        /// <remarks>Devices are filtered using the first applicable criterion, in the following order:
        /// managedDeviceId with platform, deviceRowKey with platform, locationRowKey with platform, serialNumber with
        /// platform, displayName, serialNumber, deviceRowKey, locationRowKey, managedDeviceId, and finally odataFilter.
        /// This method is asynchronous and supports cancellation.
        /// Results are paginated using the specified continuation token and maximum page size.</remarks>
        /// <param name="deviceRowKey">The unique row key identifying a specific device. If specified, only the device with this key is returned.</param>
        /// <param name="platform">The platform identifier to filter devices by. When specified, it narrows the query to that partition.</param>
        /// <param name="managedDeviceId">The managed device ID to match. If specified, only devices with this ID are returned.</param>
        /// <param name="serialNumber">The serial number of the device to match. It is compared in uppercase.</param>
        /// <param name="displayName">The start of a display name, serial number or asset tag to match devices by. The display name is
        /// compared in lowercase, serial number and asset tag in uppercase.</param>
        /// <param name="locationRowKey">The unique key of the location to filter devices by.</param>
        /// <param name="odataFilter">An OData filter expression to apply additional filtering to the query results. Defaults to "ManagedDeviceId ne
        /// ''" if not specified.</param>
        /// <param name="properties">An optional collection of property names to retrieve for each device. If null, all properties are retrieved.</param>
        /// <param name="continuationToken">A token from a previous query to retrieve the next page of results. Pass null to start from the beginning.</param>
        /// <param name="maxPageSize">The maximum number of devices to return in a single page. Defaults to 100.</param>
        /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A Task that represents the asynchronous operation. The task result contains a Page of DeviceEntity objects
        /// that match the specified criteria. If no devices are found or an error occurs, the page will be empty or
        /// null.</returns>
        public async Task<Page<DeviceEntity>?> GetDevicesPageAsync(string? deviceRowKey = null, string? platform = null, string? managedDeviceId = null, string? serialNumber = null, string? displayName = null,
            string? locationRowKey = null, string? odataFilter = "ManagedDeviceId ne ''", IEnumerable<string>? properties = null, string? continuationToken = null, int maxPageSize = 100,
            CancellationToken cancellationToken = default)
        {
            Page<DeviceEntity>? resultPage = null;
            try
            {
                // Initialization is done lazily on first use, so any method can be called without
                // setup.
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }
                // When no table client could be created, a null page is returned instead of an
                // exception.
                if (this.tableServiceClient is null)
                {
                    return resultPage;
                }

                TableClient tableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);

                // INVALID_ROWKEY counts as no managed device ID, so the search falls through to
                // the next criterion.
                if (!string.IsNullOrEmpty(managedDeviceId) && managedDeviceId != INVALID_ROWKEY && !string.IsNullOrEmpty(platform))
                {
                    // Only the first page is taken. The caller pages on by passing that page's
                    // continuation token back in, which must come from a query with the same
                    // criteria.
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.PartitionKey == platform && device.ManagedDeviceId == managedDeviceId, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(deviceRowKey) && !string.IsNullOrEmpty(platform))
                {
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.PartitionKey == platform && device.RowKey == deviceRowKey, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(locationRowKey) && !string.IsNullOrEmpty(platform))
                {
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.PartitionKey == platform && device.LocationRowKey == locationRowKey, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(serialNumber) && !string.IsNullOrEmpty(platform))
                {
                    // Serial numbers are saved in uppercase by SaveDeviceAsync, so the lookup is
                    // uppercased to match them exactly.
                    serialNumber = serialNumber.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.PartitionKey == platform && device.SerialNumber == serialNumber, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(displayName))
                {
                    Char lastChar = displayName.LastOrDefault();
                    // The prefix search needs an exclusive upper bound. Raising the last character
                    // by one gives it, so "abc" matches everything from "abc" up to but not
                    // including "abd". displayName is non-empty here, so the slice in the next
                    // line is safe.
                    Char nextLastChar = (Char)(lastChar + 1);
                    String endPattern = displayName[..(displayName.Length - 1)] + nextLastChar;

                    // CreateQueryFilter quotes and escapes each interpolated value as an OData
                    // string literal. Display names are compared in lowercase, and serial numbers
                    // and asset tags in uppercase, to match the case they are stored in. The "ne
                    // ''" terms keep empty values out of each range.
                    String nameSearchFilter = TableClient.CreateQueryFilter($"(DisplayNameSearchable ne '' and DisplayNameSearchable ge {displayName.ToLower(System.Globalization.CultureInfo.CurrentCulture)} and DisplayNameSearchable lt {endPattern.ToLower(System.Globalization.CultureInfo.CurrentCulture)}) or (SerialNumber ne '' and SerialNumber ge {displayName.ToUpper(System.Globalization.CultureInfo.CurrentCulture)} and SerialNumber lt {endPattern.ToUpper(System.Globalization.CultureInfo.CurrentCulture)}) or (AssetTag ne '' and AssetTag ge {displayName.ToUpper(System.Globalization.CultureInfo.CurrentCulture)} and AssetTag lt {endPattern.ToUpper(System.Globalization.CultureInfo.CurrentCulture)})");
                    if (!string.IsNullOrEmpty(platform))
                    {
                        // A platform turns the name search into a single-partition query by
                        // placing a PartitionKey condition in front of the range terms.
                        nameSearchFilter = TableClient.CreateQueryFilter($"PartitionKey eq {platform}") + " and (" + nameSearchFilter + ")";

                        if (!string.IsNullOrEmpty(odataFilter))
                        {
                            // The caller's filter, or the default "ManagedDeviceId ne ''", is kept
                            // and joined to the name search with "and". Both are wrapped in
                            // parentheses so neither one's "or" terms bind to the other.
                            odataFilter = "(" + odataFilter + ") and (" + nameSearchFilter + ")";
                        }
                        else
                        {
                            odataFilter = nameSearchFilter;
                        }
                        await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(odataFilter, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                        {
                            resultPage = devicePage;
                            break;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(odataFilter))
                        {
                            odataFilter = "(" + odataFilter + ") and (" + nameSearchFilter + ")";
                        }
                        else
                        {
                            odataFilter = nameSearchFilter;
                        }

                        await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(odataFilter, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                        {
                            resultPage = devicePage;
                            break;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = serialNumber.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.SerialNumber == serialNumber, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(deviceRowKey))
                {
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(device => device.RowKey == deviceRowKey, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(locationRowKey))
                {
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.LocationRowKey == locationRowKey, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else if (!string.IsNullOrEmpty(managedDeviceId) && managedDeviceId != INVALID_ROWKEY)
                {
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.ManagedDeviceId == managedDeviceId, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
                else
                {
                    // When no criterion applies, the caller's OData filter is used as given. A
                    // null filter queries the whole table.
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(odataFilter, null, properties, cancellationToken).AsPages(continuationToken, maxPageSize).ConfigureAwait(false))
                    {
                        resultPage = devicePage;
                        break;
                    }
                }
            }
            catch (RequestFailedException detailedException)
            {
                this.logger.LogErrorMessage(detailedException, detailedException.Message);
            }
            return resultPage;
        }

        /// <summary>
        /// Asynchronously retrieves a list of backup devices corresponding to the specified managed device ID
        /// or serial number.
        /// </summary>
        /// <remarks>All matching entries are returned. When neither parameter is given, every backup device
        /// with a managed device ID is returned. The serial number is compared in uppercase. Backup device
        /// data is obtained from the backupDevices table, not the devices table.</remarks>
        /// <param name="managedDeviceId">The managed device identifier to search for. If null or empty, this parameter is ignored.</param>
        /// <param name="serialNumber">The serial number of the device to search for. If null or empty, this parameter is ignored.</param>
        /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
        /// <returns>A list of backup devices matching the specified criteria. The list is empty if no matches are found.</returns>
        public async Task<List<DeviceEntity>> GetBackupDevicesAsync(string? managedDeviceId = null, string? serialNumber = null, CancellationToken cancellationToken = default)
        {
            List<DeviceEntity> resultList = [];

            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }
                if (this.tableServiceClient is null)
                {
                    // An empty list here means storage was unavailable, which the caller cannot
                    // tell apart from no matches.
                    return resultList;
                }

                TableClient tableClient = tableServiceClient.GetTableClient(BACKUP_DEVICES_TABLE_NAME);

                if (!string.IsNullOrEmpty(managedDeviceId) && managedDeviceId != INVALID_ROWKEY)
                {
                    // Every page is read, so the whole match set is loaded into memory.
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.ManagedDeviceId == managedDeviceId, null, null, cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(devicePage.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = serialNumber.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(filter: device => device.SerialNumber == serialNumber, null, null, cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(devicePage.Values);
                    }
                }
                else
                {
                    // Without criteria, only backup entities whose ManagedDeviceId is not an empty
                    // string are returned.
                    String odataFilter = @"ManagedDeviceId ne ''";
                    await foreach (Page<DeviceEntity> devicePage in tableClient.QueryAsync<DeviceEntity>(odataFilter, null, null, cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(devicePage.Values);
                    }
                }
            }
            catch (RequestFailedException detailedException)
            {
                this.logger.LogErrorMessage(detailedException, detailedException.Message);
            }
            return resultList;
        }

        /// <summary>
        /// Asynchronously saves the specified device entity to Azure Table Storage, optionally validating for duplicates.
        /// </summary>
        /// <remarks>This method ensures that the device's serial number is stored in uppercase to
        /// maintain consistency. When duplicate validation is enabled, the method checks for existing devices with the
        /// same platform, managed device ID, or serial number, and updates the entity's keys accordingly to prevent
        /// duplicates. Logging is performed for both successful updates and potential duplicates.</remarks>
        /// <param name="device">The device entity to save. Cannot be null.</param>
        /// <param name="validateExisting">Specifies whether to validate for and handle duplicate devices before saving. If <see langword="true"/>,
        /// existing devices with the same identifiers are checked and updated as needed to prevent duplicates.</param>
        /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
        /// <returns><see langword="true"/> if the device was successfully saved; otherwise, <see langword="false"/> if an error
        /// occurred or one of the services is not initialized.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="device"/> is <see langword="null"/>.</exception>
        public async Task<bool> SaveDeviceAsync(DeviceEntity device, bool validateExisting = false, CancellationToken cancellationToken = default)
        {
            // The null check comes before the try, so it throws rather than returning false.
            ArgumentNullException.ThrowIfNull(device);
            Boolean result = false;
            try
            {
                if (!this.IsInitialized)
                {
                    await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }
                if (this.tableServiceClient is null)
                {
                    return result;
                }

                TableClient tableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);

                if (!string.IsNullOrEmpty(device.SerialNumber))
                {
                    // Uppercasing before both the duplicate check and the write keeps stored
                    // serial numbers in the case that every lookup in this class uses.
                    device.SerialNumber = device.SerialNumber.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
                }
                if (validateExisting)
                {
                    List<string?> platforms = [];
                    if (!string.IsNullOrEmpty(device.Platform))
                    {
                        platforms.Add(device.Platform);
                    }
                    // The managed device ID goes in as the third argument to GetDevicesAsync, next
                    // to the platform list and serial number.
                    string? managedDeviceId = device.ManagedDeviceId;
                    // The lookup runs after the serial number is uppercased, so it compares the
                    // same value that will be stored.
                    List<DeviceEntity> existingDeviceMatches = await this.GetDevicesAsync(null, platforms, managedDeviceId, device.SerialNumber, null, null, "ManagedDeviceId ne ''", null, cancellationToken).ConfigureAwait(false); ;
                    if (existingDeviceMatches.Count != 0)
                    {
                        if (existingDeviceMatches.Count > 1)
                        {
                            // The oldest entity by Timestamp is kept, and its keys are copied onto
                            // the device. The upsert below then overwrites that record instead of
                            // inserting a new one.
                            existingDeviceMatches = [.. existingDeviceMatches.OrderBy(i => i.Timestamp)];
                            device.RowKey = existingDeviceMatches.First().RowKey;
                            device.PartitionKey = existingDeviceMatches.First().PartitionKey;
                            logger.LogWarningMessage($"Keeping device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName}) of {existingDeviceMatches.Count} duplicates...");
                            // The other matches are only logged here and stay in the table.
                            foreach (var otherDevice in existingDeviceMatches.Where(i=>i.RowKey != device.RowKey))
                            {
                                logger.LogWarningMessage($"Would delete duplicate device entity {otherDevice.PartitionKey}/{otherDevice.RowKey} (SN: {otherDevice.SerialNumber}, Name: {otherDevice.DisplayName})...");
                            }
                        }
                        else
                        {
                            // A single match lends its keys, so saving updates the existing record
                            // in place.
                            device.RowKey = existingDeviceMatches.First().RowKey;
                            device.PartitionKey = existingDeviceMatches.First().PartitionKey;
                        }
                    }
                }
                logger.LogInformationMessage($"Updating device entity {device.PartitionKey}/{device.RowKey} (SN: {device.SerialNumber}, Name: {device.DisplayName})...");
                // Upsert inserts the entity or replaces it, keyed by PartitionKey and RowKey.
                // Without duplicate validation, the keys already on the device decide which record
                // is written.
                await tableClient.UpsertEntityAsync(device, cancellationToken: cancellationToken).ConfigureAwait(false);

                // This is reached only when the upsert did not throw.
                result = true;
            }
            catch (RequestFailedException detailedException)
            {
                this.logger.LogErrorMessage(detailedException, detailedException.Message);
            }
            return result;
        }
    }
}
