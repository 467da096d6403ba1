/*
 * Table storage repository for scope tag rows, built on the shared base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class ScopeTagRepository : TableStorageRepository<ScopeTagEntity>, IScopeTagRepository
    {

        public override string TableName { get; } = "scopeTags";

        public ScopeTagRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are fresh GUIDs, independent of the entity.
        /// </summary>
        public override string GenerateRowKey(ScopeTagEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "st1:x" resolves to partition "st1"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
