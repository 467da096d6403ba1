/*
 * Table storage repository for asset management system rows; it supplies only the table name and
 * key rules to the inherited base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class AssetMgmtSystemRepository : TableStorageRepository<AssetMgmtSystemEntity>, IAssetMgmtSystemRepository
    {

        public override string TableName { get; } = "assetMgmtSystems";

        public AssetMgmtSystemRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are random GUIDs, never taken from the entity.
        /// </summary>
        public override string GenerateRowKey(AssetMgmtSystemEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// The partition is the id up to its first colon, or the whole id if it has no colon.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
