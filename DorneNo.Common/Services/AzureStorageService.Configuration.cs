/*
 * Reads and writes three Azure tables: a list of asset management systems, one configuration row
 * per tenant, and per-tenant configuration items. Every method first runs
 * InitializeFromEnvironmentAsync if IsInitialized is false, then works only when the shared
 * tableServiceClient is non-null. Every method also catches RequestFailedException, logs it and
 * returns whatever it already has. On failure, reads return what they have gathered, getters
 * return a default entity or null, and saves return false. The asset system reader also seeds and
 * corrects a fixed set of default rows whenever it reads the whole table.
 */
using Azure;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using System.Globalization;

namespace DorneNo.Common.Services;

public partial class AzureStorageService : IAzureStorageService
{
    /// <summary>
    /// Filters are tried in a fixed order: row key, then lowercased system name, then exact display
    /// name, then no filter. Only the first non-empty one is used. Results are gathered page by
    /// page, so a request failure part way returns the rows read before it.
    /// </summary>
    public async Task<List<AssetMgmtSystemEntity>> GetAssetManagementSystemsAsync(string? assetMgmtSystemRowKey = null, string? assetMgmtSystemName = null, string? assetMgmtSystemDisplayName = null, CancellationToken cancellationToken = default)
    {
        var resultList = new List<AssetMgmtSystemEntity>();
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(ASSET_MGMT_SYSTEMS_TABLE_NAME);
                
                // A row key equal to INVALID_ROWKEY is treated like an empty one and falls through
                // to the name filter. A row matches only when its PartitionKey and RowKey both
                // equal the given key.
                if (!string.IsNullOrEmpty(assetMgmtSystemRowKey) && assetMgmtSystemRowKey != INVALID_ROWKEY)
                {
                    await foreach (Page<AssetMgmtSystemEntity> page in tableClient.QueryAsync<AssetMgmtSystemEntity>(assetMgmtSystem => assetMgmtSystem.PartitionKey == assetMgmtSystemRowKey && assetMgmtSystem.RowKey == assetMgmtSystemRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(assetMgmtSystemName))
                {
                    // Lowercasing follows the current culture, and the query then matches stored
                    // names exactly. For example, "TopDesk" finds a row only if its SystemName is
                    // stored as "topdesk".
                    var systemName = assetMgmtSystemName.ToLower(CultureInfo.CurrentCulture);
                    await foreach (Page<AssetMgmtSystemEntity> page in tableClient.QueryAsync<AssetMgmtSystemEntity>(assetMgmtSystem => assetMgmtSystem.SystemName == systemName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(assetMgmtSystemDisplayName))
                {
                    // The display name is compared exactly as passed, with no case folding.
                    await foreach (Page<AssetMgmtSystemEntity> page in tableClient.QueryAsync<AssetMgmtSystemEntity>(assetMgmtSystem => assetMgmtSystem.DisplayName == assetMgmtSystemDisplayName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // The unfiltered read is the only path that seeds or corrects the default rows
                    // below.
                    await foreach (Page<AssetMgmtSystemEntity> page in tableClient.QueryAsync<AssetMgmtSystemEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }

                    // With an empty table the list is replaced by six defaults, and each is
                    // upserted. The caller gets these defaults even if an upsert then fails,
                    // because the list has already been replaced.
                    if (resultList.Count == 0)
                    {
                        resultList = [new AssetMgmtSystemEntity("ebase", "EBase"), new AssetMgmtSystemEntity("topdesk", "TopDesk"), new AssetMgmtSystemEntity("excel", "Excel"), new AssetMgmtSystemEntity("intune", "Intune"), new AssetMgmtSystemEntity("elrono", "DorneNo"), new AssetMgmtSystemEntity("none", "None")];
                        foreach (var asset in resultList)
                        {
                            await tableClient.UpsertEntityAsync(asset, cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // An existing topdesk row whose display name is not "TOPdesk" is changed
                        // in place, so the returned list shows the corrected name. The seed above
                        // writes "TopDesk", so a freshly seeded table gets this correction on the
                        // next unfiltered call.
                        var topDeskMatches = resultList.Where(i => i.SystemName == "topdesk").ToList();
                        if (topDeskMatches.Count == 0)
                        {
                            // The added row is written to the table but not to resultList, so this
                            // call's result still lacks it.
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("topdesk", "TOPdesk"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                        else if (topDeskMatches.First().DisplayName != "TOPdesk")
                        {
                            topDeskMatches.First().DisplayName = "TOPdesk";
                            await tableClient.UpsertEntityAsync(topDeskMatches.First(), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        // The same rule holds for each check below: a missing default is upserted
                        // to the table, but the list returned now does not include it.
                        if (resultList.FirstOrDefault(i => i.SystemName == "intune") is null)
                        {
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("intune", "Intune"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        // An existing row named either "elrono" or "dorneno" counts as present, so
                        // only a missing pair adds a "elrono" row.
                        if (resultList.FirstOrDefault(i => i.SystemName == "elrono" || i.SystemName == "dorneno") is null)
                        {
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("elrono", "DorneNo"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        if (resultList.FirstOrDefault(i => i.SystemName == "ebase") is null)
                        {
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("ebase", "EBase"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        if (resultList.FirstOrDefault(i => i.SystemName == "excel") is null)
                        {
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("excel", "Excel"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }

                        if (resultList.FirstOrDefault(i => i.SystemName == "none") is null)
                        {
                            await tableClient.UpsertEntityAsync(new AssetMgmtSystemEntity("none", "None"), cancellationToken: cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
            }
        }
        catch (RequestFailedException ex)
        {
            // The exception is not rethrown, so callers cannot tell an empty table from a failed
            // request.
            logger.LogErrorMessage(ex, ex.Message);
        }
        return resultList;
    }

    /// <summary>
    /// A null entity throws before any storage work. The result is true only after the upsert
    /// completes. It is false when no table client exists or the request fails.
    /// </summary>
    public async Task<bool> SaveAssetManagementSystemAsync(AssetMgmtSystemEntity assetMgmtSystem, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetMgmtSystem);

        var result = false;
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(ASSET_MGMT_SYSTEMS_TABLE_NAME);
                logger.LogInformationMessage("Updating row " + assetMgmtSystem.RowKey + " with details for system " + assetMgmtSystem.DisplayName);
                // The upsert creates the row or updates an existing one with the same partition
                // and row keys.
                await tableClient.UpsertEntityAsync(assetMgmtSystem, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// A tenant's row is found only where PartitionKey and RowKey both equal the tenant id. Without
    /// a usable tenant id the whole table is read.
    /// </summary>
    public async Task<ConfigurationEntity> GetConfigurationAsync(string? tenantId = null, CancellationToken cancellationToken = default)
    {
        var resultList = new List<ConfigurationEntity>();
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(CONFIGURATION_TABLE_NAME);

                if (!string.IsNullOrEmpty(tenantId) && tenantId != INVALID_ROWKEY)
                {
                    await foreach (Page<ConfigurationEntity> page in tableClient.QueryAsync<ConfigurationEntity>(config => config.PartitionKey == tenantId && config.RowKey == tenantId, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    await foreach (Page<ConfigurationEntity> page in tableClient.QueryAsync<ConfigurationEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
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
        // A stored row is returned only when exactly one row was read. For example, an unfiltered
        // read of a three-row table falls through to a new entity. A failed request also falls
        // through, leaving the list empty.
        if (resultList.Count == 1)
        {
            return resultList.First();
        }
        else if (!string.IsNullOrEmpty(tenantId))
        {
            logger.LogWarningMessage("Returning a new configuration entity for " + tenantId + "...");
            // This new entity is not stored here; it persists only if the caller passes it to
            // SaveConfigurationAsync.
            return new ConfigurationEntity(tenantId);
        }
        else
        {
            logger.LogWarningMessage("Returning a temporary entry...");
            // The "temp_" prefix makes SaveConfigurationAsync refuse to persist this entity.
            return new ConfigurationEntity("temp_" + Guid.NewGuid().ToString());
        }
    }

    public async Task<bool> SaveConfigurationAsync(ConfigurationEntity configuration, CancellationToken cancellationToken = default)
    {
        // The exception reports the table-name constant as its parameter name.
        ArgumentNullException.ThrowIfNull(configuration, CONFIGURATION_TABLE_NAME);

        var result = false;
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                // Any row key starting with "temp" in any case is skipped, for example
                // "TEMP_1234". An empty key is skipped as well, and in both cases the method
                // returns false.
                if (!string.IsNullOrEmpty(configuration.RowKey) && !configuration.RowKey.StartsWith("temp", StringComparison.OrdinalIgnoreCase))
                {
                    var tableClient = tableServiceClient.GetTableClient(CONFIGURATION_TABLE_NAME);
                    logger.LogInformationMessage("Updating row " + configuration.RowKey + " with details from tenant " + configuration.RowKey);
                    await tableClient.UpsertEntityAsync(configuration, cancellationToken: cancellationToken).ConfigureAwait(false);
                    result = true;
                }
                else
                {
                    logger.LogWarningMessage("Skipping save for row " + configuration.RowKey + " since this is a temporary entry.");
                }
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }

    /// <summary>
    /// With a usable tenant id, every item in that tenant's partition is returned. Otherwise items
    /// from all partitions are returned.
    /// </summary>
    public async Task<List<ConfigItemEntity>> GetConfigItemsAsync(string? tenantId = null, CancellationToken cancellationToken = default)
    {
        var resultList = new List<ConfigItemEntity>();
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(CONFIG_ITEMS_TABLE_NAME);

                if (!string.IsNullOrEmpty(tenantId) && tenantId != INVALID_ROWKEY)
                {
                    await foreach (Page<ConfigItemEntity> page in tableClient.QueryAsync<ConfigItemEntity>(config => config.PartitionKey == tenantId, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    await foreach (Page<ConfigItemEntity> page in tableClient.QueryAsync<ConfigItemEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                // The table client reads object-typed properties back as null, so each Value is
                // taken from its stored row.
                foreach (var item in resultList)
                {
                    // A stored row without a "Value" property gives null rather than an error.
                    item.Value = (await tableClient.GetEntityAsync<TableEntity>(item.PartitionKey, item.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false)).Value.TryGetValue("Value", out var value) ? value : null;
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
    /// Null and empty names both throw ArgumentNullException before any storage work.
    /// </summary>
    public async Task<ConfigItemEntity> GetConfigItemAsync(string settingName, string? tenantId = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(settingName))
        {
            throw new ArgumentNullException(nameof(settingName));
        }

        var resultList = new List<ConfigItemEntity>();
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(CONFIG_ITEMS_TABLE_NAME);
                // Row keys are looked up as the lowercased setting name, so "MaxUsers" is queried
                // as "maxusers".
                var rowKey = settingName.ToLower(CultureInfo.CurrentCulture);
                if (!string.IsNullOrEmpty(tenantId) && tenantId != INVALID_ROWKEY)
                {
                    await foreach (Page<ConfigItemEntity> page in tableClient.QueryAsync<ConfigItemEntity>(config => config.PartitionKey == tenantId && config.RowKey == rowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // Without a tenant id, matching rows may come from several partitions, and the
                    // first one the service returns is used.
                    await foreach (Page<ConfigItemEntity> page in tableClient.QueryAsync<ConfigItemEntity>(config => config.RowKey == rowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                // The table client reads object-typed properties back as null, so each Value is
                // taken from its stored row.
                foreach (var item in resultList)
                {
                    // This reads Value from each stored row, the same way as in
                    // GetConfigItemsAsync.
                    item.Value = (await tableClient.GetEntityAsync<TableEntity>(item.PartitionKey, item.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false)).Value.TryGetValue("Value", out var value) ? value : null;
                }
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        // The result is null when nothing matched or the request failed before any row was read.
        return resultList.FirstOrDefault();
    }

    /// <summary>
    /// A null item throws before any storage work. The result is true only after the upsert
    /// completes.
    /// </summary>
    public async Task<bool> SaveConfigItemAsync(ConfigItemEntity configItem, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configItem, nameof(configItem));

        var result = false;
        try
        {
            if (!IsInitialized)
            {
                await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
            }

            if (tableServiceClient is not null)
            {
                var tableClient = tableServiceClient.GetTableClient(CONFIG_ITEMS_TABLE_NAME);
                // The item's value and value type are written to the information log on every
                // save.
                logger.LogInformationMessage($"Updating config item {configItem.Name} with value {configItem.Value} ({configItem.ValueType})");
                await tableClient.UpsertEntityAsync(configItem, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
        }
        catch (RequestFailedException ex)
        {
            logger.LogErrorMessage(ex, ex.Message);
        }
        return result;
    }
}
