/*
 * Repository for ConfigurationEntity rows in the "configuration" table, built on the shared table
 * storage base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class ConfigurationRepository : TableStorageRepository<ConfigurationEntity>, IConfigurationRepository
    {

        public override string TableName { get; } = "configuration";

        public ConfigurationRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are random GUIDs, never taken from the entity.
        /// </summary>
        public override string GenerateRowKey(ConfigurationEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "tenant1:setting" resolves to partition "tenant1"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
