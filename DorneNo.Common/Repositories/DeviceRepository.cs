/*
 * Table storage repository for device rows, built on the shared table storage base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeviceRepository : TableStorageRepository<DeviceEntity>, IDeviceRepository
    {

        public override string TableName { get; } = "devices";

        public DeviceRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are fresh GUIDs, never taken from the entity.
        /// </summary>
        public override string GenerateRowKey(DeviceEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "d1:x" resolves to partition "d1"; an id with no colon is returned whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;

    }
}
