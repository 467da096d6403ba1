/*
 * Table storage repository for purchase request rows; the inherited base does the storage work.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class PurchaseRequestRepository : TableStorageRepository<PurchaseRequestEntity>, IPurchaseRequestRepository
    {
        public override string TableName { get; } = "purchaseRequests";

        public PurchaseRequestRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are new GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(PurchaseRequestEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "pr1:x" resolves to partition "pr1"; an id with no colon is returned unchanged.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
