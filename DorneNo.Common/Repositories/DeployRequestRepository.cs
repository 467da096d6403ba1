/*
 * Table storage repository for deployment request rows; only the table name and key rules are
 * defined here.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class DeployRequestRepository : TableStorageRepository<DeployRequestEntity>, IDeployRequestRepository
    {

        public override string TableName { get; } = "deploymentRequests";

        public DeployRequestRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are new random GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(DeployRequestEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// The partition is the text before the first colon: "p1:r1" gives "p1"; a null or empty id
        /// gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
