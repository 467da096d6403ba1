/*
 * Table storage repository for location rows, with every operation inherited from the shared base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class LocationRepository : TableStorageRepository<LocationEntity>, ILocationRepository
    {

        public override string TableName { get; } = "locations";

        public LocationRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are random GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(LocationEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "loc1:x" resolves to partition "loc1"; an id with no colon stays whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
