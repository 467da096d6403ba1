/*
 * Table storage repository for the per-app status rows of deployment requests; the inherited base
 * does the storage work.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeployRequestAppStatusRepository : TableStorageRepository<DeployRequestAppStatusEntity>, IDeployRequestAppStatusRepository
    {
        public override string TableName { get; } = "deploymentRequestAppStatuses";

        public DeployRequestAppStatusRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Each call yields a fresh GUID regardless of the entity.
        /// </summary>
        public override string GenerateRowKey(DeployRequestAppStatusEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "req9:app2" resolves to partition "req9"; an id with no colon stays whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
