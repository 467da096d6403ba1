/*
 * Table storage repository for app rows; the inherited base does all reads and writes using these
 * table and key rules.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class AppRepository : TableStorageRepository<AppEntity>, IAppRepository
    {

        public override string TableName { get; } = "apps";

        public AppRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Each call yields a new random GUID string and ignores the entity.
        /// </summary>
        public override string GenerateRowKey(AppEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "abc:7" gives partition "abc"; an id with no colon is returned whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
