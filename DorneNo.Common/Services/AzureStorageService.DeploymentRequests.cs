/*
 * Reads and upserts rows in four Azure tables: deployment requests, per-request app statuses,
 * per-request device statuses and device groups. Every method first calls
 * InitializeFromEnvironmentAsync when IsInitialized is false. It then uses the shared
 * tableServiceClient, and gives back an empty list or false if that client is still null. The read
 * methods pick one query filter from which key arguments are non-empty and differ from
 * INVALID_ROWKEY, trying the most specific combination first and falling back to a full-table
 * scan, and gather every page into one list. Only Azure.RequestFailedException is caught; it is
 * logged through the shared logger and the caller receives whatever was collected, or false.
 */
namespace DorneNo.Common.Services
{
    /// <summary>
    /// A service to perform commands on tables storage
    /// </summary>
    public partial class AzureStorageService : IAzureStorageService
    {
        /// <summary>
        /// Get deployment request entity from table
        /// </summary>
        /// <param name="requestRowKey">Row key of the request</param>
        /// <param name="requestorId">Requestor's id</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Deployment requests</returns>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestEntity>> GetDeploymentRequestsAsync(string requestRowKey = default, string requestorId = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Created before the try so the early return, the catch path and the normal path all
            // hand back this same list; a failure on a later page leaves the rows from pages
            // already read in it.
            System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestEntity> resultList = [];

            try
            {
                // Initialization is lazy, so any of these methods may be the one that triggers it
                // on an uninitialized service.
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                // If initialization leaves the client null, the method returns the empty list
                // instead of throwing, so the caller sees the same result as for an empty table.
                if (tableServiceClient == null)
                {
                    return resultList;
                }

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUESTS_TABLE_NAME);

                // The branches are tried from most to least specific, and a key equal to
                // INVALID_ROWKEY counts the same as a missing one. With requestorId "u1" and
                // requestRowKey "r1", this branch matches by partition and row key. With only
                // "u1", the next branch reads that requestor's partition. With only "r1", the
                // third branch searches every partition. With neither, the whole table is
                // returned.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(requestorId) && requestorId != INVALID_ROWKEY)
                {
                    // AsPages yields each service page in turn and every page's entities are
                    // appended; a PartitionKey plus RowKey match identifies at most one entity.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestEntity>(request => request.PartitionKey == requestorId && request.RowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestorId) && requestorId != INVALID_ROWKEY)
                {
                    // The requestor id serves as the partition key, so this reads one partition;
                    // the extra RequestorId condition also drops any row there whose stored
                    // RequestorId differs.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestEntity>(request => request.PartitionKey == requestorId && request.RequestorId == requestorId, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    // With no partition condition the query spans every partition, and rows from
                    // different requestors that share this row key are all returned.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestEntity>(request => request.RowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // No usable key, so every deployment request in the table is loaded into the
                    // list.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }


            }
            catch (Azure.RequestFailedException ex)
            {
                // Only storage request failures are handled; cancellation and other exceptions
                // reach the caller.
                logger.LogErrorMessage(ex, ex.Message);
            }

            // Reached after success or after a logged failure, so the list may be empty or only
            // partly filled.
            return resultList;
        }


        /// <summary>
        /// Gets deployment request app status entities from table
        /// </summary>
        /// <param name="requestRowKey">Row key of the request</param>
        /// <param name="appRowKey">Row key of the app</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>App status records</returns>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestAppStatusEntity>> GetDeploymentRequestAppStatusesAsync(string requestRowKey = default, string appRowKey = null, System.Threading.CancellationToken cancellationToken = default)
        {
            // Same contract as the request query: empty when there is no client, partial when a
            // failure happens part-way through paging.
            System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestAppStatusEntity> resultList = [];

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

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUEST_APP_STATUSES_TABLE_NAME);

                // App statuses are partitioned by the request row key, so filtering on both
                // partition and RequestRowKey stays inside one partition; an app key narrows it to that app.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // Example: requestRowKey "r1" and appRowKey "a1" read only partition "r1" and
                    // keep rows whose AppRowKey is "a1"; if appRowKey is INVALID_ROWKEY instead,
                    // the next branch runs and every app status of "r1" is returned.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestAppStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestAppStatusEntity>(request => request.PartitionKey == requestRowKey && request.RequestRowKey == requestRowKey && request.AppRowKey == appRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestAppStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestAppStatusEntity>(request => request.PartitionKey == requestRowKey && request.RequestRowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(appRowKey) && appRowKey != INVALID_ROWKEY)
                {
                    // App only: that app's statuses across all requests.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestAppStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestAppStatusEntity>(request => request.AppRowKey == appRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // With neither key usable, every app status for every request is returned.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestAppStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestAppStatusEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (Azure.RequestFailedException ex)
            {
                // The failed request is logged and swallowed, so the caller gets an empty or
                // partial list rather than an exception.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }


        /// <summary>
        /// Gets deployment request device status entities from table
        /// </summary>
        /// <param name="requestRowKey">Row key of the request</param>
        /// <param name="deviceRowKey">Row key of the device</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Device status records</returns>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity>> GetDeploymentRequestDeviceStatusesAsync(string requestRowKey = default, string deviceRowKey = null, System.Threading.CancellationToken cancellationToken = default)
        {
            System.Collections.Generic.List<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity> resultList = [];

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

                // The filters below treat the device row key as this table's partition key, unlike
                // the app status table, whose filters partition by request row key.
                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUEST_DEVICE_STATUSES_TABLE_NAME);

                // With both keys usable the query stays in the device's partition and matches the
                // request through RequestRowKey, giving that device's statuses for that one
                // request.
                if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
                {
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity>(request => request.PartitionKey == deviceRowKey && request.RequestRowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(requestRowKey) && requestRowKey != INVALID_ROWKEY)
                {
                    // Request only: RequestRowKey is not the partition key here, so every device
                    // partition is scanned to find all devices belonging to that request.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity>(request => request.RequestRowKey == requestRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
                {
                    // Device only: reads that device's partition and returns its statuses across
                    // all requests; the DeviceRowKey condition also drops rows whose stored device
                    // key differs from the partition.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity>(request => request.PartitionKey == deviceRowKey && request.DeviceRowKey == deviceRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // Neither key usable, so every device status for every request is returned.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeployRequestDeviceStatusEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (Azure.RequestFailedException ex)
            {
                // Storage failures are logged and swallowed; the list may hold pages read before
                // the failure.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }


        /// <summary>
        /// Update deployment request entity in storage table
        /// </summary>
        /// <param name="request">Deployment request entity to be updated</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if the deploy request entity is updated, false otherwise</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when the request is null</exception>
        public async System.Threading.Tasks.Task<bool> SaveDeploymentRequestAsync(DorneNo.Common.Entities.DeployRequestEntity request, System.Threading.CancellationToken cancellationToken = default)
        {
            // Checked before the try and before initialization, so a null entity throws
            // ArgumentNullException to the caller without touching storage.
            System.ArgumentNullException.ThrowIfNull(request);

            // Stays false when the client is missing or the upsert fails; only a completed upsert
            // sets it to true.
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

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUESTS_TABLE_NAME);

                // Logged before the write, so this message appears even when the upsert then
                // fails.
                logger.LogInformationMessage($"Updating row {request.RowKey} with deployment request submitted by {request.RequestorId}");

                // With the library's default Merge mode, the upsert inserts a new row or merges
                // these properties into the row with the same PartitionKey and RowKey, so one call
                // covers both create and update.
                await tableClient.UpsertEntityAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (Azure.RequestFailedException ex)
            {
                // Storage failures are turned into a false result instead of an exception.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Update deployment request app status entity in storage table
        /// </summary>
        /// <param name="requestAppStatus">Deployment request app status entity to be updated</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if the deploy request app status entity is updated, false otherwise</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when the app status is null</exception>
        public async System.Threading.Tasks.Task<bool> SaveDeploymentRequestAppStatusAsync(DorneNo.Common.Entities.DeployRequestAppStatusEntity requestAppStatus, System.Threading.CancellationToken cancellationToken = default)
        {
            // Nothing here sets PartitionKey or RowKey, so the row written is addressed entirely
            // by the keys the caller put on the entity.
            System.ArgumentNullException.ThrowIfNull(requestAppStatus);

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

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUEST_APP_STATUSES_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {requestAppStatus.RowKey} for deployment request {requestAppStatus.RequestRowKey} and app {requestAppStatus.AppRowKey}");
                // The first two branches of GetDeploymentRequestAppStatusesAsync look only in the
                // partition equal to the request row key, so an entity saved under another
                // PartitionKey is found only by the app-only or full-table query.
                await tableClient.UpsertEntityAsync(requestAppStatus, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (Azure.RequestFailedException ex)
            {
                // Logged and reported as false; the argument check above is the only exception
                // this method raises itself.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Update deployment request device status entity in storage table
        /// </summary>
        /// <param name="requestDeviceStatus">Deployment request device status entity to be updated</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>True if the deploy request device status entity is updated, false otherwise</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when the device status is null</exception>
        public async System.Threading.Tasks.Task<bool> SaveDeploymentRequestDeviceStatusAsync(DorneNo.Common.Entities.DeployRequestDeviceStatusEntity requestDeviceStatus, System.Threading.CancellationToken cancellationToken = default)
        {
            // Null is rejected before initialization or any storage access.
            System.ArgumentNullException.ThrowIfNull(requestDeviceStatus);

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

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEPLOYMENT_REQUEST_DEVICE_STATUSES_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {requestDeviceStatus.RowKey} for deployment request {requestDeviceStatus.RequestRowKey} and device {requestDeviceStatus.DeviceRowKey}");
                // GetDeploymentRequestDeviceStatusesAsync looks in the partition equal to the
                // device row key whenever a device key is given, so a status saved under another
                // PartitionKey is reached only by its request-only or full-table branches.
                await tableClient.UpsertEntityAsync(requestDeviceStatus, cancellationToken: cancellationToken).ConfigureAwait(false);
                result = true;
            }
            catch (Azure.RequestFailedException ex)
            {
                // Storage failures are logged and the method returns false.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Get device group entity from table
        /// </summary>
        /// <param name="groupRowKey">Group id</param>
        /// <param name="groupName">Group name</param>
        /// <param name="ownerRowKey">Owner's id</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Device groups</returns>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<DorneNo.Common.Entities.DeviceGroupEntity>> GetDeviceGroupsAsync(string groupRowKey = default, string groupName = default, string ownerRowKey = default, System.Threading.CancellationToken cancellationToken = default)
        {
            System.Collections.Generic.List<DorneNo.Common.Entities.DeviceGroupEntity> resultList = [];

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

                Azure.Data.Tables.TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUPS_TABLE_NAME);

                // Order of precedence is owner plus group, owner only, group only, name, then
                // everything. Example: ownerRowKey "o1" with groupRowKey "g1" fetches one group.
                // groupRowKey "g1" alone searches all owners' partitions. groupName "Lab" is used
                // only when neither key is usable, so a name passed together with a usable key is
                // ignored.
                if (!string.IsNullOrEmpty(ownerRowKey) && ownerRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(groupRowKey) && groupRowKey != INVALID_ROWKEY)
                {
                    // Partition and row key together identify at most one group.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeviceGroupEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeviceGroupEntity>(deviceGroup => deviceGroup.PartitionKey == ownerRowKey && deviceGroup.RowKey == groupRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(ownerRowKey) && ownerRowKey != INVALID_ROWKEY)
                {
                    // The owner id serves as the partition key; this reads one owner's partition
                    // and also requires the stored OwnerRowKey to match.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeviceGroupEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeviceGroupEntity>(deviceGroup => deviceGroup.PartitionKey == ownerRowKey && deviceGroup.OwnerRowKey == ownerRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(groupRowKey) && groupRowKey != INVALID_ROWKEY)
                {
                    // A cross-partition lookup by row key, so groups of different owners that
                    // share this key all come back.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeviceGroupEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeviceGroupEntity>(deviceGroup => deviceGroup.RowKey == groupRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }

                }
                else if (!string.IsNullOrEmpty(groupName))
                {
                    // Exact equality on Name across every partition, and unlike the key arguments
                    // groupName is not compared with INVALID_ROWKEY; several groups with the same
                    // name give several results.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeviceGroupEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeviceGroupEntity>(deviceGroup => deviceGroup.Name == groupName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // No usable key or name, so every device group is returned.
                    await foreach (Azure.Page<DorneNo.Common.Entities.DeviceGroupEntity> page in tableClient.QueryAsync<DorneNo.Common.Entities.DeviceGroupEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }


            }
            catch (Azure.RequestFailedException ex)
            {
                // A failed request is logged, and whatever pages were already read are kept.
                logger.LogErrorMessage(ex, ex.Message);
            }

            // Empty when the client is missing, when nothing matches, or when the first request
            // failed.
            return resultList;
        }
    }
}
