/*
 * Table storage repository for the per-device status rows of deployment requests, relying on the
 * inherited base for every operation.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeployRequestDeviceStatusRepository : TableStorageRepository<DeployRequestDeviceStatusEntity>, IDeployRequestDeviceStatusRepository
    {

        public override string TableName { get; } = "deploymentRequestDeviceStatuses";

        public DeployRequestDeviceStatusRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Each call yields a fresh GUID regardless of the entity.
        /// </summary>
        public override string GenerateRowKey(DeployRequestDeviceStatusEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "req9:dev4" resolves to partition "req9"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
