/*
 * Deletes single rows and batches of rows from the device group, group assignment, tag and tag
 * assignment tables in Azure Table storage, reads and upserts enrollment profiles, and deletes
 * local tables whose names match the tables of another storage account. Each public method first
 * runs InitializeFromEnvironmentAsync when IsInitialized is false, then returns its empty or false
 * result if tableServiceClient is still null. Each method catches RequestFailedException around
 * its work and logs it, so storage failures come back to the caller as false or as an empty or
 * partial list. DeleteDeviceGroupList calls DeleteDeviceGroupAsync for duplicates and for retries
 * after a failed transaction. DropExistingTablesAsync clears IsInitialized, so the next call to
 * any method in this file initializes again.
 */
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using DorneNo.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace DorneNo.Common.Services
{
	public partial class AzureStorageService : IAzureStorageService
	{
		/// <summary>
		/// Returns true only when the delete call completes without a RequestFailedException; a
		/// null tableServiceClient after initialization or a failed request gives false.
		/// </summary>
		public async Task<bool> DeleteDeviceGroupAssignmentAsync(DeviceGroupAssignmentEntity deviceGroupAssignment, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(deviceGroupAssignment);
			bool result = false;

			try
			{
				// Initialization runs inside the try block, so a RequestFailedException it throws
				// is also logged and turned into false.
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUP_ASSIGNMENTS_TABLE_NAME);

				logger.LogWarningMessage($"Deleting row {deviceGroupAssignment.RowKey} for assignment of device {deviceGroupAssignment.DeviceRowKey} to group {deviceGroupAssignment.GroupRowKey}");
				await tableClient.DeleteEntityAsync(deviceGroupAssignment.PartitionKey, deviceGroupAssignment.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
				result = true;

			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}


		/// <summary>
		/// A table transaction may only hold entities of one partition key and at most 100 actions,
		/// so the entities are grouped by PartitionKey and each group is split with
		/// SplitIntoSets(100) before submitting. For example, entities in partitions A, A and B
		/// give one group of two and one group of one, each sent as its own transaction.
		/// </summary>
		public async Task<bool> DeleteDeviceGroupList(IEnumerable<DeviceGroupEntity> deviceGroupsToDelete, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(deviceGroupsToDelete);
			bool result = false;

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUPS_TABLE_NAME);

				// ToList materializes the groups once, so the source sequence is not re-enumerated
				// for each group.
				List<IGrouping<string, DeviceGroupEntity>> deviceGroupsByPartitionKeyList = deviceGroupsToDelete.GroupBy(i => i.PartitionKey).ToList();

				foreach (var deviceGroupsForPartitionKey in deviceGroupsByPartitionKeyList)
				{
					logger.LogInformationMessage($"Batching {deviceGroupsForPartitionKey.Count()} devices for partition key {deviceGroupsForPartitionKey.Key}...");

					IEnumerable<IEnumerable<DeviceGroupEntity>> deviceGroupsForPartitionKeyBatches = deviceGroupsForPartitionKey.SplitIntoSets(100);

					foreach (var deviceGroupsForPartitionKeyBatch in deviceGroupsForPartitionKeyBatches)
					{
						List<TableTransactionAction> tableTransactionActionBatch = new List<TableTransactionAction>();

						foreach (var deviceGroupForPartitionKey in deviceGroupsForPartitionKeyBatch)
						{
							// A transaction must not touch the same entity twice, which would fail
							// the whole batch; the scan over the actions added so far finds a
							// repeated key. The repeat is deleted on its own at once, before the
							// batch is submitted.
							if (!tableTransactionActionBatch.Where(i => i.Entity.RowKey == deviceGroupForPartitionKey.RowKey && i.Entity.PartitionKey == deviceGroupForPartitionKey.PartitionKey).Any())
							{
								tableTransactionActionBatch.Add(new TableTransactionAction(TableTransactionActionType.Delete, deviceGroupForPartitionKey));
							}
							else
							{
								logger.LogWarningMessage($"Already added batch item to delete device group entity {deviceGroupForPartitionKey.PartitionKey}/{deviceGroupForPartitionKey.RowKey}, deleting separately...");
								await DeleteDeviceGroupAsync(deviceGroupForPartitionKey, cancellationToken).ConfigureAwait(false);
							}
						}

						try
						{
							// The batch is only submitted when it holds at least one action.
							if (tableTransactionActionBatch.Count != 0)
							{
								// The logged count is the size of the set and includes any
								// duplicates that were deleted separately.
								logger.LogInformationMessage($"Submitting batch of {deviceGroupsForPartitionKeyBatch.Count()} table rows to delete of total {deviceGroupsForPartitionKey.Count()} rows...");
								await tableClient.SubmitTransactionAsync(tableTransactionActionBatch, cancellationToken).ConfigureAwait(false);
							}
						}
						catch (TableTransactionFailedException ex)
						{

							// A transaction is all or nothing, so when the service reports which
							// action failed, every entity of the batch is deleted again one by
							// one. The bool returned by each single delete is not checked. Without
							// an index the failure is only logged and the batch's entities stay in
							// place.
							if (ex.FailedTransactionActionIndex.HasValue)
							{
								ITableEntity failedEntity = tableTransactionActionBatch.ElementAt(ex.FailedTransactionActionIndex.Value).Entity;
								logger.LogErrorMessage(ex, $"Failed to delete device group entity {failedEntity.PartitionKey}/{failedEntity.RowKey}: {ex.Message}");

								foreach (TableTransactionAction action in tableTransactionActionBatch)
								{
									try
									{
										// Each entity of the batch is retried singly.
										await DeleteDeviceGroupAsync((DeviceGroupEntity)action.Entity, cancellationToken).ConfigureAwait(false);
									}
									catch (TableTransactionFailedException ex2)
									{
										logger.LogErrorMessage(ex2, ex2.Message);
									}
								}
							}
							else
							{
								logger.LogErrorMessage(ex, ex.Message);
							}
						}
					}
				}

				// Reached after all groups are processed, so true is returned even when some
				// entities inside failed batches were only logged and not deleted.
				result = true;
			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}


		/// <summary>
		/// Also used by DeleteDeviceGroupList for duplicate keys and for retries; it catches its
		/// own RequestFailedException and reports it as false.
		/// </summary>
		public async Task<bool> DeleteDeviceGroupAsync(DeviceGroupEntity deviceGroup, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(deviceGroup);
			bool result = false;

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_GROUPS_TABLE_NAME);

				logger.LogWarningMessage("Deleting row " + deviceGroup.RowKey + " for group " + deviceGroup.Name);
				await tableClient.DeleteEntityAsync(deviceGroup.PartitionKey, deviceGroup.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
				result = true;

			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}


		/// <summary>
		/// Deletes one row from the device tag table by its partition and row key; false if the
		/// client is missing or the request fails.
		/// </summary>
		public async Task<bool> DeleteDeviceTagAsync(DeviceTagEntity tag, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(tag);
			bool result = false;

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_TAGS_TABLE_NAME);

				logger.LogWarningMessage("Deleting row " + tag.RowKey + " for device tag " + tag.DisplayName);
				await tableClient.DeleteEntityAsync(tag.PartitionKey, tag.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
				result = true;

			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}


		/// <summary>
		/// Deletes one row from the tag assignment table by its partition and row key; false if the
		/// client is missing or the request fails.
		/// </summary>
		public async Task<bool> DeleteDeviceTagAssignmentAsync(DeviceTagAssignmentEntity tag, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(tag);
			bool result = false;

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(DEVICE_TAG_ASSIGNMENTS_TABLE_NAME);

				logger.LogWarningMessage("Deleting row " + tag.RowKey + " for device tag assignment " + tag.TagRowKey);
				await tableClient.DeleteEntityAsync(tag.PartitionKey, tag.RowKey, cancellationToken: cancellationToken).ConfigureAwait(false);
				result = true;

			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}


		/// <summary>
		/// Returns an empty list when the client is missing. If a request fails partway through
		/// paging, the pages read before the failure stay in the returned list.
		/// </summary>
		public async Task<List<EnrollmentProfileEntity>> GetEnrollmentProfileAsync(string profileId = null, string displayName = null, CancellationToken cancellationToken = default)
		{
			List<EnrollmentProfileEntity> resultList = new List<EnrollmentProfileEntity>();

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return resultList;

				TableClient tableClient = tableServiceClient.GetTableClient(ENROLLMENT_PROFILES_TABLE_NAME);

				// profileId is used as both partition key and row key, so this is a point lookup.
				// Without a valid id, a display name finds the profiles of that name; with neither,
				// every profile is returned.
				if (!string.IsNullOrEmpty(profileId) && profileId != INVALID_ROWKEY)
				{
					// The lambda is translated into a server-side filter on both keys, and all
					// pages are read until the query is exhausted.
					await foreach (Page<EnrollmentProfileEntity> page in tableClient.QueryAsync<EnrollmentProfileEntity>(profile => profile.PartitionKey == profileId && profile.RowKey == profileId, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
						resultList.AddRange(page.Values);
				}
				else if (!string.IsNullOrEmpty(displayName))
				{
					// Name is not a key, so this filter makes the service scan the table; several
					// profiles can share a name, and all of them are returned.
					await foreach (Page<EnrollmentProfileEntity> page in tableClient.QueryAsync<EnrollmentProfileEntity>(profile => profile.Name == displayName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
						resultList.AddRange(page.Values);
				}
				else
				{
					// With no filter, every row of the table is read page by page.
					await foreach (Page<EnrollmentProfileEntity> page in tableClient.QueryAsync<EnrollmentProfileEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
						resultList.AddRange(page.Values);
				}
			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return resultList;
		}

		/// <summary>
		/// UpsertEntityAsync inserts the row when its key is new and otherwise updates it, using
		/// merge mode by default; returns true when the call completes.
		/// </summary>
		public async Task<bool> SaveEnrollmentProfileAsync(EnrollmentProfileEntity enrollmentProfile, CancellationToken cancellationToken = default)
		{
			ArgumentNullException.ThrowIfNull(enrollmentProfile);
			bool result = false;

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return result;

				TableClient tableClient = tableServiceClient.GetTableClient(ENROLLMENT_PROFILES_TABLE_NAME);

				logger.LogInformationMessage("Updating row " + enrollmentProfile.RowKey + " with enrollment profile " + enrollmentProfile.Name);
				await tableClient.UpsertEntityAsync<EnrollmentProfileEntity>(enrollmentProfile, cancellationToken: cancellationToken).ConfigureAwait(false);
				result = true;

			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return result;
		}

		/// <summary>
		/// The connection string names another account: its table names are listed, and tables with
		/// the same names are deleted from the account behind tableServiceClient. An empty or null
		/// string returns false before any initialization.
		/// </summary>
		public async Task<bool> DropExistingTablesAsync(string storageConnectionString, CancellationToken cancellationToken = default)
		{
			bool isSuccess = false;

			if (string.IsNullOrEmpty(storageConnectionString))
			{
				logger.LogWarningMessage("No connection string passed, skipping import...");
				return isSuccess;
			}

			try
			{
				if (!IsInitialized)
					await InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);

				if (tableServiceClient == null)
					return false;

				// The case-insensitive check appends a default suffix when none is given, so
				// "AccountName=x;AccountKey=y;" becomes
				// "AccountName=x;AccountKey=y;EndpointSuffix=core.windows.net".
				if (!storageConnectionString.Contains("endpointsuffix", StringComparison.OrdinalIgnoreCase))
					storageConnectionString = storageConnectionString.TrimEnd(';') + ";EndpointSuffix=core.windows.net";

				TableServiceClient remoteTableServiceClient = new TableServiceClient(storageConnectionString);

				List<TableItem> remoteTables = new List<TableItem>();

				// The full list of remote table names is collected before any local table is
				// deleted.
				await foreach (Page<TableItem> page in remoteTableServiceClient.QueryAsync(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					remoteTables.AddRange(page.Values);

				foreach (TableItem remoteTable in remoteTables)
				{
					TableClient localTableClient = tableServiceClient.GetTableClient(remoteTable.Name);

					// A failure on one table is logged, and the loop goes on with the remaining
					// tables.
					try
					{
						logger.LogWarningMessage("Deleting local table " + remoteTable.Name);
						await localTableClient.DeleteAsync(cancellationToken).ConfigureAwait(false);
					}
					catch (Azure.RequestFailedException ex)
					{
						logger.LogErrorMessage(ex, ex.Message);
					}
				}

				// Clearing the flag makes the next call in this class rerun
				// InitializeFromEnvironmentAsync, since tables used by those calls may have been
				// deleted.
				IsInitialized = false;
				// True is returned once the loop ends, even if some of the single table deletes
				// failed and were only logged.
				isSuccess = true;
			}
			catch (Azure.RequestFailedException ex)
			{
				logger.LogErrorMessage(ex, ex.Message);
			}

			return isSuccess;
		}

	}
}
