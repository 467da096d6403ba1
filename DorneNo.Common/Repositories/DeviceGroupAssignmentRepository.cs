/*
 * Table storage repository for device group assignment rows, with storage operations inherited
 * from the shared base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeviceGroupAssignmentRepository : TableStorageRepository<DeviceGroupAssignmentEntity>, IDeviceGroupAssignmentRepository
    {
        public override string TableName { get; } = "deviceGroupAssignments";

        public DeviceGroupAssignmentRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are new random GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(DeviceGroupAssignmentEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "g1:d5" resolves to partition "g1"; an id with no colon is returned whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
