using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure.Data.Tables;
using Microsoft.Extensions.Logging;
using DorneNo.Common.Entities;
using Azure;
using System.Globalization;

namespace DorneNo.Common.Services
{
	/// <summary>class encapsulating the azure storage service.</summary>
	public partial class AzureStorageService : IAzureStorageService
	{
		#region Public Azure Entity Methods

		/// <summary>get a list of device tags</summary>
		/// <param name="cancellationToken">The cancellation token for the tasking system.  Will abort the async method if requested.</param>
		/// <returns>list of queried objects</returns>
		public async Task<List<DeviceTagEntity>> GetDeviceTagsAsync(string tagRowKey = null, string tagName = null, CancellationToken cancellationToken = default)
		{
			// the result list will be a list of tags
			List<DeviceTagEntity> resultList = [];

			// Only RequestFailedException is caught; cancellation and other exceptions reach the
			// caller, while a storage failure part way through returns the rows read from earlier
			// pages.
			try
			{
				// make sure we are inititalized first
				if (!this.IsInitialized)
				{
					// Initialization happens lazily on first call; if it leaves the client null
					// the method returns an empty list instead of throwing.
					await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
				}
				// check the table service client
				if (tableServiceClient == null)
				{
					// An empty list here means storage is unavailable, not that no tags exist.
					return resultList;
				}

				// create a table client so we can talk to the tags table
				TableClient deviceTagsTableClient = tableServiceClient.GetTableClient(DEVICE_TAGS_TABLE_NAME);

				// return the list of data set objects from the table
				if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(tagName))
				{
					// Tags are partitioned by the lower-cased name, so the name must be lowered
					// the same way it was when stored; this uses the current culture, which can
					// differ from invariant lowering for some letters.
					string partitionKey = tagName.ToLower(CultureInfo.CurrentCulture);
					await foreach (Page<DeviceTagEntity> page in deviceTagsTableClient.QueryAsync<DeviceTagEntity>((DeviceTagEntity deviceTag) => deviceTag.PartitionKey == partitionKey && deviceTag.RowKey == tagRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY)
				{
					// With only a row key the partition key is assumed to equal the row key; a tag
					// stored under a name-based partition is not found by this branch.
					await foreach (Page<DeviceTagEntity> page in deviceTagsTableClient.QueryAsync<DeviceTagEntity>((DeviceTagEntity deviceTag) => deviceTag.PartitionKey == tagRowKey && deviceTag.RowKey == tagRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(tagName))
				{
					// Filtering on DisplayName is not a key lookup, so it scans the whole table
					// and matches the name exactly and case-sensitively.
					await foreach (Page<DeviceTagEntity> page in deviceTagsTableClient.QueryAsync<DeviceTagEntity>((DeviceTagEntity deviceTag) => deviceTag.DisplayName == tagName, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else
				{
					// With no usable filter every tag row is returned, paging through the whole
					// table into memory.
					await foreach (Page<DeviceTagEntity> page in deviceTagsTableClient.QueryAsync<DeviceTagEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
			}
			// catch any exception that happens on the query
			catch (RequestFailedException ex)
			{
				//  log here
				logger.LogErrorMessage(ex, ex.Message);
			}

			// return the final set of data
			return resultList;
		}

		/// <summary>get a list of device tag assignments</summary>
		/// <param name="cancellationToken">The cancellation token for the tasking system.  Will abort the async method if requested.</param>
		/// <returns>list of queried objects</returns>
		public async Task<List<DeviceTagAssignmentEntity>> GetDeviceTagAssignmentsAsync(string assignmentRowKey = null, string tagRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default)
		{
			// the result list will be a list of tag assignments
			List<DeviceTagAssignmentEntity> resultList = [];

			// On a storage failure the rows gathered before it are returned, so the list may be
			// partial.
			try
			{
				// make sure we are inititalized first
				if (!this.IsInitialized)
				{
					await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
				}
				// check the table service client
				if (tableServiceClient == null)
				{
					return resultList;
				}

				// create a table client so we can talk to the tag assignments table
				TableClient deviceTagAssignmentsTableClient = tableServiceClient.GetTableClient(DEVICE_TAG_ASSIGNMENTS_TABLE_NAME);

				// return the list of data set objects from the table
				if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
				{
					// The device key is given priority over the tag key: when both are set the tag
					// key is ignored.
					await foreach (Page<DeviceTagAssignmentEntity> page in deviceTagAssignmentsTableClient.QueryAsync<DeviceTagAssignmentEntity>((DeviceTagAssignmentEntity deviceTagAssignment) => deviceTagAssignment.PartitionKey == deviceRowKey && deviceTagAssignment.RowKey == assignmentRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
				{
					// Assignments are partitioned by device, so this reads one partition; rows
					// whose DeviceRowKey differs from their partition key are skipped.
					await foreach (Page<DeviceTagAssignmentEntity> page in deviceTagAssignmentsTableClient.QueryAsync<DeviceTagAssignmentEntity>((DeviceTagAssignmentEntity deviceTagAssignment) => deviceTagAssignment.PartitionKey == deviceRowKey && deviceTagAssignment.DeviceRowKey == deviceRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(assignmentRowKey) && assignmentRowKey != INVALID_ROWKEY)
				{
					string partitionKey = string.Empty;
					if (assignmentRowKey.Contains('_', StringComparison.OrdinalIgnoreCase))
					{
						// The partition key is the text before the first underscore, trimmed; a
						// key of "dev1_tag7" is looked up in partition "dev1" with row key
						// "dev1_tag7".
						partitionKey = assignmentRowKey.Split("_").First().Trim();
					}
					else
					{
						// With no underscore, the first half of the key is taken as the partition
						// key; integer division rounds down, so a 9-character key gives a
						// 4-character partition key and an empty key is already excluded above.
						partitionKey = assignmentRowKey[..(assignmentRowKey.Length / 2)];
					}
					await foreach (Page<DeviceTagAssignmentEntity> page in deviceTagAssignmentsTableClient.QueryAsync<DeviceTagAssignmentEntity>((DeviceTagAssignmentEntity deviceTagAssignment) => deviceTagAssignment.PartitionKey == partitionKey && deviceTagAssignment.RowKey == assignmentRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(tagRowKey) && tagRowKey != INVALID_ROWKEY)
				{
					// Filtering on TagRowKey alone crosses all partitions and scans the whole
					// table.
					await foreach (Page<DeviceTagAssignmentEntity> page in deviceTagAssignmentsTableClient.QueryAsync<DeviceTagAssignmentEntity>((DeviceTagAssignmentEntity deviceTagAssignment) => deviceTagAssignment.TagRowKey == tagRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else
				{
					// With no usable filter every assignment row is returned.
					await foreach (Page<DeviceTagAssignmentEntity> page in deviceTagAssignmentsTableClient.QueryAsync<DeviceTagAssignmentEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
			}
			// catch any exception that happens on the query
			catch (RequestFailedException ex)
			{
				//  log here
				logger.LogErrorMessage(ex, ex.Message);
			}

			// return the final set of data
			return resultList;
		}

		/// <summary>get a list of device group assignments</summary>
		/// <param name="cancellationToken">The cancellation token for the tasking system.  Will abort the async method if requested.</param>
		/// <returns>list of queried objects</returns>
		public async Task<List<DeviceGroupAssignmentEntity>> GetDeviceGroupAssignmentsAsync(string groupAssignmentRowKey = null, string groupRowKey = null, string deviceRowKey = null, CancellationToken cancellationToken = default)
		{
			// the result list will be a list of group assignments
			List<DeviceGroupAssignmentEntity> resultList = new();

			// On a storage failure the rows gathered before it are returned, so the list may be
			// partial.
			try
			{
				// make sure we are inititalized first
				if (!this.IsInitialized)
				{
					await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
				}
				// check the table service client
				if (tableServiceClient == null)
				{
					return resultList;
				}

				// create a table client so we can talk to the group assignments table
				TableClient deviceGroupAssignmentsTableClient = tableServiceClient.GetTableClient(DEVICE_GROUP_ASSIGNMENTS_TABLE_NAME);

				// return the list of data set objects from the table
				if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY && !string.IsNullOrEmpty(groupAssignmentRowKey) && groupAssignmentRowKey != INVALID_ROWKEY)
				{
					// The device key is given priority over the group key: when both are set the
					// group key is ignored.
					await foreach (Page<DeviceGroupAssignmentEntity> page in deviceGroupAssignmentsTableClient.QueryAsync<DeviceGroupAssignmentEntity>((DeviceGroupAssignmentEntity deviceGroupAssignment) => deviceGroupAssignment.PartitionKey == deviceRowKey && deviceGroupAssignment.RowKey == groupAssignmentRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(deviceRowKey) && deviceRowKey != INVALID_ROWKEY)
				{
					await foreach (Page<DeviceGroupAssignmentEntity> page in deviceGroupAssignmentsTableClient.QueryAsync<DeviceGroupAssignmentEntity>((DeviceGroupAssignmentEntity deviceGroupAssignment) => deviceGroupAssignment.PartitionKey == deviceRowKey && deviceGroupAssignment.DeviceRowKey == deviceRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(groupAssignmentRowKey) && groupAssignmentRowKey != INVALID_ROWKEY)
				{
					string partitionKey = string.Empty;
					if (groupAssignmentRowKey.Contains('_', StringComparison.OrdinalIgnoreCase))
					{
						// Only the segment before the first underscore is used; a key starting
						// with an underscore gives an empty partition key and the query returns
						// nothing.
						partitionKey = groupAssignmentRowKey.Split("_").First().Trim();
					}
					else
					{
						// Same halving rule as the tag assignment lookup: a 10-character key gives
						// a 5-character partition key, so the key must be built with the partition
						// key as its first half.
						partitionKey = groupAssignmentRowKey[..(groupAssignmentRowKey.Length / 2)];
					}
					await foreach (Page<DeviceGroupAssignmentEntity> page in deviceGroupAssignmentsTableClient.QueryAsync<DeviceGroupAssignmentEntity>((DeviceGroupAssignmentEntity deviceGroupAssignment) => deviceGroupAssignment.PartitionKey == partitionKey && deviceGroupAssignment.RowKey == groupAssignmentRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else if (!string.IsNullOrEmpty(groupRowKey) && groupRowKey != INVALID_ROWKEY)
				{
					// Filtering on GroupRowKey alone crosses all partitions and scans the whole
					// table.
					await foreach (Page<DeviceGroupAssignmentEntity> page in deviceGroupAssignmentsTableClient.QueryAsync<DeviceGroupAssignmentEntity>((DeviceGroupAssignmentEntity deviceGroupAssignment) => deviceGroupAssignment.GroupRowKey == groupRowKey, cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
				else
				{
					// With no usable filter every group assignment row is returned.
					await foreach (Page<DeviceGroupAssignmentEntity> page in deviceGroupAssignmentsTableClient.QueryAsync<DeviceGroupAssignmentEntity>(cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
					{
						resultList.AddRange(page.Values);
					}
				}
			}
			// catch any exception that happens on the query
			catch (RequestFailedException ex)
			{
				//  log here
				logger.LogErrorMessage(ex, ex.Message);
			}

			// return the final set of data
			return resultList;
		}

		#endregion

		#region Old Methods

		/// <summary>get the number of all devices</summary>
		/// <param name="cancellationToken">The cancellation token for the tasking system.  Will abort the async method if requested.</param>
		/// <returns>number of queried objects</returns>
		public async Task<int> GetDeviceCountAsync(CancellationToken cancellationToken = default)
		{
			// the result list will be a list of devices
			List<DeviceEntity> resultList = [];

			// On a storage failure the count covers only the pages read before it.
			try
			{
				// make sure we are inititalized first
				if (!this.IsInitialized)
				{
					await this.InitializeFromEnvironmentAsync(cancellationToken).ConfigureAwait(false);
				}
				// check the table service client
				if (tableServiceClient == null)
				{
					// Returns 0 when no client could be created, so a count of 0 does not tell an
					// empty table from a missing connection.
					return resultList.Count;
				}

				// create a table client so we can talk to the devices table
				TableClient devicesTableClient = tableServiceClient.GetTableClient(DEVICES_TABLE_NAME);

				// return the list of data set objects from the table
				await foreach (Page<DeviceEntity> page in devicesTableClient.QueryAsync<DeviceEntity>(select: ["PartitionKey", "RowKey"], cancellationToken: cancellationToken).AsPages().ConfigureAwait(false))
				{
					resultList.AddRange(page.Values);
				}
			}
			// catch any exception that happens on the query
			catch (RequestFailedException ex)
			{
				//  log here
				logger.LogErrorMessage(ex, ex.Message);
			}

			// return the final set of data
			return resultList.Count;
		}
		#endregion
	}
}
