/*
 * Persists app token rows in the "vppTokens" table, with all reads and writes inherited from the
 * table storage repository base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace DorneNo.Common.Repositories
{
    public class AppTokenRepository : TableStorageRepository<AppTokenEntity>, IAppTokenRepository
    {
        public override string TableName { get; } = "vppTokens";

        public AppTokenRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Each call returns a new random GUID string and ignores the entity.
        /// </summary>
        public override string GenerateRowKey(AppTokenEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// An id "t1:x" resolves to partition "t1"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) =>
            !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
