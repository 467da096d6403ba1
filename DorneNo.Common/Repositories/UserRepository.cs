/*
 * Table storage repository for user rows, built on the shared base.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class UserRepository : TableStorageRepository<UserEntity>, IUserRepository
    {
        public override string TableName { get; } = "users";

        public UserRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are fresh GUIDs, independent of the entity.
        /// </summary>
        public override string GenerateRowKey(UserEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "u1:x" resolves to partition "u1"; an id with no colon is returned whole.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
