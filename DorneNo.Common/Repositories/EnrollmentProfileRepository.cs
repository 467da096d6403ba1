/*
 * Table storage repository for enrollment profile rows; the inherited base does all reads and
 * writes.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class EnrollmentProfileRepository : TableStorageRepository<EnrollmentProfileEntity>, IEnrollmentProfileRepository
    {

        public override string TableName { get; } = "enrollmentProfiles";


        public EnrollmentProfileRepository(ITableStorageClientFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// Row keys are random GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(EnrollmentProfileEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// The partition is the id before its first colon, so "ep1:x" gives "ep1"; null or empty
        /// gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;
    }
}
