/*
 * Table storage repository for device group rows; the inherited base performs all storage calls.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeviceGroupRepository : TableStorageRepository<DeviceGroupEntity>, IDeviceGroupRepository
    {

        public override string TableName { get; } = "deviceGroups";

        public DeviceGroupRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are fresh GUIDs, never taken from the entity.
        /// </summary>
        public override string GenerateRowKey(DeviceGroupEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "g1:x" resolves to partition "g1"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
