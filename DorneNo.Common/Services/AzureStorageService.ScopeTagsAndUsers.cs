/*
 * Saves and deletes scope tag entities, and reads and saves user entities, in table storage as
 * part of the storage service. Each method first initializes the shared service state from the
 * environment if IsInitialized is false, then takes a table client from the shared
 * tableServiceClient. If that client is still null, the method returns its default result (false
 * or an empty list) without calling storage. A RequestFailedException is logged and also yields
 * that default, so callers see the same value for "no client" and "request failed".
 */
using DorneNo.Common.Entities;

using Azure;
using Azure.Core;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Lumagate.StringHelpers;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace DorneNo.Common.Services
{
    public partial class AzureStorageService : IAzureStorageService
    {
        #region Scope tags management
        public async Task<bool> SaveScopeTagAsync(ScopeTagEntity scopeTag,
                                                  CancellationToken cancellationToken = default)
        {
            // The null check sits outside the try, so the ArgumentNullException reaches the
            // caller. Only RequestFailedException is caught below; other exceptions, such as
            // cancellation, also propagate.
            ArgumentNullException.ThrowIfNull(scopeTag);

            var result = false;

            try
            {
                // initialize blob container and table if it wasn't done yet
                if (!IsInitialized)
                {
                    // Initialization runs lazily on the first call. If it leaves
                    // tableServiceClient null, the check below returns false instead of throwing.
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    return result;
                }

                var tableClient = tableServiceClient.GetTableClient(SCOPE_TAGS_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {scopeTag.RowKey} with scope tag {scopeTag.DisplayName}");

                // The upsert inserts the row if its PartitionKey/RowKey pair is new and otherwise
                // updates it, using the SDK's default update mode (merge).
                await tableClient.UpsertEntityAsync(scopeTag, cancellationToken: cancellationToken).ConfigureAwait(false);

                // This is reached only when the upsert completed without an exception, so true
                // means storage accepted the write.
                result = true;
            }
            catch (RequestFailedException ex)
            {
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }

        public async Task<bool> DeleteScopeTagAsync(ScopeTagEntity scopeTag,
                                                    CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(scopeTag);

            var result = false;

            try
            {
                // initialize blob container and table if it wasn't done yet
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    return result;
                }

                var tableClient = tableServiceClient.GetTableClient(SCOPE_TAGS_TABLE_NAME);

                logger.LogWarningMessage($"Deleting row {scopeTag.RowKey} for scope tags {scopeTag.DisplayName}");

                // The delete is addressed only by PartitionKey and RowKey and passes no ETag, so
                // it does not depend on the entity's other values or version.
                await tableClient.DeleteEntityAsync(scopeTag.PartitionKey, scopeTag.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);

                result = true;
            }
            catch (RequestFailedException ex)
            {
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }
        #endregion

        #region Users management

        /// <summary>
        /// The filter is chosen by priority. A non-empty userRowKey wins even if userId is also
        /// given; otherwise a non-empty userId is used; if both are null or empty, every user is
        /// returned.
        /// </summary>
        public async Task<List<UserEntity>> GetUsersAsync(string? userRowKey = null,
                                                          string? userId = null,
                                                          CancellationToken cancellationToken = default)
        {
            // The list is created before the try, so any pages added before a failure stay in it
            // and are returned as a partial result.
            var resultList = new List<UserEntity>();

            try
            {
                // initialize blob container and table if it wasn't done yet
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    return resultList;
                }

                // Query user entities
                var tableClient = tableServiceClient.GetTableClient(USERS_TABLE_NAME);

                if (!string.IsNullOrEmpty(userRowKey))
                {
                    // This matches rows whose PartitionKey and RowKey both equal userRowKey. For
                    // example, "abc" finds only the entity stored with partition "abc" and row
                    // "abc". All pages are read into the list.
                    await foreach (Page<UserEntity> page in tableClient.QueryAsync((UserEntity user) => user.PartitionKey == userRowKey && user.RowKey == userRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else if (!string.IsNullOrEmpty(userId))
                {
                    userId = userId.ToLower(CultureInfo.CurrentCulture);
                    // The OR across RowKey, Email and Upn is not limited to one partition. It can
                    // return several users if different rows match on different properties.
                    await foreach (Page<UserEntity> page in tableClient.QueryAsync((UserEntity user) => user.RowKey == userId || user.Email == userId || user.Upn == userId, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
                else
                {
                    // With no filter, the whole table is read page by page into memory.
                    await foreach (Page<UserEntity> page in tableClient.QueryAsync<UserEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
                    {
                        resultList.AddRange(page.Values);
                    }
                }
            }
            catch (RequestFailedException ex)
            {
                // Pages collected before the exception remain in resultList, so a failed query can
                // return some users rather than none.
                logger.LogErrorMessage(ex, ex.Message);
            }

            return resultList;
        }

        public async Task<bool> SaveUserAsync(UserEntity user,
                                              CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(user);

            var result = false;

            try
            {
                // initialize blob container and table if it wasn't done yet
                if (!IsInitialized)
                {
                    await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
                }

                if (tableServiceClient is null)
                {
                    // With no table client, false is returned and the user is not written.
                    return result;
                }

                // Save user entity
                var tableClient = tableServiceClient.GetTableClient(USERS_TABLE_NAME);

                logger.LogInformationMessage($"Updating row {user.RowKey} with details for user {user.DisplayName}");

                // This uses the same upsert as scope tags, so saving an existing user updates that
                // row rather than failing.
                await tableClient.UpsertEntityAsync(user, cancellationToken: cancellationToken).ConfigureAwait(false);

                result = true;
            }
            catch (RequestFailedException ex)
            {
                logger.LogErrorMessage(ex, ex.Message);
            }

            return result;
        }
        #endregion

        #region Helper functions
        /// <summary>
        /// This is a static list of table name literals shared by all instances, grouped by area
        /// through the inline comments.
        /// </summary>
        private static string[] tableNames = new[] { /* Suite standard tables */ "alerts", "apps",
                                                    "appLocationAssignments",
                                                    "appTags", "appTagAssignments", "vppTokens",
                                                    "vppTokenLocationAssignments",
                                                    "assetMgmtSystems",/* Backup related tables */ "backupApps",
                                                    "backupConfiguration", "backupDevices",
                                                    "backupDeviceGroups",
                                                    "backupUsers", /* Miscellaneous tables */ "configuration",
                                                    "configItems",/* Device related tables */ "devices",
                                                    "deviceGroups", "deviceGroupAssignments",
                                                    "deviceTags", "deviceTagAssignments",/* Deployment request related tables */ "deploymentRequests",
                                                    "deploymentRequestAppStatuses",
                                                    "deploymentRequestDeviceStatuses",
                                                    "emailTemplates",
                                                    "enrollmentProfiles",
                                                    "locations", "logs",
                                                    /* Purchase request related tables */ "purchaseRequests",
                                                    "purchaseRequestApps",
                                                    "purchaseRequestAppStatuses",
                                                    "purchaseRequestDeviceStatuses",
                                                    "scopeTags",
                                                    "sentNotifications", /* User related tables */ "users", };
        #endregion
    }
}
