/*
 * Table storage repository for notification template rows, which are kept in the "emailTemplates"
 * table.
 */
using Lumagate.Data.TableStorage.Interfaces;
using Lumagate.Data.TableStorage.Repository;
using DorneNo.Common.Entities;
using DorneNo.Common.Interfaces;
using System;

namespace DorneNo.Common.Repositories
{
    public class NotificationTemplateRepository : TableStorageRepository<NotificationTemplateEntity>, INotificationTemplateRepository
    {
        public override string TableName { get; } = "emailTemplates";

        public NotificationTemplateRepository(ITableStorageClientFactory factory) : base(factory) { }
        /// <summary>
        /// Row keys are new GUIDs and ignore the entity.
        /// </summary>
        public override string GenerateRowKey(NotificationTemplateEntity entity) => $"{Guid.NewGuid()}";

        /// <summary>
        /// "tpl1:x" resolves to partition "tpl1"; null or empty gives an empty string.
        /// </summary>
        public override string ResolvePartitionKey(string entityId) => !string.IsNullOrEmpty(entityId) ? entityId.Split(':')[0] : string.Empty;

    }
}
